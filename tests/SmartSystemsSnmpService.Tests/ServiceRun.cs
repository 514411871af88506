using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Intermec.DeviceManagement.SmartSystem;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace SmartSystemsSnmpService.Tests
{
	/// <summary>
	/// The service started and stopped as mono-service does, in the folder that holds
	/// devicetypes.xml and the handler, and a console client of the queue that receives what the
	/// service publishes to SS_ASSET_GROUP. The service's event log is kept as files in log/.
	/// </summary>
	public sealed class ServiceRun : IDisposable
	{
		public const string Group = "SS_ASSET_GROUP";
		public readonly Service1 Service = new Service1();
		public readonly SS_ApiEx Console;
		// Each message the console received, as { deviceName, eventData }.
		public readonly ArrayList Received = ArrayList.Synchronized(new ArrayList());

		static readonly string LogFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "log");

		static ServiceRun()
		{
			if (Directory.Exists(LogFolder))
				Directory.Delete(LogFolder, true);
			Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + LogFolder);
		}

		public ServiceRun() : this(true)
		{
		}

		public ServiceRun(bool waitForStart)
		{
			Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
			Console = new SS_ApiEx("SS_Console", null, (deviceName, componentName, msgId, action, eventData, obj) => Received.Add(new string[] { deviceName, eventData }));
			Console.Connect(1);
			Console.RegisterGroup(Group);
			Call("OnStart", new object[] { new string[0] });
			// The start is done once the handler's events are hooked up.
			if (waitForStart && !WaitFor(() => Handler != null && HandlerField("DeviceRemoved") != null))
			{
				Dispose();
				throw new TimeoutException("The service did not finish its start.");
			}
		}

		public object Handler
		{
			get { return ((Hashtable)Field("deviceTypeHash"))["DeviceHandler.SnmpDeviceHandler"]; }
		}

		public SS_ApiEx ServiceApi
		{
			get { return (SS_ApiEx)Field("ssApi"); }
		}

		public string LastMessage
		{
			get { return ((string[])Received[Received.Count - 1])[1]; }
		}

		public object Call(string method, params object[] args)
		{
			return typeof(Service1).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Service, args);
		}

		public object Field(string name)
		{
			return typeof(Service1).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Service);
		}

		public object HandlerField(string name)
		{
			return Handler.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Handler);
		}

		public static bool WaitFor(Func<bool> condition)
		{
			for (DateTime deadline = DateTime.Now.AddSeconds(30); !condition(); Thread.Sleep(50))
			{
				if (DateTime.Now > deadline)
					return false;
			}
			return true;
		}

		public static bool Logged(string text)
		{
			return Directory.Exists(LogFolder) && Directory.GetFiles(LogFolder, "*.log", SearchOption.AllDirectories).Any(file => File.ReadAllText(file).Contains(text));
		}

		public static void Run(string program, string arguments)
		{
			Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = false }).WaitForExit();
		}

		public void Dispose()
		{
			Call("OnStop");
			Console.Disconnect();
		}
	}
}
