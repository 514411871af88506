// Stand-in for a device-specific handler plug-in. It finds its devices in the settings file
// devices.txt of the working folder (one address a line) and reads each over SNMP; the device
// itself is the SNMP agent that answers at that address.
using System;
using System.Collections;
using System.IO;
using com.intermec.SmartSystem;
using SmartSystemsSnmpService;

namespace DeviceHandler
{
	public class SnmpDeviceHandler : ShimHandlerInterface
	{
		public event DeviceAddedDelegate DeviceAdded;
		public event DeviceAddedWithInfoDelegate DeviceAddedWithInfo;
		public event DeviceUpdateDelegate DeviceUpdated;
		public event DeviceRemovedDelegate DeviceRemoved;

		// The devices set up through this handler, by IP address.
		private readonly Hashtable devices = Hashtable.Synchronized(new Hashtable());

		/// <summary>
		/// Announces every listed address, and removes the devices set up here that are no longer
		/// listed.
		/// </summary>
		public void DiscoverDevices()
		{
			ArrayList listed = new ArrayList();
			foreach (string line in File.ReadAllLines("devices.txt"))
			{
				if (line.Trim().Length > 0)
					listed.Add(line.Trim());
			}
			foreach (string address in listed)
				DeviceAdded(address);
			foreach (string address in new ArrayList(devices.Keys))
			{
				if (!listed.Contains(address))
				{
					devices.Remove(address);
					DeviceRemoved(address);
				}
			}
		}

		public void SetupDevice(IDictionary deviceDescriptor)
		{
			Read(deviceDescriptor);
			devices[deviceDescriptor["IP Address"]] = deviceDescriptor;
			DeviceUpdated(deviceDescriptor);
		}

		public void RefreshDevice(IDictionary deviceDescriptor)
		{
			Read(deviceDescriptor);
			DeviceUpdated(deviceDescriptor);
		}

		public void TeardownDevice(IDictionary deviceDescriptor)
		{
			devices.Remove(deviceDescriptor["IP Address"]);
		}

		/// <summary>
		/// The trap's last value is the reason, and its specific trap number (for an SNMPv2c trap
		/// the last arc of its snmpTrapOID) the state.
		/// </summary>
		public void OnTrapReceived(IDictionary operands)
		{
			IDictionary deviceDescriptor = (IDictionary)devices[operands["IP Address"]];
			if (deviceDescriptor == null)
				return;
			int last = 0;
			while (operands.Contains("Value" + (last + 1)))
				last++;
			object state = operands["Specific Trap"];
			if (state == null)
			{
				string trapOid = operands["Value1"].ToString();
				state = trapOid.Substring(trapOid.LastIndexOf('.') + 1);
			}
			deviceDescriptor[Service1.rtwStateKey] = Convert.ToInt32(state);
			deviceDescriptor[Service1.rtwReasonKey] = Convert.ToString(operands["Value" + last]);
			deviceDescriptor[Service1.rtwTimeKey] = DateTime.Now;
			DeviceUpdated(deviceDescriptor);
		}

		// A device that answers is ready to work.
		private static void Read(IDictionary deviceDescriptor)
		{
			string[] system = Mib2SystemData.GetSystemGroupInfo((string)deviceDescriptor["IP Address"], "public");
			deviceDescriptor[Service1.identityHardwareConfigKey] = system[0];
			deviceDescriptor[Service1.identityUniqueIdKey] = system[4];
			deviceDescriptor[Service1.identityQueueNameKey] = system[4];
			deviceDescriptor[Service1.rtwStateKey] = 1;
			deviceDescriptor[Service1.rtwReasonKey] = "Answering SNMP";
			deviceDescriptor[Service1.rtwTimeKey] = DateTime.Now;
		}
	}
}
