/*
 * Runs the service through ServiceRun against the SNMP agent on 127.0.0.1. It checks what the
 * service does on start and stop, discovery, core-name events, traps, refresh and removal
 * requests, firewall set-up and a zero connection timeout. Most checks read what the console
 * client receives, or the service's private fields by reflection. The queue stub runs callbacks on
 * the sending thread, so messages caused by SetEvent or DoAction are counted at once. Traps arrive
 * on the trap receiver's thread and are awaited with WaitFor. Tests that rewrite devices.txt,
 * devicetypes.xml, the registry or the stub's connection list restore them in finally blocks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using IntermecNotifications;
using Intermec.DeviceManagement.SmartSystem;
using Microsoft.Win32;
using NETCONLib;
using Xunit;

namespace SmartSystemsSnmpService.Tests
{
	/// <summary>
	/// The service's jobs, against the device that snmpd plays from stubs/snmpd.conf.
	/// </summary>
	public class ServiceTests
	{
		const string DeviceName = "LabelPrinter01";

		[Fact]
		public void StartConnectsRegistersLoadsTheHandlerAndListensForTraps()
		{
			using (ServiceRun run = new ServiceRun())
			{
				Assert.Equal(SS_CONNECTION_STATE.SS_CONNECTED, run.ServiceApi.IsConnected());
				Assert.Equal("SS_SNMPSVC", run.Field("serviceCoreName"));
				// The stub's SetEvent returns 0 only if some connected client registered for the
				// event, here the service.
				Assert.Equal(0u, run.Console.SetEvent("SS_DISCOVER", ""));
				run.Console.UnRegisterGroup(ServiceRun.Group);
				// With the console out of the group, a 0 means another client, the service, still
				// belongs to SS_ASSET_GROUP.
				Assert.Equal(0u, run.Console.DoAction("SS_Console", "Notify", "<Ping/>", ServiceRun.Group));
				Assert.NotNull(run.Handler);
				Assert.True(TrapPortBound());
			}

			// A start that fails after the queue connection is logged.
			string types = File.ReadAllText("devicetypes.xml");
			// The element parses, but the service rejects the file as malformed once its queue
			// connection is up, so the start never hooks up the handler and ServiceRun must not
			// wait for it.
			File.WriteAllText("devicetypes.xml", "<devices><printer/></devices>");
			try
			{
				using (new ServiceRun(false))
					Assert.True(ServiceRun.WaitFor(() => ServiceRun.Logged("Malformed XML input file")));
			}
			finally
			{
				File.WriteAllText("devicetypes.xml", types);
			}
		}

		[Fact]
		public void StopUnregistersRemovesProxiesDisconnectsAndFreesTheTrapPort()
		{
			using (ServiceRun run = new ServiceRun())
			{
				run.Console.SetEvent("SS_DISCOVER", "1");
				run.Console.UnRegisterGroup(ServiceRun.Group);
				// The stub's Disconnect keeps a client's registrations, so the failures below show
				// that OnStop withdrew them itself.
				run.Call("OnStop");

				Assert.Equal(SS_CONNECTION_STATE.SS_DISCONNECTED, run.ServiceApi.IsConnected());
				Assert.False(TrapPortBound());
				// Connected again, the service's client no longer holds what it had registered.
				run.ServiceApi.Connect(1);
				Assert.NotEqual(0u, run.Console.SetEvent("SS_DISCOVER", ""));
				Assert.NotEqual(0u, run.Console.SetEvent("IQE_CORE_NAME", ""));
				Assert.NotEqual(0u, run.Console.DoAction("SS_Console", "Notify", "<Ping/>", ServiceRun.Group));
				// Fails because OnStop removed the proxy that discovery added for the device.
				Assert.NotEqual(0u, run.Console.DoAction(DeviceName, "Notify", "<Ping/>", "SS_Client"));
				run.ServiceApi.Disconnect();
			}
		}

		[Fact]
		public void DiscoveryProbesSetsUpAndPublishesTheDeviceThenRefreshesIt()
		{
			using (ServiceRun run = new ServiceRun())
			{
				Assert.Equal(0u, run.Console.SetEvent("SS_DISCOVER", "1"));

				// One message per discovered device; the values come from the device type and the
				// agent's system group.
				Assert.Single(run.Received);
				foreach (string value in new string[] { "Printer", "Label Printers", "LP-100", DeviceName, "Label printer LP-100, firmware 2.1", "127.0.0.1" })
					Assert.Contains(">" + value + "<", run.LastMessage);
				Assert.True(((ArrayList)run.Field("aliasList")).Contains(DeviceName));

				run.Console.SetEvent("SS_DISCOVER", "1");
				Assert.Equal(2, run.Received.Count);
				// A second discovery refreshes the known device and publishes it again instead of
				// adding a second entry.
				Assert.Single((Hashtable)run.Field("deviceHash"));
			}
		}

		[Fact]
		public void CoreNameEventsChangeTheCoreOfLaterMessages()
		{
			using (ServiceRun run = new ServiceRun())
			{
				run.Console.SetEvent("SS_DISCOVER", "1");
				// The console records the core that the service passed to DoAction as deviceName.
				Assert.Equal("SS_SNMPSVC", ((string[])run.Received[0])[0]);

				run.Console.SetEvent("IQE_CORE_NAME", "CORE_2");
				run.Console.SetEvent("SS_DISCOVER", "1");
				Assert.Equal("CORE_2", ((string[])run.Received[1])[0]);
			}
		}

		[Theory]
		[InlineData("-v1 -c public 127.0.0.1:162 1.3.6.1.4.1.8072.9999.9999 127.0.0.1 6 3 '' 1.3.6.1.4.1.8072.9999.9999.2.1 s", "3")]
		[InlineData("-v2c -c public 127.0.0.1:162 '' 1.3.6.1.4.1.8072.9999.9999.0.5 1.3.6.1.4.1.8072.9999.9999.2.1 s", "5")]
		public void TrapsAddAnUnknownSenderAndReachTheHandlerOfAKnownOne(string trap, string state)
		{
			using (ServiceRun run = new ServiceRun())
			{
				// No discovery ran, so the trap's sender is unknown. The service first sets it up
				// (the "Answering SNMP" message) and then applies the trap. The expected state is
				// the v1 specific trap number, 3, or the last arc of the v2c trap OID, 5. The
				// reason is the last value, 'Paper out'.
				ServiceRun.Run("snmptrap", trap + " 'Paper out'");
				Assert.True(ServiceRun.WaitFor(() => run.Received.Count == 2));
				Assert.Contains(">Answering SNMP<", ((string[])run.Received[0])[1]);
				Assert.Contains("<Field Name=\"State\">" + state + "</Field>", run.LastMessage);
				Assert.Contains(">Paper out<", run.LastMessage);

				// The sender is now known, so this trap yields exactly one more message.
				ServiceRun.Run("snmptrap", trap + " 'Cover open'");
				Assert.True(ServiceRun.WaitFor(() => run.Received.Count == 3));
				Assert.Contains(">Cover open<", run.LastMessage);
			}
		}

		[Fact]
		public void AMessageForADeviceRefreshesIt()
		{
			using (ServiceRun run = new ServiceRun())
			{
				run.Console.SetEvent("SS_DISCOVER", "1");

				// A 0 shows the service holds a proxy for the device name on SS_Client; the
				// refresh it triggers adds the second message.
				Assert.Equal(0u, run.Console.DoAction(DeviceName, "Notify", "<Refresh/>", "SS_Client"));
				Assert.Equal(2, run.Received.Count);
			}
		}

		[Fact]
		public void ADeviceRemovedByItsHandlerIsForgotten()
		{
			string settings = File.ReadAllText("devices.txt");
			try
			{
				using (ServiceRun run = new ServiceRun())
				{
					run.Console.SetEvent("SS_DISCOVER", "1");
					File.WriteAllText("devices.txt", "");
					// An empty settings file makes the handler remove every device it set up,
					// which raises DeviceRemoved for this one.
					run.Console.SetEvent("SS_DISCOVER", "1");

					Assert.Empty((Hashtable)run.Field("deviceHash"));
					Assert.NotEqual(0u, run.Console.DoAction(DeviceName, "Notify", "<Refresh/>", "SS_Client"));
				}
			}
			finally
			{
				File.WriteAllText("devices.txt", settings);
			}
		}

		[Fact]
		public void TheConsoleRemovesADeviceWhoseNameHoldsTheClientName()
		{
			// A second agent whose device name holds SS_Client after its start.
			string name = "PrinterSS_Client01";
			System.Diagnostics.Process agent = System.Diagnostics.Process.Start("snmpd", "-f -C --rocommunity=public --sysObjectID=1.3.6.1.4.1.8072.9999.9999.1 --sysName=" + name + " udp:127.0.0.2:161");
			string settings = File.ReadAllText("devices.txt");
			try
			{
				File.WriteAllText("devices.txt", "127.0.0.2");
				using (ServiceRun run = new ServiceRun())
				{
					run.Console.SetEvent("SS_DISCOVER", "1");
					Assert.Single(run.Received);

					// The announced queue name is SS_Client followed by the device name, which
					// itself contains SS_Client.
					CRegisterNotificationsClass.AnnounceDeviceRemove("SS_Client" + name, 1);
					Assert.Empty((Hashtable)run.Field("deviceHash"));
					// The removal reaches the handler too: its own table of set-up devices is
					// emptied.
					Assert.Empty((Hashtable)run.HandlerField("devices"));
					Assert.NotEqual(0u, run.Console.DoAction(name, "Notify", "<Refresh/>", "SS_Client"));

					run.Console.SetEvent("SS_DISCOVER", "1");
					run.Call("OnStop");
					// After OnStop the service's listener is unregistered, so this announcement
					// leaves the rediscovered device in place.
					CRegisterNotificationsClass.AnnounceDeviceRemove("SS_Client" + name, 1);
					Assert.Single((Hashtable)run.Field("deviceHash"));
				}
			}
			finally
			{
				File.WriteAllText("devices.txt", settings);
				agent.Kill();
				agent.WaitForExit();
			}
		}

		[Fact]
		public void StartOpensTheSnmpPortsOnFirewalledOrSharedConnectionsOnly()
		{
			NetConnection open = new NetConnection(0x500, tagNETCON_MEDIATYPE.NCM_LAN, true);
			NetConnection halfOpen = new NetConnection(0x500, tagNETCON_MEDIATYPE.NCM_LAN, true);
			// An existing UDP (IP protocol 17) mapping for 161, left disabled, to see whether
			// start adds a second one or changes it.
			halfOpen.AddPortMapping("SNMP", 17, 161, 161, 0, "127.0.0.1", tagICS_TARGETTYPE.ICSTT_IPADDRESS);
			NetConnection host = new NetConnection(0x500, tagNETCON_MEDIATYPE.NCM_SHAREDACCESSHOST_LAN, true);
			NetConnection firewalledOnly = new NetConnection(0x400, tagNETCON_MEDIATYPE.NCM_LAN, true);
			NetConnection neither = new NetConnection(0, tagNETCON_MEDIATYPE.NCM_LAN, true);
			NetSharingManagerClass.Connections.AddRange(new object[] { open, halfOpen, host, firewalledOnly, neither });
			try
			{
				using (new ServiceRun())
				{
					Assert.Equal(new string[] { "17:161:True", "17:162:True" }, Mappings(open));
					// Start keeps the existing 161 mapping as it was and only adds the missing
					// 162.
					Assert.Equal(new string[] { "17:161:False", "17:162:True" }, Mappings(halfOpen));
					// Despite the same characteristics as open, a shared-access host connection
					// gets no mappings.
					Assert.Empty(Mappings(host));
					Assert.Equal(new string[] { "17:161:True", "17:162:True" }, Mappings(firewalledOnly));
					Assert.Empty(Mappings(neither));
				}
			}
			finally
			{
				// Connections is static, so clearing it keeps these connections out of later
				// tests.
				NetSharingManagerClass.Connections.Clear();
			}
		}

		[Fact]
		public void AConnectionTimeoutOfZeroStillConnects()
		{
			const string key = @"Software\Intermec\SmartSystem\Server";
			using (RegistryKey server = Registry.LocalMachine.CreateSubKey(key))
			{
				// The timeout is stored as a string; RootPath points the service at the test
				// folder.
				server.SetValue("ConnectionTimeout", "0");
				server.SetValue("RootPath", AppDomain.CurrentDomain.BaseDirectory);
			}
			try
			{
				using (ServiceRun run = new ServiceRun())
				{
					Assert.Equal(SS_CONNECTION_STATE.SS_CONNECTED, run.ServiceApi.IsConnected());
					Assert.Equal("SS_SNMPSVC", run.Field("serviceCoreName"));
				}
			}
			finally
			{
				Registry.LocalMachine.DeleteSubKeyTree(key);
			}
		}

		static bool TrapPortBound()
		{
			// Any UDP listener on port 162 counts, not only the service's socket.
			return IPGlobalProperties.GetIPGlobalProperties().GetActiveUdpListeners().Any(endPoint => endPoint.Port == 162);
		}

		static List<string> Mappings(NetConnection connection)
		{
			List<string> mappings = new List<string>();
			foreach (INetSharingPortMapping mapping in connection.get_EnumPortMappings(tagSHARINGCONNECTION_ENUM_FLAGS.ICSSC_DEFAULT))
				mappings.Add(mapping.Properties.IPProtocol + ":" + mapping.Properties.ExternalPort + ":" + mapping.Properties.Enabled);
			return mappings;
		}
	}
}
