using System;
using System.Collections.Generic;
using System.Linq;

namespace Brimeto.LocationService.Svc.WinDesk
{
    public class LocationService : IDisposable
    {
        /// <summary>
        /// Reserved Block for Location (ie serialport) DeviceType's
        /// Start at FILE_DEVICE_LOCATION (51730)
        /// </summary>
        private const uint FileDeviceLocation = 51730;
        /// <summary>
        /// DATA PUT MAXIMUM BUFFER SIZE
        /// </summary>
        public const uint DATA_PUT_MAX_BUFFER_SIZE = 2048;
        private const int StatusError = 0;
        private const int StatusSuccess = 1;
        private const int StatusNoChange = 2;
        private bool disposed;
        private bool driverOpen;
        private bool sessionOpen;
        private bool serviceOpen;
        #region constructor and destructor

        // Implement callback interface
        public interface LocationServiceCallbacks
        {
            void onGNSSDrvrConnectionEvent(ConnectionEventArgs arg);
            void onGNSSDrvrDisconnectionEvent(ConnectionEventArgs arg);
        }
        protected virtual void Dispose(bool disposing)
        {
            // Close runs only on an explicit Dispose. There is no finalizer, so an undisposed
            // instance leaves the driver handle and thread to process exit.
            if (!this.disposed) // not disposed already
            {
                if (disposing)
                {
                    this.Close();
                }
            }
            this.disposed = true;
        }
        public void Dispose()
        {
            Dispose(true);
        }

        #endregion
        #region SessionEvents IOControlCode enums

        // The file device object ioctl event and command codes are private to the driver. From the application layer 
        // the only device object commands that can be used are the following.

        private enum DriverCommand : uint
        {
            OpenSession = 2816,
            Write = 2817,
            Connect = 2818,
            Disconnect = 2819,
            Close = 2820,
            Status = 2821
        }
        #endregion

        /// <summary>
        /// Each control code is built from the location device type, a function number from
        /// DriverCommand, buffered transfer and read/write access. The function numbers must match
        /// what the driver expects.
        /// </summary>
        private uint openSessionCode = NativeDeviceIo.CtlCode(FileDeviceLocation, (uint)DriverCommand.OpenSession, NativeDeviceIo.Method.METHOD_BUFFERED, NativeDeviceIo.Access.FILE_READ_WRITE_ACCESS);

        private uint writeCode = NativeDeviceIo.CtlCode(FileDeviceLocation, (uint)DriverCommand.Write, NativeDeviceIo.Method.METHOD_BUFFERED, NativeDeviceIo.Access.FILE_READ_WRITE_ACCESS);

        private uint connectCode = NativeDeviceIo.CtlCode(FileDeviceLocation, (uint)DriverCommand.Connect, NativeDeviceIo.Method.METHOD_BUFFERED, NativeDeviceIo.Access.FILE_READ_WRITE_ACCESS);

        private uint disconnectCode = NativeDeviceIo.CtlCode(FileDeviceLocation, (uint)DriverCommand.Disconnect, NativeDeviceIo.Method.METHOD_BUFFERED, NativeDeviceIo.Access.FILE_READ_WRITE_ACCESS);

        private uint closeCode = NativeDeviceIo.CtlCode(FileDeviceLocation, (uint)DriverCommand.Close, NativeDeviceIo.Method.METHOD_BUFFERED, NativeDeviceIo.Access.FILE_READ_WRITE_ACCESS);

        private uint statusCode = NativeDeviceIo.CtlCode(FileDeviceLocation, (uint)DriverCommand.Status, NativeDeviceIo.Method.METHOD_BUFFERED, NativeDeviceIo.Access.FILE_READ_WRITE_ACCESS);
        public bool isDriverOpen
        {
            get { return this.driverOpen; }
            private set { this.driverOpen = value; }
        }
        public bool isSessionOpen
        {
            get { return this.sessionOpen; }
            private set { this.sessionOpen = value; }
        }
        public bool isServiceOpen
        {
            get { return this.serviceOpen; }
            private set { this.serviceOpen = value; }
        }
        /// <summary>
        /// Driver Event enum
        /// </summary>
        public enum DriverEvent : int
        {
            eStartedEvent = 0,
            eStoppedEvent,
            eExitEvent,
            eNumberEvents
        };


        public class ConnectionEventArgs
        {
            private int bayIndex;
            public int moduleBayIndex
            {
                get { return bayIndex; }
                private set { bayIndex = value; }
            }

            public ConnectionEventArgs(int ModuleBayIndex)
            {
                moduleBayIndex = ModuleBayIndex;
            }
        }


        /// <summary>
        /// Session registration structure
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private struct EventConfig
        {
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValTStr, SizeConst = 64)]
            public string SessionEventName;
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValTStr, SizeConst = 64)]
            public string ConnectEventName;
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValTStr, SizeConst = 64)]
            public string DeviceName;
        };
        /// <summary>
        /// Registration open event structure
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private struct EventNamePair
        {
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValTStr, SizeConst = 64)]
            public string PrimaryName;
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValTStr, SizeConst = 64)]
            public string SecondaryName;
        };

        /// <summary>
        /// int.MaxValue marks a service that has not been opened, and it is the value logged if
        /// Close runs first.
        /// </summary>
        private int moduleBayIndex = int.MaxValue;
        private LocationServiceCallbacks callbacks;
        private Microsoft.Win32.SafeHandles.SafeFileHandle driverHandle;
        private System.Threading.EventWaitHandle[] sessionEvents = new System.Threading.EventWaitHandle[(int)DriverEvent.eNumberEvents];
        private System.Threading.Thread sessionThread;
        public LocationService()
        {
            this.isDriverOpen = false;
            this.isSessionOpen = false;
            this.isServiceOpen = false;
        }

        public int Open(int ModuleBayIndex, LocationServiceCallbacks callback, string Priority, string Name)
        {
            this.moduleBayIndex = ModuleBayIndex;
            //Set subscriber callback class
            this.callbacks = callback;
            int status = OpenDriver(Priority, Name);
            ServiceHost.LogWithCode(this.moduleBayIndex, "Service.Open ->" + (GNSSAPIMgr.EResult.Success(status) ? "SUCCESS" : "FAILURE"));

            return status;
        }

        public bool Close()
        {
            bool result = true;
            if (isDriverOpen)
            {
                //Clear subscriber callback
                this.callbacks = null;

                //Close the open driver instance
                result = CloseDriver();
                ServiceHost.LogWithCode(this.moduleBayIndex, "Service.CloseSessionEventHandler ->" + (result ? "SUCCESS" : "FAILURE"));

            }
            ServiceHost.LogWithCode(this.moduleBayIndex, "Service.Close ->" + (result ? "SUCCESS" : "FAILURE"));

            return result;
        }


        /// <summary>
        /// Writes a byte array to the Driver
        /// </summary>
        /// <param name="buffer"></param>
        /// <param name="count"></param>
        /// <returns></returns>
        public bool Write(byte[] buffer, int count)
        {
            bool result = false;
            // Writes are sent only while the monitor thread has seen the session as started.
            if (isDriverOpen && isSessionOpen)
            {
                try
                {
                    uint bytesReturned = 0;
                    System.Runtime.InteropServices.GCHandle pinned_data = System.Runtime.InteropServices.GCHandle.Alloc(buffer, System.Runtime.InteropServices.GCHandleType.Pinned);

                    // The count argument is sent as the input length without being checked against
                    // buffer.Length or DATA_PUT_MAX_BUFFER_SIZE.
                    result = NativeDeviceIo.DeviceIoControl(this.driverHandle, this.writeCode, buffer, (uint)count, System.IntPtr.Zero, 0, ref bytesReturned, System.IntPtr.Zero);
                    pinned_data.Free();
                }
                catch (Exception ex)
                {
                    ServiceHost.LogWithCode(this.moduleBayIndex, "ManagedGNSSSerialPort.Write Exception:" + ex.Message);
                    result = false;
                }
            }

            return result;
        }


        #region device object session event processing
        internal static void MonitorThreadEntry(object data)
        {
            ((LocationService)data).MonitorSession();

        }
        /// <summary>
        /// Session Event Handler Thread Loop
        /// </summary>
        internal void MonitorSession()
        {
            uint bytesReturned = 0;
            bool terminate = false;

            // Sized one less than eNumberEvents so WaitAny sees only two handles: index 0 is the
            // exit event and index 1 is whichever session event matters next. WaitAny returns the
            // lowest signalled index, so an exit request wins over a pending session change.
            System.Threading.EventWaitHandle[] events = new System.Threading.EventWaitHandle[(int)DriverEvent.eNumberEvents - 1];
            events[0] = this.sessionEvents[(int)DriverEvent.eExitEvent];

            while (!terminate)
            {
                // Wait for the exit event or the next session state change
                events[1] = isSessionOpen ? this.sessionEvents[(int)DriverEvent.eStoppedEvent] : this.sessionEvents[(int)DriverEvent.eStartedEvent];
                switch (System.Threading.WaitHandle.WaitAny(events))
                {
                    case 0:
                        terminate = true;
                        break;
                    case 1:
                        
                        //Toggle session state
                        isSessionOpen = !isSessionOpen;
                        ServiceHost.LogWithCode(this.moduleBayIndex, "CGNSSDriver::SessionEventHandler: isSessionOpen Changed = " + isSessionOpen.ToString());
                        try
                        {
                            // A failing connect or disconnect control call, or an exception thrown
                            // by a subscriber callback, is logged and the loop carries on. The
                            // session flag has already been flipped and is not rolled back.
                            if (isSessionOpen)
                            {
                                // Connect to the driver session.
                                NativeDeviceIo.DeviceIoControl(this.driverHandle, this.connectCode, null, 0, null, 0, ref bytesReturned, System.IntPtr.Zero);
                                // Close clears callbacks before tearing the driver down, so a
                                // state change that arrives during shutdown can find callbacks
                                // null.
                                if (this.callbacks != null)
                                {
                                    this.callbacks.onGNSSDrvrConnectionEvent(new ConnectionEventArgs(this.moduleBayIndex));
                                }
                            }
                            else
                            {
                                // Disconnect from the driver session.
                                NativeDeviceIo.DeviceIoControl(this.driverHandle, this.disconnectCode, null, 0, null, 0, ref bytesReturned, System.IntPtr.Zero);
                                if (this.callbacks != null)
                                {
                                    this.callbacks.onGNSSDrvrDisconnectionEvent(new ConnectionEventArgs(this.moduleBayIndex));
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            ServiceHost.LogWithCode(this.moduleBayIndex, "CGNSSDriver::SessionEventHandler Register/Unregister DeviceIOControl Exception: " + ex.Message);
                        }
                        break;

                    default:
                        break;
                }
            }
        }
        #endregion

        /// <summary>
        /// Open Driver and register session
        /// </summary>
        /// <param name="Priority"></param>
        /// <param name="Name"></param>
        /// <returns></returns>
        internal int OpenDriver(string Priority, string Name)
        {
            const string unknown_name = "Unknown";

            int status = StatusError;

            string filename;
            string[] friendly_name = new string[] { ResourceStrings.Get(11822), "Brimeto UX5 GNSS Receiver 1", unknown_name };

            //Verify Arguments
            filename = "\\\\.\\";
            // The device path is the Win32 device namespace prefix with either a listed friendly
            // name or "Unknown" appended. A Priority value not in friendly_name is replaced, not
            // rejected.
            filename += (Array.IndexOf(friendly_name, Priority) != -1 ? Priority : unknown_name);

            ServiceHost.WriteLog("CLocationService::FDriverOpen:" + filename);
            //Only open the device object once,shared by all client applications, not each thread!
            if (driverHandle == null || driverHandle.IsInvalid || driverHandle.IsClosed)
            {
                // FileShare.None gives this handle exclusive access to the device, so a second
                // opener in any process fails while it is held.
                Microsoft.Win32.SafeHandles.SafeFileHandle deviceHandle = NativeDeviceIo.CreateFile(filename, System.IO.FileAccess.ReadWrite, System.IO.FileShare.None, System.IntPtr.Zero, System.IO.FileMode.Open, (System.IO.FileAttributes)0, System.IntPtr.Zero);
                if (!deviceHandle.IsInvalid)
                {
                    driverHandle = deviceHandle;
                    status = StatusSuccess;
                }
                else
                {
                    status = StatusError;
                }
            }
            if (status != StatusError)
            {

                // A fresh GUID makes both event names unique per registration. This keeps sessions
                // from colliding on the same named kernel events.
                System.Guid guid = System.Guid.NewGuid();
                EventConfig session_register = new EventConfig();

                string sessionEventName = ResourceStrings.Get(11888) + guid.ToString();
                string connectEventName = ResourceStrings.Get(11884) + guid.ToString();
                // A 64-character field carries at most 63 characters of a name, so the events are
                // created under the part that the driver is handed.
                session_register.SessionEventName = sessionEventName.Substring(0, Math.Min(sessionEventName.Length, 63));
                session_register.ConnectEventName = connectEventName.Substring(0, Math.Min(connectEventName.Length, 63));
                session_register.DeviceName = Name;

                try
                {
                    uint bytesReturned = 0;
                    // The driver is handed the two event names and the device name in fixed
                    // 64-character Unicode fields. A device name longer than 63 characters is cut
                    // off by ByValTStr marshalling.
                    status = NativeDeviceIo.DeviceIoControl(this.driverHandle, this.openSessionCode, session_register, (uint)System.Runtime.InteropServices.Marshal.SizeOf(session_register), System.IntPtr.Zero, 0, ref bytesReturned, System.IntPtr.Zero) ? StatusSuccess : StatusError;
                    ServiceHost.WriteLog("CLocationService::FDriverOpen:Queue Session Event ->" + (GNSSAPIMgr.EResult.Success(status) ? "SUCCESS" : "FAILURE"));
                }
                catch (Exception ex)
                {
                    ServiceHost.WriteLog("CLocationService::FDriverOpen: " + ex.Message);
                    status = StatusError;
                }

                if (status != StatusError)
                {
                    // Authenticated users get full control of the named events so the driver or
                    // other processes under other accounts can signal them, while this service
                    // runs as LocalSystem.
                    System.Security.AccessControl.EventWaitHandleAccessRule rule = new System.Security.AccessControl.EventWaitHandleAccessRule(new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.AuthenticatedUserSid, null), System.Security.AccessControl.EventWaitHandleRights.FullControl, System.Security.AccessControl.AccessControlType.Allow);
                    System.Security.AccessControl.EventWaitHandleSecurity security = new System.Security.AccessControl.EventWaitHandleSecurity();
                    security.AddAccessRule(rule);
                    try
                    {
                        bool openedNew;
                        // The started event begins unsignalled and the stopped event begins
                        // signalled. If the names already exist, the existing events are opened
                        // and these initial states and security settings are ignored.
                        sessionEvents[(int)DriverEvent.eStartedEvent] = new System.Threading.EventWaitHandle(false, System.Threading.EventResetMode.ManualReset, session_register.SessionEventName, out openedNew, security);
                        sessionEvents[(int)DriverEvent.eStoppedEvent] = new System.Threading.EventWaitHandle(true, System.Threading.EventResetMode.ManualReset, session_register.ConnectEventName, out openedNew, security);
                        // The exit event is unnamed and auto-reset. One Set from CloseDriver
                        // releases the monitor thread exactly once.
                        sessionEvents[(int)DriverEvent.eExitEvent] = new System.Threading.EventWaitHandle(false, System.Threading.EventResetMode.AutoReset);

                        // Get the wait-state of the event.
                        isSessionOpen = sessionEvents[(int)DriverEvent.eStartedEvent].WaitOne(0);

                        if (isSessionOpen)
                        {
                            // This relies on GNSSAPIMgr.EResult.Success treating StatusNoChange as
                            // success for isDriverOpen to end up true.
                            status = StatusNoChange;
                        }
                    }
                    catch (Exception ex)
                    {
                        ServiceHost.WriteLog("CLocationService::FDriverOpen: " + ex.Message);
                        status = StatusError;
                    }
                }
                if (status != StatusError)
                {
                    try
                    {
                        sessionThread = new System.Threading.Thread(MonitorThreadEntry);
                        sessionThread.Start(this);
                    }
                    catch (Exception ex)
                    {
                        ServiceHost.WriteLog("CLocationService::FDriverOpen: " + ex.Message);
                        status = StatusError;
                    }
                }
            }
            //if open failed, cleanup
            if (status == StatusError)
            {
                // CloseDriver is safe to run after a partial open. It checks each handle, thread
                // and event for null before releasing it.
                CloseDriver();
            }
            // isDriverOpen follows the final status, so CloseDriver setting it false during
            // cleanup is overwritten here with the same outcome.
            isDriverOpen = GNSSAPIMgr.EResult.Success(status);
            return status;
        }

        /// <summary>
        /// Close Driver and unregister session
        /// </summary>
        /// <returns></returns>
        internal bool CloseDriver()
        {
            bool result = false;

            {
                // if opened the driver and subscribed to events
                if (driverHandle != null)
                {
                    if (!driverHandle.IsInvalid && !driverHandle.IsClosed)
                    {
                        // Unsuscribe from session events if the subscribe as successful
                        try
                        {
                            uint bytesReturned = 0;
                            // The close control code is sent before the handle is closed. Once the
                            // handle is closed, the driver can no longer be told to unregister the
                            // session.
                            result = NativeDeviceIo.DeviceIoControl(this.driverHandle, this.closeCode, System.IntPtr.Zero, 0, System.IntPtr.Zero, 0, ref bytesReturned, System.IntPtr.Zero);
                        }
                        catch (Exception ex)
                        {
                            ServiceHost.WriteLog("UnregisterSessionNotifications Exception -> " + ex.Message);
                            result = false;
                        }
                        ServiceHost.WriteLog("FDriverClose:UnregisterSessionNotifications -> " + (result ? "SUCCESS" : "FAILURE"));
                        // Close the device IO handle
                        driverHandle.Close();
                        driverHandle.Dispose();

                    }
                    // This is cleared even if the handle was already invalid, so the next
                    // OpenDriver creates a new handle.
                    driverHandle = null;
                }
                // Stop the session event handler thread
                if (sessionThread != null)
                {
                    ServiceHost.WriteLog("FDriverClose:Stop EventTask Thread - queued EXIT event item");
                    try
                    {
                        // Set and Join happen only while the thread is alive. A thread that has
                        // already ended needs no signal, and its events are still disposed below.
                        if (sessionThread.IsAlive && (sessionThread != null))
                        {
                            //Queue event to trigger session event watch thread to exit
                            sessionEvents[(int)DriverEvent.eExitEvent].Set();

                            //Wait for the session event watch thread to exit
                            if (!sessionThread.Join(5000))
                                sessionThread.Abort();
                        }
                    }
                    catch (Exception ex)
                    {
                        ServiceHost.WriteLog("FDriverClose:SessionEventHandler Thread - " + ex.Message);
                        result = false;
                    }
                }
                sessionThread = null;

                // Close the event handles
                int ith = 0;
                // Events are released only after the thread has stopped, so the monitor loop never
                // waits on a disposed handle.
                for (; ith < sessionEvents.Length; ith++)
                {
                    if (sessionEvents[ith] != null)
                    {
                        sessionEvents[ith].Reset();
                        sessionEvents[ith].Close();
                        sessionEvents[ith].Dispose();
                        sessionEvents[ith] = null;
                    }
                }
                isDriverOpen = false;
            }

            return result;
        }
    }

}
/// <summary>
/// Serial port driver class
/// </summary>
class SerialPortDriver
{
    #region SerialPortEventTypes enums

    public enum SerialEventIndex : int
    {
        DataReady = 0,
        StopRequested,
        Reserved
    };


    #endregion
    // Declare the SerialPortDataEvent callback interface
    public interface ISerialPortCallbacks
    {
        void onSerialPortDataEvent(byte[] data, int len);
    }

    private ISerialPortCallbacks dataCallback;
    private bool isOpen;
    public System.Threading.Thread readThread;
    private System.Threading.EventWaitHandle[] events = new System.Threading.EventWaitHandle[(int)SerialEventIndex.Reserved];
    private bool stopRequested;
    #region Driver DLL dependancies
    /// <summary>
    /// Open BrimetoLocationServiceSerial driver service instance with specific serial port
    /// </summary>
    /// <param name="driverHandle">TLS handle to driver instance</param>
    /// <param name="friendly_name">Driver friendly name</param>
    /// <param name="priority">Service Open priority (0 High ... Max Int 32)</param>
    /// <param name="gnss_serial_port">Name of serial port receiving GNSS data (2x max: internal and external)</param>
    /// <param name="baudrate">interface baudrate</param>
    /// <param name="databits"></param>
    /// <param name="parity"></param>
    /// <param name="stopBits"></param>
    /// <param name="handshake"></param>
    /// <returns></returns>

    [System.Runtime.InteropServices.DllImport("BrimetoLocationServiceSerial.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
    static extern int BrimetoLocationServiceSerial_Open(int driverHandle, int priority, int databits, int parity, int stopBits, string gnss_serial_port, int baudrate, int handshake, string friendly_name);

    /// <summary>
    /// Close service instance 
    /// </summary>
    /// <returns></returns>
    [System.Runtime.InteropServices.DllImport("BrimetoLocationServiceSerial.dll", SetLastError = true)]
    static extern int BrimetoLocationServiceSerial_Close();

    /// <summary>
    /// Write Buffer to GNSS Driver
    /// </summary>
    /// <param name="fData"></param>
    /// <param name="fSize"></param>
    /// <returns></returns>
    [System.Runtime.InteropServices.DllImport("BrimetoLocationServiceSerial.dll", SetLastError = true)]
    static extern int BrimetoLocationServiceSerial_Write(byte[] fData, int fSize);
    /// <summary>
    /// Read Buffer from GNSS Driver
    /// </summary>
    /// <param name="fData"></param>
    /// <param name="fSize"></param>
    /// <returns></returns>
    [System.Runtime.InteropServices.DllImport("BrimetoLocationServiceSerial.dll", SetLastError = true)]
    static extern int BrimetoLocationServiceSerial_Read(byte[] fData, int fSize);
    #endregion

    public SerialPortDriver(ISerialPortCallbacks callback)
    {
        dataCallback = callback;
    }

    public bool OpenPort(string friendly_name, int baudrate)
    {
        isOpen = false;
        stopRequested = false;
        string event_name = System.String.Format(ResourceStrings.Get(11774));

        try
        {
            //Extract the port name from the friendly name
            System.Text.RegularExpressions.Match m = System.Text.RegularExpressions.Regex.Match(friendly_name, @"\((\w{3})(\d+)+\)+\s*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);

            // The loop runs at most once. Both paths break, so it acts only as an if that can be
            // left early.
            while (m.Success && (m.Groups.Count == 3))
            {
                int port = -1;
                // If TryParse fails it writes 0, not -1, so the port != -1 test below only guards
                // the unmatched case.
                int.TryParse(m.Groups[2].Value, out port);
                //port name is of the form COMXX
                if ((port != -1) && (m.Groups[1].Value.Length == 3))
                {
                    string portPrefix = m.Groups[1].Value;
                    // The native open receives the port number and the three-letter prefix, with 8
                    // data bits, the baud rate, and zeros for priority, parity, stop bits and handshake.
                    // event_name is passed as the friendly name so the library signals that named
                    // event.
                    isOpen = (BrimetoLocationServiceSerial_Open(port, 0, 8, 0, 0, portPrefix, baudrate, 0, event_name) != 0);
                    break;
                }
                break;
            }
            if (isOpen)
            {
                // open event
                bool openedNew;
                // This opens or creates the event named by the native library. Its manual reset
                // means it stays signalled until ProcessDataEvent clears it.
                events[(int)SerialEventIndex.DataReady] = new System.Threading.EventWaitHandle(false, System.Threading.EventResetMode.ManualReset, event_name, out openedNew);
                //queue exit event eEvent
                events[(int)SerialEventIndex.StopRequested] = new System.Threading.EventWaitHandle(false, System.Threading.EventResetMode.AutoReset);

                readThread = new System.Threading.Thread(RunReadThread);
                readThread.Start(this);
            }
        }
        catch (System.DllNotFoundException)
        {
            isOpen = false;
        }
        return isOpen;
    }
    public bool ClosePort()
    {
        bool result = false;
        //Stop the monitor thread
        try
        {
            if (readThread != null)
            {
                // The flag is set before the event so the read loop also exits on its next 1000 ms
                // timeout, even if the stop event was never created.
                stopRequested = true;
                //queue exit event eEvent
                if (events[(int)SerialEventIndex.StopRequested] != null)
                {
                    events[(int)SerialEventIndex.StopRequested].Set();
                }
                if (readThread != null && readThread.IsAlive)
                {
                    //Wait for the monitor thread to exit
                    if (!readThread.Join(5000))
                    {
                        readThread.Abort();
                    }
                }
                readThread = null;
            }
        }
        catch (System.Exception) { }
        // The read thread has stopped, so the wait handles that OpenPort created are released.
        for (int i = 0; i < events.Length; i++)
        {
            if (events[i] != null)
            {
                events[i].Close();
                events[i] = null;
            }
        }
        isOpen = false;

        //close the native driver 
        try
        {
            // The native close is called even when OpenPort failed. Only a return of 1 counts as
            // success.
            result = (BrimetoLocationServiceSerial_Close() == 1);
        }
        catch (System.DllNotFoundException)
        {
            result = false;
        }

        return result;

    }

    /// <summary>
    /// Write a byte array to the serial driver
    /// </summary>
    /// <param name="data"></param>
    /// <param name="size"></param>
    /// <returns></returns>
    public bool WritePort(byte[] data, int size)
    {
        bool result = false;
        try
        {
            result = (BrimetoLocationServiceSerial_Write(data, size) == 1);
        }
        catch (System.DllNotFoundException)
        {
            result = false;
        }
        return result;
    }


    #region device object thread event processing
    public static void RunReadThread(object data)
    {
        ((SerialPortDriver)data).ReadLoop();

    }
    public void ReadLoop()
    {
        bool halt_thread = false;
        while (!halt_thread && !stopRequested)
        {
            // The timeout of 1000 ms lets the loop recheck stopRequested without a signal.
            switch (System.Threading.WaitHandle.WaitAny(events, 1000))
            {
                case (int)SerialEventIndex.DataReady:
                    ProcessDataEvent(SerialEventIndex.DataReady);
                    break;
                case (int)SerialEventIndex.StopRequested:
                    halt_thread = true;
                    break;
                default:    // includes WaitHandle.WaitTimeout
                    break;
            }
        }
    }
    #endregion

    #region Serial Port Data handling

    /// <summary>
    /// Read byte arrays from the serial driver until no more data is available
    /// </summary>
    /// <param name="eventIndex"></param>
    private void ProcessDataEvent(SerialEventIndex eventIndex)
    {
        // Reading continues until the native read returns 0. A negative size or an exception ends
        // it too; an oversized size reads again without a callback.
        bool eoflag = !isOpen;
        if (!eoflag)
        {
            // The data event is reset before the reads that drain it, so data that arrives
            // after the last read signals it again.
            events[(int)eventIndex].Reset();
        }
        while (!eoflag)
        {
            byte[] buffer = null;
            try
            {
                // One read delivers at most DATA_PUT_MAX_BUFFER_SIZE bytes. Each chunk is copied
                // into an exact-size array before the callback.
                byte[] databyte = new byte[Brimeto.LocationService.Svc.WinDesk.LocationService.DATA_PUT_MAX_BUFFER_SIZE];
                System.Runtime.InteropServices.GCHandle pinned_data = System.Runtime.InteropServices.GCHandle.Alloc(databyte, System.Runtime.InteropServices.GCHandleType.Pinned);
                int size = BrimetoLocationServiceSerial_Read(databyte, databyte.Length);
                if ((size > 0) && (size <= databyte.Length))
                {
                    buffer = new byte[size];
                    System.Buffer.BlockCopy(databyte, 0, buffer, 0, buffer.Length);
                }
                pinned_data.Free();
                eoflag = (size <= 0);
            }
            catch (System.Exception) { eoflag = true; }
            // Notify subscribers when the received buffer is not empty
            if (!((buffer == null) || (buffer.Length == 0)))
            {
                if (dataCallback != null)
                {
                    dataCallback.onSerialPortDataEvent(buffer, buffer.Length);
                }
            }
            if (eoflag)
            {
                break;  // loop while data
            }
        }
    }
    #endregion

}
namespace Brimeto.LocationService.Svc.WinDesk
{
    using System.ServiceProcess;
    using System.ComponentModel;
    using System.Configuration.Install;

    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        private IContainer components;
        private ServiceProcessInstaller serviceProcessInstaller;
        private ServiceInstaller serviceInstaller;
        /// <summary>
        /// Public Constructor for ProjectInstaller.
        /// </summary>
        public ProjectInstaller()
        {
            InitializeComponent();
            AfterInstall += new InstallEventHandler(OnAfterInstall);
        }
        private void OnAfterInstall(object sender, InstallEventArgs e)
        {
            // The service is started right after install. Because StartType is Automatic, it also
            // starts at each boot under LocalSystem.
            using (ServiceController sc = new ServiceController(serviceInstaller.ServiceName))
            {
                sc.Start();
            }
        }

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.serviceProcessInstaller = new ServiceProcessInstaller();
            this.serviceInstaller = new ServiceInstaller();
            // 
            // serviceProcessInstaller
            // 
            this.serviceProcessInstaller.Account = ServiceAccount.LocalSystem;
            this.serviceProcessInstaller.Password = null;
            this.serviceProcessInstaller.Username = null;
            // 
            // serviceInstaller
            // 
            this.serviceInstaller.DisplayName = "UX5 Location Service";
            this.serviceInstaller.ServiceName = "UX5LocationService";
            this.serviceInstaller.StartType = ServiceStartMode.Automatic;
            // 
            // ProjectInstaller
            // 
            this.Installers.AddRange(new Installer[] { this.serviceProcessInstaller, this.serviceInstaller });
        }
        #endregion
    }



}
