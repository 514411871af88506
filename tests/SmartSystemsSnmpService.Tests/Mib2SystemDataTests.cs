using com.intermec.SmartSystem;
using uk.co.westhawk.snmp.stack;
using Xunit;

namespace SmartSystemsSnmpService.Tests
{
	public class Mib2SystemDataTests
	{
		[Fact]
		public void ReadsTheSystemGroupInRequestOrder()
		{
			string[] system = Mib2SystemData.GetSystemGroupInfo("127.0.0.1", "public");

			Assert.Equal("Label printer LP-100, firmware 2.1", system[0]);
			Assert.Equal("1.3.6.1.4.1.8072.9999.9999.1", system[1]);
			Assert.True(ulong.Parse(system[2]) > 0);
			// Indexes 3 to 5 are sysContact, sysName and sysLocation; index 4, sysName, is what
			// SnmpDeviceHandler.Read stores as the device's unique id and queue name.
			Assert.Equal(new string[] { "Shipping desk", "LabelPrinter01", "Dock 3" }, new string[] { system[3], system[4], system[5] });
		}

		[Fact]
		public void ThrowsAgentExceptionWhenNoAgentAnswers()
		{
			// The AgentException comes only after every retry interval of the request has passed
			// with no response.
			Assert.Throws<AgentException>(() => Mib2SystemData.GetSystemGroupInfo("127.0.0.3", "public"));
		}
	}
}
