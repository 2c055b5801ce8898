/*
 * Starts the hosted service either under the Windows service control manager or, when run
 * interactively, as a console program that calls each service's protected OnStart and OnStop
 * through reflection around a wait for a key. WriteLog serves both paths: it prefixes each message
 * with the seconds since the first log call and a local timestamp, then writes it to the console
 * when interactive, to debug output and to an appended log file. The static fields hold the single
 * service instance and fixed connection strings read by other code.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using Brimeto.LocationService.Svc.WinDesk;

internal static class ServiceHost
{
	[DllImport("user32.dll", EntryPoint = "DeleteMenu")]
	public static extern int DeleteMenu(IntPtr hMenu, int nPosition, int wFlags);

	[DllImport("user32.dll", EntryPoint = "GetSystemMenu")]
	private static extern IntPtr GetSystemMenu(IntPtr hWnd, bool bRevert);

	[DllImport("kernel32.dll", EntryPoint = "GetConsoleWindow", ExactSpelling = true)]
	private static extern IntPtr GetConsoleWindow();

	/// <summary>
	/// Removing the Close command from the console window's system menu stops that window's close
	/// button from ending the process before OnStop has run.
	/// </summary>
	private static void Debug(ServiceBase[] servicesToRun)
	{
		ServiceHost.DeleteMenu(ServiceHost.GetSystemMenu(ServiceHost.GetConsoleWindow(), false), ScCloseCommand, MenuByCommand);
		ServiceHost.WriteLog("Starting Service ...");
		// OnStart is protected, so it is found through reflection, and each service receives an
		// empty argument array.
		MethodInfo onStart = typeof(ServiceBase).GetMethod("OnStart", BindingFlags.Instance | BindingFlags.NonPublic);
		foreach (ServiceBase service in servicesToRun)
		{
			ServiceHost.WriteLog(string.Format("Starting {0}", service.ServiceName));
			onStart.Invoke(service, new object[] { new string[0] });
		}
		ServiceHost.WriteLog("--Press Esc or q/Q to Exit --");
		ConsoleKeyInfo consoleKeyInfo;
		do
		{
			// Both q and Q map to ConsoleKey.Q, and any other key is ignored.
			consoleKeyInfo = Console.ReadKey();
		}
		while (consoleKeyInfo.Key != ConsoleKey.Escape && consoleKeyInfo.Key != ConsoleKey.Q);
		MethodInfo onStop = typeof(ServiceBase).GetMethod("OnStop", BindingFlags.Instance | BindingFlags.NonPublic);
		foreach (ServiceBase service in servicesToRun)
		{
			ServiceHost.WriteLog(string.Format("Stopping {0}", service.ServiceName));
			// Services are stopped in the same order they were started.
			onStop.Invoke(service, null);
			ServiceHost.WriteLog(string.Format("Stopped {0}", service.ServiceName));
		}
		ServiceHost.WriteLog("---------- Service Stopped ---------- ");
	}

	private static void Main()
	{
		ServiceBase[] servicesToRun = new ServiceBase[] { ServiceHost.mySvc };
		// Environment.UserInteractive is false when the service control manager launches the
		// process.
		if (!Environment.UserInteractive)
		{
			ServiceBase.Run(servicesToRun);
		}
		else
		{
			ServiceHost.Debug(servicesToRun);
		}
	}

	/// <summary>
	/// The code argument is ignored and only the message is logged.
	/// </summary>
	public static void LogWithCode(int code, string msg)
	{
		ServiceHost.WriteLog(msg);
	}

	public static void WriteLog(string msg)
	{
		// int.MaxValue marks that nothing has been logged yet, so the first call sets the zero
		// point: a call 2500 ms later prints 2.5.
		if (ServiceHost.firstLogMillis == int.MaxValue)
		{
			ServiceHost.firstLogMillis = Environment.TickCount;
		}
		double elapsedSeconds = (Environment.TickCount - ServiceHost.firstLogMillis) / 1000.0;
		msg = DateTime.Now.ToString("MM-dd HH:mm:ss : ") + msg;
		msg = string.Format("{0}: {1}", elapsedSeconds, msg);
		if (Environment.UserInteractive)
		{
			Console.WriteLine(msg);
		}
		System.Diagnostics.Debug.WriteLine(msg);
		// File errors such as a missing folder or a locked file are swallowed, so a failed write
		// does not reach the caller.
		try
		{
			using (var stream = File.AppendText("C:\\ProgramData\\Brimeto\\LocStore\\TrimLocW.log"))
			{
				stream.WriteLine(msg);
			}
		}
		catch
		{
		}
	}

	private const int MenuByCommand = 0;

	public const int ScCloseCommand = 61536;

	/// <summary>
	/// The only service instance, created when the class is first used, before Main puts it in the
	/// array.
	/// </summary>
	private static PrivoLor mySvc = new PrivoLor();

	private static int firstLogMillis = int.MaxValue;

	public static string SettingsKey = "239.17.17.17";

	public static string PortNameValue = "https://0.0.0.0:44470/loc";

	public static string BaudRateValue = "https://{hostname}.local:44473/loc";

	public static string PortModeValue = "https://0.0.0.0:44472/";

	public static string DriverPathValue = "239.17.17.17:44471";

	public static string DriverIdValue = "http://0.0.0.0:44203/loc";
}
