/*
 * Reads handler descriptions from devicetypes.xml and creates each handler class by reflection. It
 * then tracks network devices by IP address as the trap listener or a handler's discovery reports
 * them. For each new device it reads the MIB-II system group over SNMP and matches the returned
 * object ID against the loaded handlers. The first match sets up the device, and a device with no
 * match is dropped. dummyMain fills deviceTypeList before starting the listener or discovery,
 * because the matching step reads that list. At the end it tears down every tracked device and
 * stops listening.
 */
using com.intermec.SmartSystem;

using System;

using System.Xml;
using System.Collections;

namespace com.intermec.SmartSystem
{
	internal class EasyADCShimLoader
	{
		#region Attributes
		/// <summary>
		/// XPath-shaped strings used as plain dictionary keys in device descriptors. A non-null
		/// value under identityTypeKey is what marks a device as matched to a handler.
		/// </summary>
		public const string identityTypeKey="/DevInfo/Subsystem[@Name=\"SS_Client\"]/Group[@Name=\"Identity\"]/Field[@Name=\"Type\"]";
		public const string identityFamilyKey="/DevInfo/Subsystem[@Name=\"SS_Client\"]/Group[@Name=\"Identity\"]/Field[@Name=\"Family\"]";
		public const string identityModelKey="/DevInfo/Subsystem[@Name=\"SS_Client\"]/Group[@Name=\"Identity\"]/Field[@Name=\"Model\"]";
		public const string rtwStateKey="/DevInfo/Subsystem[@Name=\"SS_Client\"]/Group[@Name=\"Ready-to-Work\"]/Field[@Name=\"State\"]";
		
		/// <summary>
		/// HandlerInfo entries in XML order. Matching scans the list in order, so for a repeated
		/// oid the earlier entry wins.
		/// </summary>
		private static ArrayList deviceTypeList=new ArrayList();
		private static ArrayList deviceList=ArrayList.Synchronized(new ArrayList());
		/// <summary>
		/// Handler instances keyed by type name only. Entries that share a TypeName share one
		/// instance, even if their Assembly paths differ.
		/// </summary>
		private static Hashtable deviceTypeHash=new Hashtable();
		/// <summary>
		/// Tracked devices, keyed by IP address string, with the descriptor dictionary as value. It
		/// is synchronized because both the trap listener and the handler callbacks use it.
		/// </summary>
		private static Hashtable deviceHash=Hashtable.Synchronized(new Hashtable());
		private static TrapHandler trapHandler=null;
		public struct HandlerInfo
		{
			public string oid;
			public string type;
			public string family;
			public string model;
			public string assembly;
			public string typename;
			public ShimHandlerInterface handler;
		}
		#endregion

		#region Methods
		/// <summary>
		/// Returns the cached handler for typename if there is one. Otherwise it loads the
		/// assembly, creates the type, checks that it implements ShimHandlerInterface and caches
		/// the result. Either failure throws ApplicationException, and nothing is cached in that
		/// case.
		/// </summary>
		private static object FindAndLoadType(string assemblyname,string typename)
		{
			if (deviceTypeHash[typename]!=null)
			{
				return deviceTypeHash[typename];
			}
			System.Reflection.Assembly assembly=System.Reflection.Assembly.LoadFrom(assemblyname);
			// CreateInstance returns null when the type is not in the assembly, so the null check
			// turns that into a readable error.
			object handler=assembly.CreateInstance(typename);
			if(handler==null)
			{
				throw new System.ApplicationException(String.Format("Type not found: {0}",typename));
			}
			if(!(handler is ShimHandlerInterface))
			{
				throw new System.ApplicationException(String.Format("Class {0} does not implement ShimHandlerInterface",typename));
			}
			deviceTypeHash[typename]=handler;
			return(handler);
		}
		/// <summary>
		/// Wraps a bare IP address in a new descriptor so that trap and handler reports follow the
		/// same path.
		/// </summary>
		private static void DeviceAdded(string ipaddress)
		{
			System.Console.WriteLine("Got a device added callback for {0}",ipaddress);
			
			IDictionary deviceDescriptor=new Hashtable();
			deviceDescriptor["IP Address"]=ipaddress;
			DeviceAddedWithInfo(deviceDescriptor);
		}
		private static void DeviceAddedWithInfo(System.Collections.IDictionary deviceDescriptor)
		{
			// The IP address is the device key; a repeat add for a known address is ignored, and
			// the entry is stored before the SNMP query, in one step with the check, so a
			// concurrent add is also ignored.
			bool isNew;
			lock(deviceHash.SyncRoot)
			{
				isNew=!deviceHash.Contains(deviceDescriptor["IP Address"]);
				if(isNew)
					deviceHash[deviceDescriptor["IP Address"]]=deviceDescriptor;
			}
			if(isNew)
			{
				System.Console.WriteLine("Got a device added with info callback for {0}",deviceDescriptor["IP Address"]);
				try
				{
					// Uses community "public". If the agent reports an error status, the result is
					// null, so the index on the next line throws and the catch stops tracking the
					// device.
					string[] sysGroup = Mib2SystemData.GetSystemGroupInfo((string)deviceDescriptor["IP Address"], "public");
					// Index 1 holds the second requested OID, the system object ID, because
					// GetSystemGroupInfo stores bindings in request order.
					string oid=sysGroup[1];
					deviceDescriptor["OID"]=oid;
					foreach(HandlerInfo handlerInfo in deviceTypeList)
					{
						if(handlerInfo.oid==oid)
						{
							deviceDescriptor[identityTypeKey]=handlerInfo.type;
							deviceDescriptor[identityFamilyKey]=handlerInfo.family;
							deviceDescriptor[identityModelKey]=handlerInfo.model;
							// SetupDevice runs before HandlerObject is stored. If it throws, the
							// catch removes the device, so a tracked device always has a handler.
							handlerInfo.handler.SetupDevice(deviceDescriptor);
							deviceDescriptor["HandlerObject"]=handlerInfo.handler;
							break;
						}
					}
				} 
				catch(System.Exception e) 
				{
					// If we get an exception (probably caused by the SNMP getting), stop monitoring this device.
					deviceHash.Remove(deviceDescriptor["IP Address"]);
					System.Console.WriteLine("Got an exception: {0}",e.ToString());
				}
				// Only a device whose OID matched a handler keeps its entry; otherwise it is
				// dropped and may be added again later.
				if (deviceDescriptor[identityTypeKey]==null)
					deviceHash.Remove(deviceDescriptor["IP Address"]);
				
			}
		}
		private static void DeviceUpdated(System.Collections.IDictionary deviceDescriptor)
		{
			// The ready-to-work state is unboxed to int, so the handler must store a boxed int
			// under rtwStateKey.
			System.Console.WriteLine("Got a device updated callback for {0} with state {1}",deviceDescriptor["IP Address"],(int)deviceDescriptor[rtwStateKey]);
		}
		private static void DeviceRemoved(System.Collections.IDictionary deviceDescriptor)
		{
			System.Console.WriteLine("Got a device removed callback for {0}",deviceDescriptor["IP Address"]);
		}
		[STAThread]
		static void dummyMain(string[] args)
		{
			// Read in the XML file that has the list of handlers
			System.Xml.XmlDocument document=new System.Xml.XmlDocument();
			document.Load("devicetypes.xml");
			if (document.DocumentElement.Name!="devices")
			{
				throw new System.ApplicationException("Malformed XML input file"); 
			}

			XmlNodeList devicetypes=document.DocumentElement.ChildNodes;
			foreach(XmlNode device in devicetypes)
			{
				if (device.Name!="device")
				{
					throw new System.ApplicationException("Malformed XML input file");
				}
				HandlerInfo typeDescriptor=new HandlerInfo();
				// The oid attribute is required. If it is missing, the indexer returns null and
				// reading Value throws.
				typeDescriptor.oid=device.Attributes["oid"].Value;
				XmlNodeList elements=device.ChildNodes;
				// Unknown child elements are ignored, and a repeated element overwrites the
				// earlier value.
				foreach(XmlNode element in elements)
				{
					switch(element.Name)
					{
						case "Type":
							typeDescriptor.type=element.InnerText;
							break;
						case "Family":
							typeDescriptor.family=element.InnerText;
							break;
						case "Model":
							typeDescriptor.model=element.InnerText;
							break;
						case "Assembly":
							typeDescriptor.assembly=element.InnerText;
							break;
						case "TypeName":
							typeDescriptor.typename=element.InnerText;
							break;
					}
				}
				// All five child elements must appear, or loading stops before any handler from
				// this entry is created.
				if (typeDescriptor.type==null ||
					typeDescriptor.family==null ||
					typeDescriptor.model==null ||
					typeDescriptor.assembly==null ||
					typeDescriptor.typename==null)
				{
					throw(new ApplicationException("Malformed XML file: required information is missing"));
				}

				typeDescriptor.handler=(ShimHandlerInterface)(FindAndLoadType(typeDescriptor.assembly,typeDescriptor.typename));
				deviceTypeList.Add(typeDescriptor);
			}

			trapHandler=new TrapHandler(deviceHash);
			trapHandler.DeviceAdded+=new TrapHandler.DeviceAddedDelegate(DeviceAdded);
			trapHandler.StartListening();

			// Subscribes once per distinct type name, so a shared handler instance gets each
			// callback only once.
			foreach(string type in deviceTypeHash.Keys)
			{
				((ShimHandlerInterface)(deviceTypeHash[type])).DeviceAdded+=new DeviceAddedDelegate(DeviceAdded);
				((ShimHandlerInterface)(deviceTypeHash[type])).DeviceAddedWithInfo+=new DeviceAddedWithInfoDelegate(DeviceAddedWithInfo);
				((ShimHandlerInterface)(deviceTypeHash[type])).DeviceUpdated+=new DeviceUpdateDelegate(DeviceUpdated);
				((ShimHandlerInterface)(deviceTypeHash[type])).DiscoverDevices();
			}

			// Every device still in deviceHash is torn down through the handler stored when it was
			// set up. A copy is enumerated, since the trap listener still adds and removes devices.
			Hashtable devices=(Hashtable)deviceHash.Clone();
			foreach(string ipAddress in devices.Keys)
			{
				IDictionary device=(IDictionary)devices[ipAddress];
				((ShimHandlerInterface)device["HandlerObject"]).TeardownDevice(device);
			}
			// Stopped after teardown, so the listener can still report devices while handlers are
			// being torn down.
			trapHandler.StopListening();
			System.Console.WriteLine("EasyADCShimLoader exiting...");
		}
		#endregion
	}
}
