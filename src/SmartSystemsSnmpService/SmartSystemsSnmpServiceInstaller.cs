/*
 * Registers the service with the Windows installer. It builds one process installer and one
 * service installer and adds both to the Installers collection, which runs them during
 * installation. The service runs under the LocalSystem account and starts automatically. It
 * depends on the single service listed in ServicesDependedOn, so that service must be present for
 * this one to start.
 */
using System.ServiceProcess;
using System.Configuration.Install;
using System.ComponentModel;



namespace SmartSystemsSnmpService
{
	[RunInstaller(true)]
	public class SmartSystemsSnmpServiceInstaller : System.Configuration.Install.Installer
	{
		private System.ServiceProcess.ServiceProcessInstaller processInstaller;
		private System.ServiceProcess.ServiceInstaller snmpServiceInstaller;
		
		/// <summary>
		/// Container that InitializeComponent creates; Dispose releases it when disposing is true.
		/// </summary>
		private System.ComponentModel.Container components;


		public SmartSystemsSnmpServiceInstaller()
		{
			// Creates the components container before the installers are configured; Dispose
			// checks it for null, so it works either way.
			InitializeComponent();
			
			processInstaller = new ServiceProcessInstaller();
			snmpServiceInstaller = new ServiceInstaller();

			processInstaller.Account = ServiceAccount.LocalSystem;
			
			
			// ServiceName is the key the service control manager uses for this service. Here it is
			// set to the same text as the display name and the description.
			snmpServiceInstaller.ServiceName = "Intermec SmartSystems SNMP Service";
			snmpServiceInstaller.DisplayName = "Intermec SmartSystems SNMP Service";
			snmpServiceInstaller.Description = "Intermec SmartSystems SNMP Service";
			snmpServiceInstaller.StartType = ServiceStartMode.Automatic;
			snmpServiceInstaller.ServicesDependedOn = new string[]{"Iqueue"};

			Installers.Add(processInstaller);
			Installers.Add(snmpServiceInstaller);
			
		}

		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}
		
		#region Component Designer generated code
		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			components = new System.ComponentModel.Container();
		}
		#endregion
	}
}
