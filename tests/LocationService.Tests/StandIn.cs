/*
 * Gives each test a fresh folder and a cleared settings key, then runs the service inside them.
 * The constructor writes an empty device file, the receiver text and, optionally, a hardware-id
 * file, and points the process-wide GNSS_STANDIN_DIR variable at the folder, so the newest
 * instance's folder is the one used. Start and Stop call the protected ServiceBase methods by
 * reflection. Token and Setting read the program's ResourceStrings and ServiceHost by reflection,
 * and Log, Relayed and Ready report what the service produced.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using Brimeto.LocationService.Svc.WinDesk;
using Microsoft.Win32;

/// <summary>
/// A fresh stand-in folder and registry, and the service started in them as ServiceHost.Debug
/// starts it.
/// </summary>
sealed class StandIn : IDisposable
{
    /// <summary>
    /// The file name the service opens as its device; relayed sentences end up in it.
    /// </summary>
    public const string DeviceFile = "Unknown";
    static readonly Assembly Program = typeof(PrivoLor).Assembly;

    /// <summary>
    /// A GUID keeps each instance's folder distinct.
    /// </summary>
    public readonly string Dir = Path.Combine(Path.GetTempPath(), "standin-" + Guid.NewGuid());
    public readonly PrivoLor Service = new PrivoLor();

    static StandIn()
    {
        // Runs once per process, before any test touches the registry; under Mono this variable
        // moves the registry store into a new temporary folder.
        Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Path.GetTempPath(), "standin-registry-" + Guid.NewGuid()));
    }

    public StandIn(string receiver = "COM3 9600", bool device = true)
    {
        Directory.CreateDirectory(Dir);
        Environment.SetEnvironmentVariable("GNSS_STANDIN_DIR", Dir);
        // Starting with an empty file means Relayed reads "" until the service writes.
        File.WriteAllText(Path.Combine(Dir, DeviceFile), "");
        File.WriteAllText(Path.Combine(Dir, "receiver"), receiver);
        if (device)
            File.WriteAllText(Path.Combine(Dir, "hardware-id"), Token(8347));
        // false means no exception is thrown when the key is absent.
        Registry.LocalMachine.DeleteSubKeyTree(Setting("SettingsKey"), false);
    }

    public static string Token(int id)
    {
        // ResourceStrings is not public in the program's assembly, so it is reached by reflection.
        return (string)Program.GetType("ResourceStrings").GetMethod("Get").Invoke(null, new object[] { id });
    }

    public static string Setting(string name)
    {
        // Reads a static field of ServiceHost, such as the name of the settings key or of one of
        // its values.
        return (string)Program.GetType("ServiceHost").GetField(name).GetValue(null);
    }

    public string Log
    {
        get { return Read("standin.log"); }
    }

    public string Relayed
    {
        get { return Read(DeviceFile); }
    }

    string Read(string name)
    {
        string path = Path.Combine(Dir, name);
        // A file that does not exist reads as "".
        return File.Exists(path) ? File.ReadAllText(path) : "";
    }

    public bool Ready
    {
        get
        {
            EventWaitHandle running;
            // WaitOne(0) only tests the event's state and does not block.
            return EventWaitHandle.TryOpenExisting(Token(8199), out running) && running.WaitOne(0);
        }
    }

    public void Start()
    {
        // Passes an empty argument array, as a service started with no arguments receives.
        typeof(ServiceBase).GetMethod("OnStart", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(Service, new object[] { new string[0] });
    }

    public void Stop()
    {
        typeof(ServiceBase).GetMethod("OnStop", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(Service, null);
    }

    public void Session(bool open)
    {
        string path = Path.Combine(Dir, "session");
        if (open)
            File.WriteAllText(path, "");
        else
            File.Delete(path);
    }

    public static bool WaitFor(Func<bool> condition, int timeoutMs = 15000)
    {
        Stopwatch watch = Stopwatch.StartNew();
        while (!condition())
        {
            // A failed check after timeoutMs gives false; checks are spaced 50 ms apart, and the
            // default limit is 15 s.
            if (watch.ElapsedMilliseconds > timeoutMs)
                return false;
            Thread.Sleep(50);
        }
        return true;
    }

    public void Dispose()
    {
        // The service is stopped before its folder is deleted.
        Stop();
        Registry.LocalMachine.DeleteSubKeyTree(Setting("SettingsKey"), false);
        Directory.Delete(Dir, true);
    }
}
