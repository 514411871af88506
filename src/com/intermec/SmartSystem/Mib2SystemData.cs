/*
 * Reads the six MIB-II system group values from one SNMP agent in a single request and returns
 * them as strings in request order: description, object ID, uptime, contact, name and location.
 * Agent failures are retried with a longer interval each time. A nonzero error status gives null
 * instead of an array.
 */
namespace com.intermec.SmartSystem
{
    
    using System;
    using uk.co.westhawk.snmp.stack;
    using uk.co.westhawk.snmp.pdu;

    public class Mib2SystemData
    {
        const string cSysDESCR = "1.3.6.1.2.1.1.1.0";
        const string cSysOBJECTID = "1.3.6.1.2.1.1.2.0";
        const string cSysUPTIME = "1.3.6.1.2.1.1.3.0";
        const string cSysCONTACT = "1.3.6.1.2.1.1.4.0";
        const string cSysNAME = "1.3.6.1.2.1.1.5.0";
        const string cSysLOCATION = "1.3.6.1.2.1.1.6.0";

        public static string[] GetSystemGroupInfo(string ipAddress, string community) {
	        SnmpContextPool context = null;
	        uk.co.westhawk.snmp.pdu.BlockPdu pdu = null;
	        string[] sysGroup = null;
	        varbind[] returnBindings= null;
	        
	        try {
		        // Loop until we've gotten a response, or until the retry interval exceeds its limit...
		        bool retry = true;
		        // Each AgentException adds 250 ms to the retry interval. The attempts use 250,
		        // 500, and so on up to 3500 ms, which makes 14 attempts. The fourteenth failure
		        // raises the interval to 3750, which is over the limit, so the exception is
		        // rethrown.
		        int retryInterval = 250;
		        while(retry) {
			        try {
				        context=new SnmpContextPool(ipAddress,SnmpContextBasisFace_Fields.DEFAULT_PORT);
				        context.Community=community;
    				
				        pdu = new BlockPdu(context);
				        pdu.RetryIntervals = new int[] {retryInterval};
				        pdu.PduType=0;
				        pdu.addOid(cSysDESCR);
				        pdu.addOid(cSysOBJECTID);
				        pdu.addOid(cSysUPTIME);
				        pdu.addOid(cSysCONTACT);
				        pdu.addOid(cSysNAME);
				        pdu.addOid(cSysLOCATION);
    				
				        returnBindings=pdu.ResponseVariableBindings;
				        if(pdu.ErrorStatus==0) {
					        // Sized for the six requested OIDs; bindings are copied in the order
					        // returned.
					        sysGroup=new string[6];
					        int index=0;
					        foreach(varbind bind in returnBindings) {
						        sysGroup.SetValue(bind.Value.ToString(), index);
						        index++;
					        }
				        }
				        // Any response, even one with an error status, ends the loop without
				        // retrying.
				        retry = false;
			        }
			        catch(AgentException) {
				        retryInterval+=250;
				        if (retryInterval>3500) {
					        retry=false;
					        throw;
				        }
			        } finally {
				        // A fresh context is made on each attempt and destroyed here, whether the
				        // attempt succeeded or threw.
				        if(context!=null) 
					        context.destroy();
				        context=null;
    				
			        }
		        }
	        }
	        catch(Exception) {
		        throw;
	        } finally {
		        returnBindings = null;
		        pdu = null;
	        }
	        return(sysGroup);
        }

        public Mib2SystemData()
        {
        }
    }
}
