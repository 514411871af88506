// Stand-in for the management console's notification server and its interop types: the
// listeners registered here hear of the device removals that a caller, standing in for the
// console, announces.
using System.Collections;

namespace IntermecNotifications
{
	public interface IStateChange
	{
		void OnDeviceRemove(string queueName, int lanID);
	}

	public interface CRegisterNotifications
	{
		void RegisterStateChange(IStateChange listener);
		void UnRegisterStateChange(IStateChange listener);
	}

	public class CRegisterNotificationsClass : CRegisterNotifications
	{
		// The server keeps one list of listeners for the process.
		private static readonly ArrayList listeners = ArrayList.Synchronized(new ArrayList());

		public void RegisterStateChange(IStateChange listener)
		{
			listeners.Add(listener);
		}

		public void UnRegisterStateChange(IStateChange listener)
		{
			listeners.Remove(listener);
		}

		/// <summary>
		/// Tells every registered listener that the console removed the device.
		/// </summary>
		public static void AnnounceDeviceRemove(string queueName, int lanID)
		{
			foreach (IStateChange listener in listeners.ToArray())
				listener.OnDeviceRemove(queueName, lanID);
		}
	}
}
