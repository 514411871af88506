using System.Collections;

namespace com.intermec.SmartSystem
{
	public delegate void DeviceAddedDelegate(string ipaddress);
	public delegate void DeviceAddedWithInfoDelegate(IDictionary deviceDescriptor);
	public delegate void DeviceUpdateDelegate(IDictionary deviceDescriptor);
	public delegate void DeviceRemovedDelegate(string ipAddress);

	/// <summary>
	/// A device handler plug-in, named in devicetypes.xml. It reports devices through its events
	/// and keeps the devices that the service hands it up to date.
	/// </summary>
	public interface ShimHandlerInterface
	{
		event DeviceAddedDelegate DeviceAdded;
		event DeviceAddedWithInfoDelegate DeviceAddedWithInfo;
		event DeviceUpdateDelegate DeviceUpdated;
		event DeviceRemovedDelegate DeviceRemoved;

		void SetupDevice(IDictionary deviceDescriptor);
		void RefreshDevice(IDictionary deviceDescriptor);
		void TeardownDevice(IDictionary deviceDescriptor);
		void OnTrapReceived(IDictionary operands);
		void DiscoverDevices();
	}
}
