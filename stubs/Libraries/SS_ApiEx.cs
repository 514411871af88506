// Stand-in for the message-queue client library and its queue server: one in-process queue that
// every SS_ApiEx of the process joins, so that a console or a test is just another client. Its
// key check refuses every key.
using System;
using System.Collections;
using System.Security;
using System.Threading;

namespace Intermec.DeviceManagement.SmartSystem
{
	public enum SS_CONNECTION_STATE
	{
		SS_DISCONNECTED,
		SS_CONNECTED
	}

	/// <summary>
	/// A client of the queue. Every call returns 0 on success and non-zero otherwise.
	/// </summary>
	public class SS_ApiEx
	{
		public delegate void Event_Callback(string deviceName, string componentName, string msgId, string action, string eventData, SS_ApiEx obj);

		// The connected clients; its lock also guards every client's lists.
		private static readonly ArrayList connected = new ArrayList();
		private static int lastMessageId;

		private readonly string clientName;
		private readonly Event_Callback callback;
		private readonly ArrayList events = new ArrayList();
		private readonly ArrayList groups = new ArrayList();
		private readonly ArrayList proxies = new ArrayList();

		public SS_ApiEx(string clientName, object owner, Event_Callback callback)
		{
			this.clientName = clientName;
			this.callback = callback;
		}

		public byte DebugLevel { get; set; }

		public void Init(byte[] key)
		{
			throw new SecurityException("The queue refuses this key.");
		}

		public uint Connect(uint seconds)
		{
			lock (connected)
			{
				if (!connected.Contains(this))
					connected.Add(this);
			}
			return 0;
		}

		public SS_CONNECTION_STATE IsConnected()
		{
			lock (connected)
			{
				return connected.Contains(this) ? SS_CONNECTION_STATE.SS_CONNECTED : SS_CONNECTION_STATE.SS_DISCONNECTED;
			}
		}

		/// <summary>
		/// Leaves the queue; registrations, groups and proxies stay with the client.
		/// </summary>
		public uint Disconnect()
		{
			lock (connected)
			{
				if (!connected.Contains(this))
					return 1;
				connected.Remove(this);
				return 0;
			}
		}

		public uint RegisterEvent(string name)
		{
			return Change(events, name, true);
		}

		public uint UnRegisterEvent(string name)
		{
			return Change(events, name, false);
		}

		public uint RegisterGroup(string group)
		{
			return Change(groups, group, true);
		}

		public uint UnRegisterGroup(string group)
		{
			return Change(groups, group, false);
		}

		/// <summary>
		/// This client takes what is sent to client on core alias.
		/// </summary>
		public uint AddProxy(string alias, string client)
		{
			return Change(proxies, alias + "\n" + client, true);
		}

		public uint RemoveProxy(string alias, string client)
		{
			return Change(proxies, alias + "\n" + client, false);
		}

		/// <summary>
		/// Every client registered for the event gets it as a Notify.
		/// </summary>
		public uint SetEvent(string name, string value)
		{
			string eventData = "<Group Name=\"Event\"><Field Name=\"" + SecurityElement.Escape(name) + "\">" + SecurityElement.Escape(value) + "</Field></Group>";
			return Deliver(clientName, "Notify", eventData, client => client.events.Contains(name));
		}

		/// <summary>
		/// Sends to the owner of the proxy (core, destination), else to the members of the group
		/// destination, else to the client named destination.
		/// </summary>
		public uint DoAction(string core, string action, string message, string destination)
		{
			Console.WriteLine("Queue message on core {0}, action {1}, to {2}:", core, action, destination);
			Console.WriteLine(message);
			return Deliver(core, action, message,
				client => client.proxies.Contains(core + "\n" + destination),
				client => client.groups.Contains(destination),
				client => client.clientName == destination);
		}

		// Adds or removes one entry; fails when not connected or when the entry is already so.
		private uint Change(ArrayList list, string entry, bool add)
		{
			lock (connected)
			{
				if (!connected.Contains(this) || list.Contains(entry) == add)
					return 1;
				if (add)
					list.Add(entry);
				else
					list.Remove(entry);
				return 0;
			}
		}

		// The first rule that picks any connected client gives the receivers, whose callbacks run
		// outside the lock. Fails when this client is not connected or nobody receives.
		private uint Deliver(string deviceName, string action, string eventData, params Predicate<SS_ApiEx>[] rules)
		{
			ArrayList receivers = new ArrayList();
			lock (connected)
			{
				if (!connected.Contains(this))
					return 1;
				foreach (Predicate<SS_ApiEx> rule in rules)
				{
					foreach (SS_ApiEx client in connected)
					{
						if (rule(client))
							receivers.Add(client);
					}
					if (receivers.Count > 0)
						break;
				}
			}
			string msgId = Interlocked.Increment(ref lastMessageId).ToString();
			foreach (SS_ApiEx client in receivers)
				client.callback(deviceName, clientName, msgId, action, eventData, client);
			return receivers.Count > 0 ? 0u : 1u;
		}
	}
}
