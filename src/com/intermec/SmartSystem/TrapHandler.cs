/*
 * Receives SNMP traps on port 162 and forwards each one's contents to a per-device handler looked
 * up by the sender's IP address. StartListening registers the instance with one static trap
 * context, and StopListening unregisters it and destroys that context. For each trap, trapReceived
 * decodes the message, raises DeviceAdded for an unknown sender so a subscriber can add it to the
 * shared dictionary, then passes a Hashtable of varbinds and header fields to that device's
 * "HandlerObject". Exceptions are printed and swallowed, and the per-trap decoding context is
 * destroyed in finally.
 */
using System;
using System.Collections;
using uk.co.westhawk.snmp.stack;
using uk.co.westhawk.snmp.events;
using System.Xml.Serialization;

namespace com.intermec.SmartSystem
{
    public class TrapHandler : TrapListener
    {
        private const int SnmpPort = 161;
        private const int TrapPort = 162;
        /// <summary>
        /// Static, so all instances share it: only the first StartListening creates it and
        /// registers that instance, and later calls do nothing until StopListening clears it.
        /// </summary>
        private static DefaultTrapContext trapContext;
        /// <summary>
        /// Keyed by host address string; each value is an IDictionary whose "HandlerObject" entry
        /// must be a ShimHandlerInterface, or the casts in trapReceived throw.
        /// </summary>
        private IDictionary deviceDictionary;
        public event DeviceAddedDelegate DeviceAdded;

        public delegate void DeviceAddedDelegate(string ipaddress);

        public TrapHandler(IDictionary devDictionary)
        {
            deviceDictionary = devDictionary;
        }

        
        public void StartListening()
        {
            if(trapContext == null)
            {
                trapContext = DefaultTrapContext.getInstance(TrapPort, SnmpContextBasisFace_Fields.STANDARD_SOCKET);

                // getInstance's result is checked before this instance is registered as a
                // listener.
                if(trapContext != null)
                {
                    trapContext.addTrapListener(this);
                }
            }
        }


        public void StopListening()
        {
            if(trapContext != null)
            {
                trapContext.removeTrapListener(this);
                trapContext.destroy();
                // Clearing the field lets a later StartListening build a fresh context.
                trapContext = null;
            }
        }



        public void trapReceived(TrapEvent evt)
        {
            SnmpContext trapD = null;

            try
            {
                // A new context is built for every trap just to decode the message.
                trapD = new SnmpContext(System.Net.Dns.GetHostName(), SnmpContextBasisFace_Fields.DEFAULT_PORT);
                Pdu pdu = trapD.processIncomingTrap(evt.Message);

                if (pdu is TrapPduv1)
                {
                    TrapPduv1 trap = (TrapPduv1)pdu;
                    varbind[] vb = trap.ResponseVarbinds;


                    // DeviceAdded is invoked without a null check; with no subscriber this throws,
                    // and the catch below reports and drops the trap.
                    if (!deviceDictionary.Contains(evt.HostAddress))
                    {
                        DeviceAdded(evt.HostAddress);
                    }

                    // Checked again because a DeviceAdded subscriber is expected to insert the
                    // address; if none did, the trap is dropped.
                    if (deviceDictionary.Contains(evt.HostAddress))
                    {

                        IDictionary operands = new Hashtable();

                        // Two varbinds give keys OID0, Value0, OID1 and Value1.
                        for (int i = 0; i < vb.Length; i++)
                        {
                            operands[string.Format("OID{0}", i)] = vb[i].Oid.ToString();
                            operands[string.Format("Value{0}", i)] = vb[i].Value;
                        }

                        operands["IP Address"] = evt.HostAddress;
                        // Only version 1 traps get these header fields; the other branch adds just
                        // the varbinds and IP Address.
                        operands["TimeTicks"] = trap.TimeTicks;
                        operands["Enterprise"] = trap.Enterprise;
                        operands["Generic Trap"] = trap.GenericTrap;
                        operands["Specific Trap"] = trap.SpecificTrap;


                        IDictionary devDict = (IDictionary)deviceDictionary[evt.HostAddress];
                        ShimHandlerInterface handler = ((ShimHandlerInterface)devDict["HandlerObject"]);
                        handler.OnTrapReceived(operands);
                    }
                }
                else
                {
                    // Any PDU that is not TrapPduv1 goes through here.
                    varbind[] vb = pdu.ResponseVarbinds;

                    if (!deviceDictionary.Contains(evt.HostAddress))
                    {
                        DeviceAdded(evt.HostAddress);
                    }

                    if (deviceDictionary.Contains(evt.HostAddress))
                    {
                        IDictionary operands = new Hashtable();

                        for (int i = 0; i < vb.Length; i++)
                        {
                            operands[string.Format("OID{0}", i)] = vb[i].Oid.ToString();
                            operands[string.Format("Value{0}", i)] = vb[i].Value;
                        }

                        operands["IP Address"] = evt.HostAddress;

                        IDictionary devDict = (IDictionary)deviceDictionary[evt.HostAddress];
                        ShimHandlerInterface handler = ((ShimHandlerInterface)devDict["HandlerObject"]);
                        handler.OnTrapReceived(operands);
                    }
                }
   
            }
            catch (Exception e)
            {
                // The trap is lost; nothing is retried.
                Console.WriteLine("Got an exception: {0}", e.ToString());
            }
            finally
            {
                if (trapD != null)
                {
                    trapD.destroy();
                }
            }
        }

    }
}
