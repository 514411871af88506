// Stand-in for the Windows firewall and connection-sharing interop (NETCONLib). It holds its
// connections in memory: none unless a caller adds one, as this machine has no shared,
// firewalled connection.
using System.Collections;

namespace NETCONLib
{
	public enum tagNETCON_MEDIATYPE
	{
		NCM_LAN = 3,
		NCM_SHAREDACCESSHOST_LAN = 8,
		NCM_SHAREDACCESSHOST_RAS = 9
	}

	public enum tagSHARINGCONNECTION_ENUM_FLAGS
	{
		ICSSC_DEFAULT = 0
	}

	public enum tagICS_TARGETTYPE
	{
		ICSTT_IPADDRESS = 1
	}

	public interface INetConnection
	{
	}

	public interface INetConnectionProps
	{
		uint Characteristics { get; }
		tagNETCON_MEDIATYPE MediaType { get; }
	}

	public interface INetSharingPortMappingProps
	{
		byte IPProtocol { get; }
		ushort ExternalPort { get; }
		bool Enabled { get; }
	}

	public interface INetSharingPortMapping
	{
		INetSharingPortMappingProps Properties { get; }
		void Enable();
	}

	public interface INetSharingConfiguration
	{
		bool InternetFirewallEnabled { get; }
		IEnumerable get_EnumPortMappings(tagSHARINGCONNECTION_ENUM_FLAGS flags);
		INetSharingPortMapping AddPortMapping(string name, byte ipProtocol, ushort externalPort, ushort internalPort, uint options, string targetNameOrIPAddress, tagICS_TARGETTYPE targetType);
	}

	public interface NetSharingManager
	{
		IEnumerable EnumEveryConnection { get; }
		INetConnectionProps get_NetConnectionProps(INetConnection connection);
		INetSharingConfiguration get_INetSharingConfigurationForINetConnection(INetConnection connection);
	}

	public class NetSharingManagerClass : NetSharingManager
	{
		/// <summary>
		/// The machine's connections; a caller adds a NetConnection to have one.
		/// </summary>
		public static readonly ArrayList Connections = ArrayList.Synchronized(new ArrayList());

		/// <summary>
		/// The real NetSharingManager enumerates the machine's network connections; this stub lists
		/// only those a caller put in Connections, so by default it lists none.
		/// </summary>
		public IEnumerable EnumEveryConnection
		{
			get { return Connections.ToArray(); }
		}

		public INetConnectionProps get_NetConnectionProps(INetConnection connection)
		{
			return (INetConnectionProps)connection;
		}

		public INetSharingConfiguration get_INetSharingConfigurationForINetConnection(INetConnection connection)
		{
			return (INetSharingConfiguration)connection;
		}
	}

	/// <summary>
	/// A connection with its sharing configuration and port mappings.
	/// </summary>
	public class NetConnection : INetConnection, INetConnectionProps, INetSharingConfiguration
	{
		private readonly ArrayList mappings = ArrayList.Synchronized(new ArrayList());

		public NetConnection(uint characteristics, tagNETCON_MEDIATYPE mediaType, bool internetFirewallEnabled)
		{
			Characteristics = characteristics;
			MediaType = mediaType;
			InternetFirewallEnabled = internetFirewallEnabled;
		}

		public uint Characteristics { get; private set; }
		public tagNETCON_MEDIATYPE MediaType { get; private set; }
		public bool InternetFirewallEnabled { get; private set; }

		public IEnumerable get_EnumPortMappings(tagSHARINGCONNECTION_ENUM_FLAGS flags)
		{
			return mappings.ToArray();
		}

		public INetSharingPortMapping AddPortMapping(string name, byte ipProtocol, ushort externalPort, ushort internalPort, uint options, string targetNameOrIPAddress, tagICS_TARGETTYPE targetType)
		{
			NetSharingPortMapping mapping = new NetSharingPortMapping(ipProtocol, externalPort);
			mappings.Add(mapping);
			return mapping;
		}
	}

	public class NetSharingPortMapping : INetSharingPortMapping, INetSharingPortMappingProps
	{
		public NetSharingPortMapping(byte ipProtocol, ushort externalPort)
		{
			IPProtocol = ipProtocol;
			ExternalPort = externalPort;
		}

		public INetSharingPortMappingProps Properties
		{
			get { return this; }
		}

		public byte IPProtocol { get; private set; }
		public ushort ExternalPort { get; private set; }
		public bool Enabled { get; private set; }

		public void Enable()
		{
			Enabled = true;
		}
	}
}
