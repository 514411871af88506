// Stand-in for the SNMP stack that the service was built against: SNMPv1 GET requests and the
// reception of SNMPv1 and SNMPv2c traps over UDP, with the members that the service calls.
using System;
using System.Collections;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using uk.co.westhawk.snmp.events;

namespace uk.co.westhawk.snmp.stack
{
	public static class SnmpContextBasisFace_Fields
	{
		public const int DEFAULT_PORT = 161;
		public const string STANDARD_SOCKET = "Standard";
	}

	public class AgentException : Exception
	{
		public AgentException(string message) : base(message)
		{
		}
	}

	public class varbind
	{
		public varbind(string oid, object value)
		{
			Oid = oid;
			Value = value;
		}

		public string Oid { get; private set; }
		public object Value { get; private set; }
	}

	public class Pdu
	{
		public varbind[] ResponseVarbinds { get; internal set; }
	}

	public class TrapPduv1 : Pdu
	{
		public string Enterprise { get; internal set; }
		public int GenericTrap { get; internal set; }
		public int SpecificTrap { get; internal set; }
		public ulong TimeTicks { get; internal set; }
	}

	/// <summary>
	/// An agent at host:port. This context only decodes the traps that it is handed.
	/// </summary>
	public class SnmpContext
	{
		public SnmpContext(string host, int port)
		{
			Host = host;
			Port = port;
			Community = "public";
		}

		public string Host { get; private set; }
		public int Port { get; private set; }
		public string Community { get; set; }

		/// <summary>
		/// Decodes an SNMPv1 Trap-PDU into a TrapPduv1 and an SNMPv2c trap into a Pdu.
		/// </summary>
		public Pdu processIncomingTrap(byte[] message)
		{
			long version;
			byte type;
			Ber.Reader body = Ber.OpenMessage(message, out version, out type);
			if (version == 0 && type == Ber.TrapV1)
			{
				TrapPduv1 trap = new TrapPduv1();
				trap.Enterprise = (string)body.ReadValue();
				body.ReadValue();
				trap.GenericTrap = (int)(long)body.ReadValue();
				trap.SpecificTrap = (int)(long)body.ReadValue();
				trap.TimeTicks = (ulong)body.ReadValue();
				trap.ResponseVarbinds = Ber.ReadVarbinds(body);
				return trap;
			}
			if (version == 1 && type == Ber.TrapV2)
			{
				Pdu pdu = new Pdu();
				body.ReadValue();
				body.ReadValue();
				body.ReadValue();
				pdu.ResponseVarbinds = Ber.ReadVarbinds(body);
				return pdu;
			}
			throw new FormatException("The message is neither an SNMPv1 nor an SNMPv2c trap.");
		}

		public virtual void destroy()
		{
		}
	}

	/// <summary>
	/// An agent at host:port, spoken to over a UDP socket of its own.
	/// </summary>
	public class SnmpContextPool : SnmpContext
	{
		private readonly UdpClient socket = new UdpClient();

		public SnmpContextPool(string host, int port) : base(host, port)
		{
		}

		internal void Send(byte[] message)
		{
			socket.Send(message, message.Length, Host, Port);
		}

		/// <summary>
		/// The next datagram that arrives before the deadline, or null.
		/// </summary>
		internal byte[] Receive(DateTime deadline)
		{
			int wait = (int)(deadline - DateTime.Now).TotalMilliseconds;
			if (wait <= 0 || !socket.Client.Poll(wait * 1000, SelectMode.SelectRead))
				return null;
			IPEndPoint sender = null;
			return socket.Receive(ref sender);
		}

		public override void destroy()
		{
			socket.Close();
		}
	}

	/// <summary>
	/// Receives the datagrams sent to one UDP port, on all addresses, and hands each to every
	/// listener. There is one instance a port.
	/// </summary>
	public class DefaultTrapContext
	{
		private static readonly Hashtable instances = new Hashtable();
		private readonly int port;
		private readonly UdpClient socket;
		private readonly ArrayList listeners = ArrayList.Synchronized(new ArrayList());

		private DefaultTrapContext(int port)
		{
			this.port = port;
			socket = new UdpClient(new IPEndPoint(IPAddress.Any, port));
			Thread receiver = new Thread(Receive);
			receiver.IsBackground = true;
			receiver.Start();
		}

		/// <summary>
		/// Only the standard UDP socket is served, whatever socketType names.
		/// </summary>
		public static DefaultTrapContext getInstance(int port, string socketType)
		{
			lock (instances)
			{
				if (instances[port] == null)
					instances[port] = new DefaultTrapContext(port);
				return (DefaultTrapContext)instances[port];
			}
		}

		public void addTrapListener(TrapListener listener)
		{
			listeners.Add(listener);
		}

		public void removeTrapListener(TrapListener listener)
		{
			listeners.Remove(listener);
		}

		/// <summary>
		/// Stops receiving and frees the port.
		/// </summary>
		public void destroy()
		{
			lock (instances)
			{
				if (instances[port] == this)
					instances.Remove(port);
			}
			socket.Close();
		}

		private void Receive()
		{
			try
			{
				while (true)
				{
					IPEndPoint sender = null;
					byte[] message = socket.Receive(ref sender);
					TrapEvent evt = new TrapEvent(message, sender.Address.ToString());
					foreach (TrapListener listener in listeners.ToArray())
						listener.trapReceived(evt);
				}
			}
			catch (Exception exc) when (exc is SocketException || exc is ObjectDisposedException)
			{
				// The socket was closed by destroy.
			}
		}
	}
}

namespace uk.co.westhawk.snmp.pdu
{
	using uk.co.westhawk.snmp.stack;

	/// <summary>
	/// A request whose response the caller's thread waits for.
	/// </summary>
	public class BlockPdu : Pdu
	{
		private static int lastRequestId = Environment.TickCount & 0xFFFF;
		private readonly SnmpContextPool context;
		private readonly ArrayList oids = new ArrayList();

		public BlockPdu(SnmpContextPool context)
		{
			this.context = context;
		}

		/// <summary>
		/// The request is sent once for each entry, each time waiting that many milliseconds.
		/// </summary>
		public int[] RetryIntervals { get; set; }

		/// <summary>
		/// 0 is a GetRequest.
		/// </summary>
		public int PduType { get; set; }

		public int ErrorStatus { get; private set; }

		public void addOid(string oid)
		{
			oids.Add(oid);
		}

		/// <summary>
		/// Sends the request and returns the response's bindings; throws AgentException when no
		/// response comes.
		/// </summary>
		public varbind[] ResponseVariableBindings
		{
			get
			{
				int requestId = Interlocked.Increment(ref lastRequestId);
				byte[] request = Ber.EncodeRequest((byte)(Ber.GetRequest | PduType), context.Community, requestId, oids);
				foreach (int interval in RetryIntervals)
				{
					context.Send(request);
					DateTime deadline = DateTime.Now.AddMilliseconds(interval);
					byte[] answer;
					while ((answer = context.Receive(deadline)) != null)
					{
						long version;
						byte type;
						Ber.Reader pdu = Ber.OpenMessage(answer, out version, out type);
						if (type == Ber.GetResponse && (long)pdu.ReadValue() == requestId)
						{
							ErrorStatus = (int)(long)pdu.ReadValue();
							pdu.ReadValue();
							ResponseVarbinds = Ber.ReadVarbinds(pdu);
							return ResponseVarbinds;
						}
					}
				}
				throw new AgentException("No response from " + context.Host + ":" + context.Port);
			}
		}
	}
}

namespace uk.co.westhawk.snmp.events
{
	public interface TrapListener
	{
		void trapReceived(TrapEvent evt);
	}

	public class TrapEvent
	{
		public TrapEvent(byte[] message, string hostAddress)
		{
			Message = message;
			HostAddress = hostAddress;
		}

		/// <summary>
		/// The datagram's bytes.
		/// </summary>
		public byte[] Message { get; private set; }

		/// <summary>
		/// The sender's IP address as text.
		/// </summary>
		public string HostAddress { get; private set; }
	}
}
