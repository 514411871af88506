using System; 
using System.IO; 
using System.Collections; 
using System.ServiceProcess; 
using System.Xml; 
using System.Runtime.InteropServices; 
using System.Configuration;  //for config file handling 
using System.Diagnostics; 
using System.Net; 
using System.Net.Sockets; //for ipaddress and such 
using System.Reflection; 
using Microsoft.Win32; 
using IntermecNotifications; 

namespace SmartSystemsSnmpService 
{ 
	/// <summary> 
	/// Summary description for Service1. 
	/// </summary> 
	public class Service1 : System.ServiceProcess.ServiceBase, IStateChange 
	{ 
		const string EVENT_NAME_DISCOVER="SS_DISCOVER"; 
		const string EVENT_NAME_CORE_NAME = "IQE_CORE_NAME"; 
		const uint DEFAULT_CONNECTION_TIMEOUT = 10; 

		const string REGISTRY_VALUE_CONNECTION_TIMEOUT = "ConnectionTimeout"; 
		const string REGISTRY_VALUE_DEBUG_LEVEL = "DebugLevel"; 
		const string REGISTRY_KEY_SERVER = @"Software\Intermec\SmartSystem\Server"; 
		const string REGISTRY_TIME_TO_LIVE = "IQueue TTL"; 

		const string GROUP_NAME = "SS_ASSET_GROUP"; 
		const string LOCAL_ADDRESS = "LOCALHOST"; 
		const int DEFAULT_PORT=62241; 
		const string SNMPSERVICE_CLIENT_NAME="SS_SNMPSVC"; 
		const string DEFAULT_CLIENT_NAME = "SS_Client"; 
		const int MAXIMUM_CONNECTION_ATTEMPTS = 5; 
		const int MINUTES_BETWEEN_CONNECTION_ATTEMPTS = 1; 
		const uint DEFAULT_TIME_TO_LIVE = 30; 

		const int SnmpPort = 161; 
		const int TrapPort = 162; 
		const int HostPort = 6666; 
		const uint NCCF_FIREWALLED = 0x00000400; 
		const uint NCCF_SHARED = 0x00000100; 

		private uint connectionTimeout=DEFAULT_CONNECTION_TIMEOUT; 
		private byte debugLevel=0; 

		private string serviceCoreName = LOCAL_ADDRESS; 

		private Intermec.DeviceManagement.SmartSystem.SS_ApiEx ssApi; 

		private ArrayList aliasList= ArrayList.Synchronized(new ArrayList()); 
		private ArrayList deviceTypeList = new ArrayList(); 

		private	static EventLog eventLog; 

		// GLOBALS used for the device discovery 
		// deviceTypeList is a list of HandlerInfo structures, specifying the item's identification OID, 
		// type, family, and model; and the type name and assembly containing the handler code that 
		// should be called to talk to the device 
		private ArrayList deviceList = ArrayList.Synchronized(new ArrayList()); 

		// deviceTypeHash maps from type name to an object that is the handler.  The handler 
		// object is of the type given in the type name, loaded from the assembly given in the 
		// assembly name from the deviceTypeList table. 
		private Hashtable deviceTypeHash = new Hashtable(); 
		// This maps from IP address to a hash table containing all the known information about 
		// the device. 
		private Hashtable deviceHash = Hashtable.Synchronized(new Hashtable()); 

		public struct HandlerInfo { 
			public string oid; 
			public string type; 
			public string family; 
			public string model; 
			public string assembly; 
			public string typename; 
			public com.intermec.SmartSystem.ShimHandlerInterface handler; 
		} 

		com.intermec.SmartSystem.TrapHandler trapHandler; 
		private IntermecNotifications.CRegisterNotifications regObject; 

		// The rest of these are the key names to use in the hashtable that describes each device. 
		public const string identityTypeKey = @"/DevInfo/Subsystem[@Name=""SS_Client""]/Group[@Name=""Identity""]/Field[@Name=""Type""]"; 
		public const string identityFamilyKey = @"/DevInfo/Subsystem[@Name=""SS_Client""]/Group[@Name=""Identity""]/Field[@Name=""Family""]"; 
		public const string identityModelKey = @"/DevInfo/Subsystem[@Name=""SS_Client""]/Group[@Name=""Identity""]/Field[@Name=""Model""]"; 
		public const string rtwStateKey = @"/DevInfo/Subsystem[@Name=""SS_Client""]/Group[@Name=""Ready-to-Work""]/Field[@Name=""State""]"; 
		public const string rtwReasonKey = @"/DevInfo/Subsystem[@Name=""SS_Client""]/Group[@Name=""Ready-to-Work""]/Field[@Name=""Reason""]"; 
		public const string rtwTimeKey = @"/DevInfo/Subsystem[@Name=""SS_Client""]/Group[@Name=""Ready-to-Work""]/Field[@Name=""Time""]"; 
		public const string identityUniqueIdKey = @"/DevInfo/Subsystem[@Name=""SS_Client""]/Group[@Name=""Identity""]/Field[@Name=""UniqueId""]"; 
		public const string identityHardwareConfigKey = @"/DevInfo/Subsystem[@Name=""SS_Client""]/Group[@Name=""Identity""]/Field[@Name=""HardwareConfiguration""]"; 
		public const string identityQueueNameKey = @"/DevInfo/Subsystem[@Name=""SS_Client""]/Group[@Name=""Identity""]/Field[@Name=""IqCoreName""]"; 

		/// Required designer variable. 
		private System.ComponentModel.Container components = null; 

		public Service1() 
		{ 
			// This call is required by the Windows.Forms Component Designer. 
			InitializeComponent(); 
		} 

		// The main entry point for the process 
		static void Main() 
		{ 
			System.ServiceProcess.ServiceBase[] ServicesToRun; 
		
			// More than one user Service may run within the same process. To add 
			// another service to this process, change the following line to 
			// create a second service object. 
			ServicesToRun = new System.ServiceProcess.ServiceBase[] { new Service1() }; 

			System.ServiceProcess.ServiceBase.Run(ServicesToRun); 
		} 

		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor. 
		/// </summary> 
		private void InitializeComponent() 
		{ 
			this.components = new System.ComponentModel.Container();
			this.ServiceName = "Intermec SmartSystems SNMP Service";
		} 

		/// <summary> 
		/// Clean up any resources being used. 
		/// </summary> 
		protected override void Dispose( bool disposing ) 
		{ 
			if( disposing ) 
			{ 
				if (components != null) 
				{ 
					components.Dispose(); 
				} 
			} 
			base.Dispose( disposing ); 
		} 

		private delegate void StartupTasksDelegate();

		/// <summary> 
		/// Set things in motion so your service can do its work. 
		/// </summary> 
		protected override void OnStart(string[] args) 
		{ 
			// This runs before devicetypes.xml and handler assemblies are loaded by relative path,
			// so they resolve against RootPath. If the key or its RootPath value is missing, the
			// service's default working directory stays in effect.
			specifyCorrectWorkingDirectory(); 
			// Startup runs on a thread-pool thread so OnStart returns at once and the service
			// control manager does not time out during the connect retry loop. Exceptions from
			// that thread reach the callback through EndInvoke, which logs them.
			StartupTasksDelegate del = new StartupTasksDelegate(this.kickoffStartupTasks);
			del.BeginInvoke(new AsyncCallback(connCallback), del);
		} 

		/// <summary> 
		/// Perform important startup tasks 
		/// </summary> 
		private void kickoffStartupTasks() 
		{ 
			try 
			{
				openConnectionToIQueue();                 
			}
			catch(System.Exception exc)
			{
                writeEntryToLog(exc.GetType() + " while opening connection to IQueue.\n"+exc,
					EventLogEntryType.Error);                 
				// The rethrow skips startSnmpCode, so no device work starts without a queue
				// connection.
				throw;
			}            

			startSnmpCode(); 
		}

		private void connCallback(IAsyncResult ar) 
		{ 
			try 
			{ 
				((StartupTasksDelegate) ar.AsyncState).EndInvoke(ar); 
			} 
			catch(System.Exception exc) 
			{ 
				writeEntryToLog(exc.GetType() + " during startup tasks.\n" + exc, EventLogEntryType.Error); 
			} 
		} 


		/// <summary> 
		/// Stop this service. 
		/// </summary> 
		protected override void OnStop() 
		{ 
			uint returnCode = 999; 
			try 
			{
				uint unregisterCode = ssApi.UnRegisterEvent(EVENT_NAME_DISCOVER); 
				if (unregisterCode == 0) 
				{ 
					writeEntryToLog("Successfully unregistered for SS_DISCOVER event", EventLogEntryType.Information); 
				} 
				else 
				{ 
					writeEntryToLog("Failed to unregister for SS_DISCOVER event", EventLogEntryType.Warning); 
				} 

				unregisterCode = ssApi.UnRegisterEvent(EVENT_NAME_CORE_NAME); 
				if (unregisterCode == 0) 
				{ 
					writeEntryToLog("Successfully unregistered for IQE_CORE_NAME event", EventLogEntryType.Information); 
				} 
				else 
				{ 
					writeEntryToLog("Failed to unregister for IQE_CORE_NAME event", EventLogEntryType.Warning); 
				} 

				unregisterCode = ssApi.UnRegisterGroup(GROUP_NAME); 
				if (unregisterCode == 0) 
				{ 
					writeEntryToLog("Successfully deregistered to group: SS_ASSET_GROUP", EventLogEntryType.Information); 
				} 
				else 
				{ 
					writeEntryToLog ("Failed to deregister to group SS_ASSET_GROUP: " + unregisterCode, EventLogEntryType.Error); 
				} 

				// The list is iterated over a clone because removeProxy removes entries from
				// aliasList. Aliases whose removal fails stay in the list.
				foreach (string alias in ((ArrayList)aliasList.Clone()))  
				{ 
					removeProxy(alias); 
				} 
				returnCode = ssApi.Disconnect();                
				if (returnCode == 0) 
				{ 
					writeEntryToLog("Disconnected from IQueue succesfully.", EventLogEntryType.Information); 
				} 
				else 
				{ 
					writeEntryToLog("Error disconnecting from IQueue: " + returnCode, EventLogEntryType.Warning); 
				} 

				stopSnmpCode(); 
			} 
			catch(System.Exception exc) 
			{ 
				writeEntryToLog("Exception closing IQueue (" + returnCode + ") "+exc, EventLogEntryType.Warning); 
			} 
		} 


		private void openConnectionToIQueue() 
		{ 
			uint returnCode = 0; 

			try 
			{ 
				//get registry values 
				RegistryKey regKeyServer = Registry.LocalMachine.OpenSubKey(REGISTRY_KEY_SERVER, true); 
				if(regKeyServer != null) 
				{ 
					string strConnectionTimeout = (string)regKeyServer.GetValue(REGISTRY_VALUE_CONNECTION_TIMEOUT); 
					if(strConnectionTimeout != null && strConnectionTimeout != string.Empty) 
					{ 
						try 
						{ 
							// A value that does not parse keeps the previous value, which is 10
							// unless an earlier start changed it.
							connectionTimeout=Convert.ToUInt32(strConnectionTimeout); 
						} 
						catch(System.Exception exc) 
						{ 
							writeEntryToLog("Connection timeout value in registry is not a proper number: " + strConnectionTimeout + "\nA default value of " + connectionTimeout + " will be used.\n" + exc + "\n" + exc.Message,EventLogEntryType.Warning); 
						} 
					} 
					try 
					{ 
						Object oDebugLevel = regKeyServer.GetValue(REGISTRY_VALUE_DEBUG_LEVEL); 
						// DebugLevel is read as a binary value, and only its first byte is used. A
						// missing value or one of another type fails the cast and falls back to 0.
						byte[] bytes = (byte[]) oDebugLevel; 
						if(bytes.Length >= 1) 
						{ 
							debugLevel = bytes[0]; 
						} 
					} 
					catch(System.Exception) 
					{ 
						debugLevel = 0; 
					} 
				} 

				ssApi = new Intermec.DeviceManagement.SmartSystem.SS_ApiEx(SNMPSERVICE_CLIENT_NAME, null, new Intermec.DeviceManagement.SmartSystem.SS_ApiEx.Event_Callback(callbackSsApi)); 
				try 
				{
					System.Text.UTF8Encoding encoding = new System.Text.UTF8Encoding();
					Byte[] encodedBytes = encoding.GetBytes( "SSAPI-KEY-PLACEHOLDER" );
					ssApi.Init( encodedBytes ); 
				}
				catch(System.Exception exc) 
				{
					writeEntryToLog("Exception initializing key for ssapi.\n"+exc,
						EventLogEntryType.Error); 
				}
				ssApi.DebugLevel=debugLevel; 
				writeEntryToLog("Attempting to connect to IQueue master queue.\nConnection will be attempted for " + connectionTimeout + " seconds.\nDebug level is: " + debugLevel, EventLogEntryType.Information); 
				// The loop is bounded by wall-clock time, not by attempt count. Connect is itself
				// given the full timeout, so one slow attempt can use the whole window. Example: a
				// timeout of 10 gives a deadline 10 seconds out, with at most about 20 quick
				// failures at 500 ms apart.
				DateTime quitConnectingTime = DateTime.Now + new TimeSpan(0,0,(int)connectionTimeout); 
				do 
				{
					returnCode = ssApi.Connect(connectionTimeout);
					if (returnCode == 0)
						break;
					System.Threading.Thread.Sleep(500);
				} while (DateTime.Now < quitConnectingTime);
				if(returnCode == 0) 
				{ 
					writeEntryToLog("Successfully connected to IQueue.", EventLogEntryType.Information); 
					returnCode = ssApi.RegisterEvent(EVENT_NAME_CORE_NAME); 

					if (returnCode == 0) 
					{ 
						writeEntryToLog("Successfully registered for core name event.", EventLogEntryType.Information); 
					} 
					else 
					{ 
						writeEntryToLog("Failed to register for core name event.", EventLogEntryType.Error); 
					} 

					returnCode = ssApi.SetEvent(EVENT_NAME_CORE_NAME,SNMPSERVICE_CLIENT_NAME); 
					if (returnCode != 0) 
					{ 
						writeEntryToLog("Error signaling core name event : " + returnCode, EventLogEntryType.Error); 
					} 

					returnCode = ssApi.RegisterEvent(EVENT_NAME_DISCOVER); 
					if(returnCode == 0) 
					{ 
						writeEntryToLog("SS_DISCOVER event registration succesful.", EventLogEntryType.Information); 
					} 
					else 
					{ 
						writeEntryToLog("SS_DISCOVER event registration failed.", EventLogEntryType.Warning); 
					} 
					returnCode = ssApi.RegisterGroup(GROUP_NAME); 
					if(returnCode == 0) 
					{ 
						writeEntryToLog("Successfully registered to group: SS_ASSET_GROUP", EventLogEntryType.Information); 
					} 
					else 
					{ 
						writeEntryToLog("Failed to register to group SS_ASSET_GROUP: " + returnCode, EventLogEntryType.Error); 
					} 
				} 
				else 
				{ 
					writeEntryToLog("Error connecting to IQueue: " + returnCode, EventLogEntryType.Error); 
					throw new ApplicationException("Unable to connect to IQueue: " + returnCode); 
				}                 
			} 
			catch(System.Exception exc) 
			{ 
				writeEntryToLog("Exception opening IQueue connection " + exc, EventLogEntryType.Error); 
				// The service stops itself so that it does not keep running without a queue. The
				// exception is then rethrown to the startup task, which logs it again.
				ServiceController service = new ServiceController(ServiceName); 
				service.Stop(); 
				throw exc; 
			} 
		} 

		public static void writeEntryToLog(string message, EventLogEntryType type) 
		{ 
			try 
			{ 
				// The event source is created on first use. Creating it needs administrative
				// rights, and any failure goes only to the console.
				if(eventLog == null) 
				{ 
					string appName = "SSB Snmp Service"; 
					string logName="SmartSystems (Intermec)"; 

					EventSourceCreationData sourceData=new EventSourceCreationData(appName, logName); 
					sourceData.MachineName=Environment.MachineName; 

					if(!EventLog.SourceExists(appName,Environment.MachineName)) 
						EventLog.CreateEventSource(sourceData); 
	
					eventLog = new EventLog(logName, Environment.MachineName, appName); 
					// The log is capped at 1024 KB, and the oldest entries are overwritten when it
					// is full.
					eventLog.MaximumKilobytes = 1024; 
					eventLog.ModifyOverflowPolicy(OverflowAction.OverwriteAsNeeded, 0); 
				}			 

				eventLog.WriteEntry(message, type); 
			} 
			catch(System.Exception exc) 
			{ 
				Console.WriteLine("Error writing log entry. "+exc); 
			} 
		} 

		private void callbackSsApi(string deviceName, string componentName, string msgId, string action, string eventData, Intermec.DeviceManagement.SmartSystem.SS_ApiEx obj) 
		{ 
			try 
			{ 
				if (action == "Notify") { 
					XmlDocument xmlDoc = new XmlDocument(); 
					xmlDoc.LoadXml(eventData); 
					// Event notifications carry a Group named Event. Only the first Field in the
					// whole document is used as the event name and value.
					string strXPath = "/descendant::Group[@Name='Event']";  
					XmlNode xmlNodeGroup = xmlDoc.SelectSingleNode(strXPath); 
					if (xmlNodeGroup != null) 
					{ 
						strXPath = "/descendant::Field"; 
						xmlNodeGroup = xmlDoc.SelectSingleNode(strXPath); 
						if(xmlNodeGroup != null) 
						{ 
							string strValue = xmlNodeGroup.InnerXml; 
							string strName = xmlNodeGroup.Attributes["Name"].Value; 
							if(strValue != null && strValue != string.Empty) 
							{ 
								processEvent(strName, strValue); 
							} 
						} 
					} 
					else if (deviceName != serviceCoreName && aliasList.Contains(deviceName))  
					{ 
						//first, see if the message is for a device 
						handleMessageForDevice(deviceName, eventData); 
					} 
				}      
			} 
			catch(Exception exc) 
			{ 
				writeEntryToLog("Exception in ssapi callback: " +exc +"\n" + exc.Message, EventLogEntryType.Error); 
			} 
		} 

		/// <summary> 
		/// Process any events sent to this app that were specified by inter-process event. 
		/// </summary> 
		/// <param name="eventName">Event that occurred.</param> 
		/// <param name="eventString">String argument of event.</param> 
		private void processEvent(string eventName, string eventString) 
		{ 
			try 
			{ 
				if (eventName == EVENT_NAME_DISCOVER)  
				{ 
					discover(); 
				} 
				if (eventName == EVENT_NAME_CORE_NAME) 
				{ 
					// Later DoAction calls go to this core name, replacing the LOCALHOST default.
					serviceCoreName = eventString;  
					writeEntryToLog("IQE_CORE_NAME event received.  New core name: " + serviceCoreName, EventLogEntryType.Information);
				} 
			} 
			catch (Exception exc) 
			{ 
				writeEntryToLog("Error processing event message: "+eventString+"\n"+exc + exc.Message,EventLogEntryType.Error); 
			} 
		} 

		static private void callbackRead(System.IAsyncResult iar) 
		{ 
		} 

		/// <summary>
		/// The string is cut at the first NUL. Null input yields an empty string.
		/// </summary>
		private string removeNullCharactersFromString(string str)  
		{ 
			if(str != null) 
			{ 
				int index = str.IndexOf("\0"); 
				if (index < 0) 
				{ 
					return str; 
				} 
				else if(index >= 0) 
				{ 
					return str.Substring(0,index); 
				} 
			} 
			return string.Empty; 
		} 

		private void writeToIQueue(string message, string destinationClientName, string sourceCore ) 
		{ 
			try 
			{ 
				if(ssApi.IsConnected() != Intermec.DeviceManagement.SmartSystem.SS_CONNECTION_STATE.SS_CONNECTED) 
				{
					throw new ApplicationException("Cannot process writeToIqueue because we are not connected to IQueue."); 
				}
                if (destinationClientName == null)
                {
                    writeEntryToLog("Cannot send <" + message + "> because the destination provided was null", EventLogEntryType.Error);
                    return;
                }
                // Messages are sent through the current core name. The sourceCore argument is not
                // used.
                uint returnCode = ssApi.DoAction(serviceCoreName, "Notify", message, destinationClientName); 
				if(returnCode!=0) 
				{ 
					writeEntryToLog("Failed to send message to "+serviceCoreName+destinationClientName +
                        "\nReturn code: " + returnCode + "\nMessage: " + message, EventLogEntryType.Error);
				}
			}				 
			catch(System.Exception exc) 
			{ 
				writeEntryToLog("Intermec SmartSystems SNMP Service exception writing to IQueue "+exc,EventLogEntryType.Warning); 
			} 
		} 

		private void addProxy(string alias) 
		{ 
			try 
			{ 
				// Aliases are registered once; a repeat add is a no-op. An alias is recorded only
				// after AddProxy returns 0, so a failed add is retried on the next update.
				if (!aliasList.Contains(alias)) 
				{ 
					writeEntryToLog("Adding proxy: "+alias,EventLogEntryType.Information); 
					uint returnCode = ssApi.AddProxy(alias,DEFAULT_CLIENT_NAME); 

					if (returnCode == 0) 
					{ 
						aliasList.Add(alias); 
					} 
					else  
					{ 
						writeEntryToLog("Failed to add proxy: "+alias,EventLogEntryType.Error); 
					} 
				} 
			} 
			catch (Exception exc) 
			{ 
				writeEntryToLog(exc.GetType() +" occurred when adding proxy "+alias+"\n" + exc,EventLogEntryType.Error); 
			} 
		} 

		private void removeProxy(string alias) 
		{ 
			try  
			{ 
				// Unknown aliases are ignored, so removing twice is harmless.
				if (aliasList.Contains(alias))  
				{ 
					uint returnCode = ssApi.RemoveProxy(alias,DEFAULT_CLIENT_NAME); 
					if (returnCode == 0) 
					{ 
						aliasList.Remove(alias); 
					} 
					else 
					{ 
						writeEntryToLog("Failed to remove proxy: "+alias, EventLogEntryType.Error); 
					} 
				} 
			} 
			catch (Exception exc) 
			{ 
				writeEntryToLog(exc.GetType() +" occurred when removing proxy "+alias+"\n" + exc,EventLogEntryType.Error); 
			} 
		} 

		private void discover() 
		{ 
			writeEntryToLog("Discover request received from IQ.", EventLogEntryType.Information); 
			// Each key is a handler type name, and a handler shared by several device entries is
			// asked to discover only once.
			foreach(string type in deviceTypeHash.Keys) 
				((com.intermec.SmartSystem.ShimHandlerInterface) deviceTypeHash[type]).DiscoverDevices(); 
		} 

		private void handleMessageForDevice(string device, string message) 
		{ 
			writeEntryToLog(device + " has received a message:\n" + message, EventLogEntryType.Information); 
			// A copy is enumerated, since trap and handler threads add and remove devices.
			Hashtable devices = (Hashtable) deviceHash.Clone(); 
			foreach (string IPAddress in devices.Keys) 
			{ 
				IDictionary deviceDescriptor = (IDictionary) devices[IPAddress]; 
				// Devices are matched by queue name, not IP. Every descriptor with that name is
				// refreshed.
				if ((string) deviceDescriptor[identityQueueNameKey] == device) 
				{ 
					com.intermec.SmartSystem.ShimHandlerInterface pHandler = (com.intermec.SmartSystem.ShimHandlerInterface) deviceDescriptor["HandlerObject"]; 
					try 
					{ 
						pHandler.RefreshDevice(deviceDescriptor); 
					} 
					catch (Exception exc) 
					{ 
						writeEntryToLog("Exception in RefreshDevice for " + device + ": "+exc.ToString(), EventLogEntryType.Error); 
					} 
                } 
            } 
        } 

		private string generateAssetMessage(string type, string family, string model, string hardwareConfiguration, string uniqueId, string iqQueueName, string iqCoreName, int state, string reason, DateTime time, string ipAddress) 
		{ 
			// Values are XML-escaped, so a reason or identity value containing markup stays text.
			// The time uses a fixed yyyy/MM/dd HH:mm:ss format, for example 2000/01/31 13:05:09.
			return "<Subsystem Name=\"SS_Client\">\r\n\t<Group Name=\"Ready-to-Work\">\r\n\t\t<Field Name=\"State\">" + state + "</Field>\r\n\t\t<Field Name=\"Reason\">" + System.Security.SecurityElement.Escape(reason) + "</Field>\r\n\t\t<Field Name=\"Time\">" + time.ToString("yyyy/MM/dd HH:mm:ss") + "</Field>\r\n\t</Group>\r\n\t<Group Name=\"Identity\">\r\n\t\t<Field Name=\"Type\">" + System.Security.SecurityElement.Escape(type) + "</Field>\r\n\t\t<Field Name=\"Family\">" + System.Security.SecurityElement.Escape(family) + "</Field>\r\n\t\t<Field Name=\"Model\">" + System.Security.SecurityElement.Escape(model) + "</Field>\r\n\t\t<Field Name=\"HardwareConfiguration\">" + System.Security.SecurityElement.Escape(hardwareConfiguration) + "</Field>\r\n\t\t<Field Name=\"UniqueId\">" + System.Security.SecurityElement.Escape(uniqueId) + "</Field>\r\n\t\t<Field Name=\"IqQueueName\">" + System.Security.SecurityElement.Escape(iqQueueName) + "</Field>\r\n\t\t<Field Name=\"IqCoreName\">" + System.Security.SecurityElement.Escape(iqCoreName) + "</Field>\r\n        <Field Name=\"IPAddress\">" + System.Security.SecurityElement.Escape(ipAddress) + "</Field>\r\n\t</Group>\r\n</Subsystem>"; 
		} 

		private void startSnmpCode() 
		{ 
			// Open firewall for Easy ADC SNMP and SNMP Trap ports 
			OpenPortsForSnmp(); 
			
			XmlDocument xmldoc = new XmlDocument(); 
			// The root element must be devices and every child must be device; any other node,
			// including a comment, aborts startup. Each device needs an oid attribute and Type,
			// Family, Model, Assembly and TypeName elements, and unknown elements are ignored.
			xmldoc.Load(@"devicetypes.xml"); 

			if (xmldoc.DocumentElement.Name != "devices") 
			{ 
				throw new ApplicationException("Malformed XML input file"); 
			} 

			XmlNodeList devicetypes = xmldoc.DocumentElement.ChildNodes; 
			foreach (XmlNode device in devicetypes) 
			{ 
				if (device.Name != "device") 
				{ 
					throw new ApplicationException("Malformed XML input file"); 
				} 
				HandlerInfo hinfo = new HandlerInfo(); 
				hinfo.oid = device.Attributes["oid"].Value; 
				XmlNodeList children = device.ChildNodes; 
				foreach (XmlNode child in children) 
				{ 
					switch(child.Name) 
					{ 
						case "Type": 
							hinfo.type = child.InnerText; 
							break; 
						case "Family": 
							hinfo.family = child.InnerText; 
							break; 
						case "Model": 
							hinfo.model = child.InnerText; 
							break; 
						case "Assembly": 
							hinfo.assembly = child.InnerText; 
							break; 
						case "TypeName": 
							hinfo.typename = child.InnerText; 
							break; 
					} 
				} 
				if (hinfo.type == null || 
					hinfo.family == null || 
					hinfo.model == null || 
					hinfo.assembly == null || 
					hinfo.typename == null) 
				{ 
					throw new ApplicationException("Malformed XML file: required information is missing"); 
				} 
 
				// Several entries may name the same type; FindAndLoadType returns the one cached
				// instance for all of them.
				hinfo.handler = (com.intermec.SmartSystem.ShimHandlerInterface) FindAndLoadType(hinfo.assembly, hinfo.typename); 
 
				deviceTypeList.Add(hinfo); 
			} 
			// In order to know when an interface is added or removed, 
			// we need to create a wrapper class here for RegObject, because 
			// the istatechange interface is derived from iunknown, not from idispatch. 
			// Alternatively, we could create the c# wrapper for the registration list interface. 
			regObject = new CRegisterNotificationsClass(); 
			regObject.RegisterStateChange(this); 
 
			// Install the trap handler 
			trapHandler = new com.intermec.SmartSystem.TrapHandler(deviceHash); 
			trapHandler.DeviceAdded += new com.intermec.SmartSystem.TrapHandler.DeviceAddedDelegate(Service1_DeviceAdded); 
			trapHandler.StartListening(); 
 
			// Hook up the various events to the handler for each device type 
			foreach(string type in deviceTypeHash.Keys) 
			{ 
				((com.intermec.SmartSystem.ShimHandlerInterface)deviceTypeHash[type]).DeviceAdded += new com.intermec.SmartSystem.DeviceAddedDelegate(Service1_DeviceAdded); 
				((com.intermec.SmartSystem.ShimHandlerInterface)deviceTypeHash[type]).DeviceAddedWithInfo += new com.intermec.SmartSystem.DeviceAddedWithInfoDelegate(Service1_DeviceAddedWithInfo); 
				((com.intermec.SmartSystem.ShimHandlerInterface)deviceTypeHash[type]).DeviceUpdated += new com.intermec.SmartSystem.DeviceUpdateDelegate(Service1_DeviceUpdated); 
				((com.intermec.SmartSystem.ShimHandlerInterface)deviceTypeHash[type]).DeviceRemoved += new com.intermec.SmartSystem.DeviceRemovedDelegate(Service1_DeviceRemoved); 
			} 
		} 

		private void stopSnmpCode()
		{
			// Each device's handler tears down its own state before trap listening stops. A copy is
			// enumerated, and a device kept after Inhibit SNMP has no handler.
			Hashtable devices = (Hashtable) deviceHash.Clone();
			foreach (string key in devices.Keys)
			{
				IDictionary deviceDescriptor = (IDictionary) devices[key];
				if (deviceDescriptor["HandlerObject"] != null)
					((com.intermec.SmartSystem.ShimHandlerInterface) deviceDescriptor["HandlerObject"]).TeardownDevice(deviceDescriptor);
			}
			trapHandler.StopListening();
			if(regObject != null)
			{
				regObject.UnRegisterStateChange(this);
				regObject = null;
			}
		}


		private void Service1_DeviceRemoved(string ipAddress) 
		{ 
			// The descriptor is removed before its proxy, so later messages for that IP no longer
			// find it.
			IDictionary oldDesc = (IDictionary) deviceHash[ipAddress]; 
			deviceHash.Remove(ipAddress); 
			removeProxy((string)oldDesc[identityQueueNameKey]); 
		} 

		private void Service1_DeviceUpdated(IDictionary deviceDescriptor) 
		{ 
			// The proxy must exist before the asset message for it is published.
			addProxy((string)deviceDescriptor[identityQueueNameKey]); 
			string msg = generateAssetMessage((string)deviceDescriptor[identityTypeKey], 
				(string)deviceDescriptor[identityFamilyKey], 
				(string)deviceDescriptor[identityModelKey], 
				(string)deviceDescriptor[identityHardwareConfigKey], 
				(string)deviceDescriptor[identityUniqueIdKey], 
				DEFAULT_CLIENT_NAME, 
				(string)deviceDescriptor[identityQueueNameKey], 
				(int)deviceDescriptor[rtwStateKey], 
				(string)deviceDescriptor[rtwReasonKey], 
				(DateTime)deviceDescriptor[rtwTimeKey], 
				(string)deviceDescriptor["IP Address"]);
			// Status is published to the asset group, not to the device's own queue.
			writeToIQueue(msg, GROUP_NAME, (string)deviceDescriptor[identityQueueNameKey]); 

		} 
		private void Service1_DeviceAdded(string ipaddress) 
		{ 
			IDictionary deviceDescriptor = new Hashtable(); 
			deviceDescriptor["IP Address"] = ipaddress; 
			Service1_DeviceAddedWithInfo(deviceDescriptor); 
		} 

		private void Service1_DeviceAddedWithInfo(IDictionary deviceDescriptor) 
		{ 
			// Check to see if this device is already in the hash -- if so, don't re-add it but call RefreshDevice instead, 
			// to refresh the Ready To Work status per SMSI-679 
			// The entry is stored before probing, in one step with the check, so that concurrent
			// announcements for the same address take the refresh path.
			bool isNew; 
			lock (deviceHash.SyncRoot) 
			{ 
				isNew = !deviceHash.Contains(deviceDescriptor["IP Address"]); 
				if (isNew) 
					deviceHash[deviceDescriptor["IP Address"]] = deviceDescriptor; 
			} 
			if(isNew) 
			{ // we did not find it - it's new to us 

				// check to see if snmp is disabled 
				if(deviceDescriptor.Contains("Inhibit SNMP")) 
					return; // skip the rest of the processing. 

				Console.WriteLine("Got a device added with info callback for {0}", deviceDescriptor["IP Address"]); 
				try 
				{ 
					// Try to get the OID of the system -- first from the MIB2 System Group 

					string[] device_system_info = com.intermec.SmartSystem.Mib2SystemData.GetSystemGroupInfo((string)deviceDescriptor["IP Address"], "public"); 
					string sysoid = device_system_info[1]; 

					// Add our OID to the parameters 
					// We'll use this to decide which factory-pattern object we will create to handle this device 
					deviceDescriptor["OID"] = sysoid; 

					// Scan the list of loaded OIDs to see if this device is something we care about 
					foreach (HandlerInfo hinfo in deviceTypeList) 
					{ 
						// The first matching entry wins, so a duplicate oid in devicetypes.xml is
						// never reached.
						if (hinfo.oid == sysoid) 
						{ 
							deviceDescriptor[identityTypeKey] = hinfo.type; 
							deviceDescriptor[identityFamilyKey] = hinfo.family; 
							deviceDescriptor[identityModelKey] = hinfo.model; 

							// The callback that each object implements will be called to 
							// install itself as the callback object for TRAP messages from 
							// its device. 
							hinfo.handler.SetupDevice(deviceDescriptor); 

							deviceDescriptor["HandlerObject"] = hinfo.handler; 
							break; 
						} 
					} 
				} 
				catch (Exception exc) 
				{ 					
					deviceHash.Remove(deviceDescriptor["IP Address"]); 
					Console.WriteLine("Got an exception: {0}", exc.ToString()); 
				} 

				// A device whose OID matched no handler, or whose probe threw, is dropped, so a
				// later announcement probes it again.
				if (deviceDescriptor[identityTypeKey] == null) 
				{ // the device didn't get populated correctly - remove it  
					deviceHash.Remove(deviceDescriptor["IP Address"]); 
					return; 
				}                 

			} 
			else 
			{ 
				// the device already existed - refresh it instead 
				IDictionary oldDeviceDescriptor = (IDictionary) deviceHash[deviceDescriptor["IP Address"]]; 
				// A device kept after Inhibit SNMP has no HandlerObject.
				com.intermec.SmartSystem.ShimHandlerInterface pHandler = (com.intermec.SmartSystem.ShimHandlerInterface) oldDeviceDescriptor["HandlerObject"]; 
					try 
					{ 
						pHandler.RefreshDevice(oldDeviceDescriptor); 
					} 
					catch (Exception exc) 
					{ 
						writeEntryToLog("Exception from RefreshDevice for " + deviceDescriptor[identityQueueNameKey] + ": "+exc.ToString(), EventLogEntryType.Error); 
					} 


			} 
		} 
		private object FindAndLoadType(string assemblyname, string typename) 
		{ 
			// Instances are cached by type name alone, so a second entry with the same type name
			// but another assembly gets the first instance.
			if (deviceTypeHash[typename] != null) 
				return deviceTypeHash[typename]; 
			// Load the DLL 
			Assembly assembly = Assembly.LoadFrom(assemblyname); 
			// CreateInstance needs a public parameterless constructor and returns null when the
			// type is absent.
			object handler = assembly.CreateInstance(typename); 
			if (handler == null) 
			{ 
				throw new ApplicationException(string.Format("Type not found: {0}", typename)); 
			} 
			if ( !(handler is com.intermec.SmartSystem.ShimHandlerInterface) ) 
			{ 
				throw new ApplicationException( string.Format("Class {0} does not implement ShimHandlerInterface", typename) ); 
			} 
			deviceTypeHash[typename] = handler; 
			return handler; 
		} 

		// Opens up the Easy ADC SNMP and SNMP Trap ports in the firewall if it's on. 
		void OpenPortsForSnmp() 
		{ 
			const NETCONLib.tagNETCON_MEDIATYPE NCM_SHAREDACCESSHOST_LAN = NETCONLib.tagNETCON_MEDIATYPE.NCM_SHAREDACCESSHOST_LAN; 
			const NETCONLib.tagNETCON_MEDIATYPE NCM_SHAREDACCESSHOST_RAS = NETCONLib.tagNETCON_MEDIATYPE.NCM_SHAREDACCESSHOST_RAS; 


			// For each connection, determine if it has a firewall running 

			NETCONLib.NetSharingManager pNSM = new NETCONLib.NetSharingManagerClass(); 
			foreach (NETCONLib.INetConnection pCon in pNSM.EnumEveryConnection) 
			{ 
				NETCONLib.INetConnectionProps pProps = pNSM.get_NetConnectionProps(pCon); 
				// A connection that is firewalled or shared is checked; one with neither flag is
				// left alone.
				if ((pProps.Characteristics & (NCCF_SHARED | NCCF_FIREWALLED)) != 0) 
				{ 
					NETCONLib.tagNETCON_MEDIATYPE UIMediaType; 

					// Check media type.  Shared access host connections are skipped, 
					// only the remaining connections are checked for a firewall. 

					UIMediaType = pProps.MediaType; 
					if ((UIMediaType != NCM_SHAREDACCESSHOST_LAN) && 
						(UIMediaType != NCM_SHAREDACCESSHOST_RAS)) 
					{ 
						NETCONLib.INetSharingConfiguration pConfig = pNSM.get_INetSharingConfigurationForINetConnection(pCon); 

						if (pConfig.InternetFirewallEnabled) 
						{ 
							// Check the port mapping to see if we're already open? 
							// We use the External IP address and External Port as the 
							// key used to identify a port when trying to see if we have already 
							// added in a port mapping in the Firewall 

							bool snmptrapalreadymapped=false; 
							bool snmpalreadymapped=false; 
							// Enumerate the port mappings. 
							foreach (NETCONLib.INetSharingPortMapping pPortMapping in pConfig.get_EnumPortMappings(NETCONLib.tagSHARINGCONNECTION_ENUM_FLAGS.ICSSC_DEFAULT)) 
							{ 
								// Protocol 17 is UDP, which both SNMP ports use; mappings for
								// other protocols never count as already open, even on port 161 or
								// 162.
								if (pPortMapping.Properties.IPProtocol == 17) 
								{ 
									// Get the external port to see if it's any of the SNMP ports 
									int externalport = pPortMapping.Properties.ExternalPort; 
									if (externalport == SnmpPort) 
										snmpalreadymapped = true; 
									if (externalport == TrapPort) 
										snmptrapalreadymapped = true; 
								} 
							} 

							// Now add any ports as necessary 
							if (!snmpalreadymapped) 
							{ 
								// The mapping is keyed by external port, so a UDP mapping on 161
								// made by anything else is reused as is and no second one is
								// added.
								NETCONLib.INetSharingPortMapping pPortMapping = pConfig.AddPortMapping("EasyADC SNMP Port", 17, SnmpPort, SnmpPort, 0, "127.0.0.1", NETCONLib.tagICS_TARGETTYPE.ICSTT_IPADDRESS); 
								if (pPortMapping != null) 
								{ 
									pPortMapping.Enable(); 
								} 
							} 
							if (!snmptrapalreadymapped) 
							{ 
								NETCONLib.INetSharingPortMapping pPortMapping = pConfig.AddPortMapping("EasyADC SNMP Trap Port", 17, TrapPort, TrapPort, 0, "127.0.0.1", NETCONLib.tagICS_TARGETTYPE.ICSTT_IPADDRESS); 
								if (pPortMapping != null) 
								{ 
									pPortMapping.Enable(); 
								} 
							} 
						} 
					} 
				} 
			} 
		} 

		private static void specifyCorrectWorkingDirectory() 
		{ 
			RegistryKey regKeyServer = Registry.LocalMachine.OpenSubKey(REGISTRY_KEY_SERVER); 
			if (regKeyServer != null) 
			{
				string strCurrentDirectory = (string)regKeyServer.GetValue("RootPath"); 
				if (strCurrentDirectory != null) 
					System.IO.Directory.SetCurrentDirectory(strCurrentDirectory); 
			}
		} 

        #region IStateChange Members 

        public void OnDeviceRename(string ipAddress, string name, int lanID) 
        { 
        }
 
        public void OnFolderRemove(int lanID, int parentlanID) 
        { 
        }
 
        public void OnFolderMove(int folderId, int oldParentId, int newParentId) 
        { 
        }
 
        public void OnDeviceAdded(string strName, string strQueueName, string strType, string strFamily, string strModel, string strReason, DateTime lastUpdateTime, int lanID, int state) 
        { 
        }
 
        public void OnDeviceDescriptionChange(string ipAddress, string description) 
        { 
        }
 
        public void OnDeviceRemove(string queueName, int lanID) 
        { 
            // Only a leading SS_Client is stripped.
            if(queueName.StartsWith(DEFAULT_CLIENT_NAME)) 
            {                 
                queueName = queueName.Substring(DEFAULT_CLIENT_NAME.Length); 
            } 
            // The loop breaks right after removing an entry, so the key collection is not
            // enumerated again once it has changed. A copy is enumerated, since trap and handler
            // threads add and remove devices.
            Hashtable devices = (Hashtable) deviceHash.Clone(); 
            foreach (string ip in devices.Keys) 
            { 
                IDictionary oldDesc = (IDictionary) devices[ip]; 
                string qName = (string)oldDesc[identityQueueNameKey]; 
                if(qName != null && qName.Equals(queueName)) 
                { 
                    deviceHash.Remove(ip); 
                    com.intermec.SmartSystem.ShimHandlerInterface pHandler = (com.intermec.SmartSystem.ShimHandlerInterface) oldDesc["HandlerObject"]; 
                    if(pHandler != null) 
                    {                         
                        pHandler.TeardownDevice(oldDesc); 
                    } 
                    removeProxy(qName); 
                    break; 
                } 
            } 
        }
 
        public void OnFolderAdd(int lanID, string folderName, int parentlanID) 
        { 
        }
 
        public void OnDragItemAdded(string dragItemName, string dragItemDescription, string dragItemIconPath) 
        { 
        }
 
        public void OnStateChange(string ipAddress, int newState, string newReason, int deviceType, DateTime lastupdatedTime, int lanID, string deviceName) 
        { 
        }
 
        public void OnFolderStateChange(int lanID, int newState) 
        { 
        }
 
        public void OnDeviceMacAddressChange(string ipAddress, string macaddress) 
        { 
        }
 
        public void OnFolderRename(string folderName, int lanID, int parentlanID) 
        { 
        }
 
        public void OnDragItemAdded2(int lanID, string x, string y, string z, bool b) 
        { 
        }
 
        public void OnDragItemDeleted(string x) 
        { 
        }
 
        public void OnDragItemRenamed(string x, string y) 
        { 
        }
 
        public void OnUpdateDragItemList(object o) 
        { 
        }
 
        public void OnUpdateDragItemListForFolder(int i, object o) 
        { 
        }
 
        public void OnLicenseAdded(string featureName, int availableCount, int status, string description) 
        { 
        }
 
        public void OnLicenseAvailableQuantityChanged(string featureName, int availableCount) 
        { 
        }
 
        public void OnLicenseDescriptionChanged(string featureName, string description) 
        { 
        }
 
        public void OnLicenseHideValueChanged(string featureName, bool bIsHidden) 
        { 
        }
 
        public void OnLicenseRemoved(string featureName) 
        { 
        }
 
        public void OnLicenseStatusChanged(string featureName, int newStatus) 
        { 
        }

		#endregion 

	} 
} 
