/*
 * Runs as a Windows service that finds a GNSS receiver on a serial port, configures it with UBX
 * binary commands, and then relays its output to a location service API. OnStart starts a worker
 * thread running MainLoop, which is the only consumer of an event queue keyed by integer IDs.
 * Serial data, driver connection callbacks, response timeouts and the internal setup steps are all
 * posted to that queue, so the service and connection states change only on that thread. Startup
 * checks the device driver and opens the location service. A driver connection then probes each
 * candidate port and baud rate with a version poll, switches the port to 115200 with UBX and NMEA
 * output, enables the needed NMEA sentences, and enters the session state, in which raw bytes are
 * forwarded. Shutdown closes the port and the location service, and may disable the device and
 * restart another service.
 */
using System;
using System.ComponentModel;
using System.ServiceProcess;
using System.Threading;
using System.Runtime.InteropServices;
using System.Management;
using System.IO;
using System.Text;
using Microsoft.Win32;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using System.Security.AccessControl;
using Brimeto.Empower.GNSS;
using Microsoft.Win32.SafeHandles;


namespace Brimeto.LocationService.Svc.WinDesk
{
    /// <summary>
    /// Implements the location service and serial port callback interfaces. Both kinds of callback
    /// only log and post to the event queue, so the actual work runs on the worker thread.
    /// </summary>
    public class PrivoLor : ServiceBase, LocationService.LocationServiceCallbacks, SerialPortDriver.ISerialPortCallbacks
    {
        public enum EServiceState
        {
            eInitializing,      // Initializing state - entered after service started
            eError,
            eIdle,              // Ready to enumerate GNSS modules
            eInitSerial,        // Initializing serial port
            eSwitchSerial,      // Switching serial port baud rate to 115200
            eCfgSerial,         // Reopen serial port at the expected baud rate (115200)
            eInSession          // In session with GNSS module, relaying data to the location service
        };


        /// <summary>
        /// Position in the UBX setup exchange, read by onGnssProtocol to decide which replies
        /// matter. The normal order is eRequest_MON_VER, then eRequest_CFG_PRT, then eSend_CFG_PRT
        /// only when the port must be switched, then eRequest_CFG_MSG and eSend_CFG_MSG.
        /// </summary>
        public enum EConnectState
        {
            eInitializing,
            eRequest_MON_VER,
            eRequest_CFG_PRT,
            eSend_CFG_PRT,
            eRequest_CFG_MSG,
            eSend_CFG_MSG
        };
        /// <summary>
        /// Milliseconds that OnStop waits for the worker thread to finish its shutdown handler
        /// before aborting it.
        /// </summary>
        private const int SERVICE_EXIT_TIMEOUT = 10000;
        private const int RESERVED_COUNT = 100;

        /// <summary>
        /// Comes from the registry or is chosen from deviceInfo. eNone probes no ports at all.
        /// eUseSpecifiedPort probes only the stored port. eSearchPortCandidates also adds ports
        /// found in the registry and saves the port that completes setup.
        /// </summary>
        public enum EPortMode : uint
        {
            eNone,
            eUseSpecifiedPort,
            eSearchPortCandidates
        };
        /// <summary>
        /// Rate the module is switched to, and the rate at which the port is reopened after that
        /// switch.
        /// </summary>
        private const int UBX_BAUD_RATE = 115200;

        //UBX message class/id pairs
        private const ushort MSG_ACK_NAK = 0x0500;
        /// <summary>
        /// Each value packs the UBX class in the high byte and the message ID in the low byte; for
        /// example, 0x0601 is class 0x06, ID 0x01. They are compared with UBXFrame.m_MsgType, with
        /// packet IDs and with acknowledged message IDs.
        /// </summary>
        private const ushort MSG_ACK_ACK = 0x0501;
        private const ushort MSG_CFG_PRT = 0x0600;
        private const ushort MSG_CFG_MSG = 0x0601;
        private const ushort MSG_MON_VER = 0x0A04;

        //Device installer values
        private const uint DIF_PROPERTYCHANGE = 0x12;
        /// <summary>
        /// Values that SetDeviceEnabled places in the property change parameters: enable or
        /// disable, applied globally rather than to a single hardware profile.
        /// </summary>
        private const uint DICS_ENABLE = 1;
        private const uint DICS_DISABLE = 2;
        private const uint DICS_FLAG_GLOBAL = 1;

        /// <summary>
        /// Changed only on the worker thread. Incoming packets and timeouts are acted on only in
        /// the states that expect them.
        /// </summary>
        public EServiceState service_State;
        public Thread service_Thread;
        /// <summary>
        /// Named manual-reset event that is set once startup succeeds and reset at shutdown; being
        /// named, it can be opened by other processes to wait for readiness.
        /// </summary>
        public EventWaitHandle service_IsRunningEvent;
        /// <summary>
        /// Created in OnStart before the thread starts, and set to null in OnStop. Every post
        /// checks for null, so posts made after stop are dropped.
        /// </summary>
        private MessageQueue<int> event_Queue;
        private SerialPortDriver serial;
        /// <summary>
        /// Result of the last open. The serial data callback drops bytes while this is false.
        /// </summary>
        private bool connected;
        private EConnectState connectState;

        /// <summary>
        /// Index into usablePortNames of the probe in progress; ProbeNextPort advances it together
        /// with baudIndex.
        /// </summary>
        private int moduleIndex;
        /// <summary>
        /// Rate and port name recorded by the last open, which StorePortNameInfo saves to the
        /// registry.
        /// </summary>
        private int baudDetected;
        private EPortMode portMode;


        //LocationService API
        LocationService locationService;
        /// <summary>
        /// Counts MON-VER timeouts for the current port and rate; reset each time a port is opened
        /// for probing.
        /// </summary>
        int monVerRetry;
        /// <summary>
        /// Set when the ZDA configuration reply arrives, so the next ACK knows that all polled
        /// messages have answered.
        /// </summary>
        bool msgListComplete;
        /// <summary>
        /// Port configuration reported by the module. Cleared on driver disconnect so the next
        /// session polls it again. It also supplies the port index used to read message rates.
        /// </summary>
        UBX_CFG_PRT cfgUsb;
        /// <summary>
        /// Counts CFG-PRT timeouts while the first port configuration is pending; reset by
        /// ConfigurePortEvent.
        /// </summary>
        int retryCfg;
        /// <summary>
        /// Port configuration built once and then reused; its baud rate is rewritten to the probed
        /// rate before each send.
        /// </summary>
        UBX_CFG_PRT cfgUart;
        RetryTimer tmTimeout;
        /// <summary>
        /// Response timer. At most one exists at a time: GnssModuleWrite creates it and
        /// StopResponseTimer clears it.
        /// </summary>
        RetryTimer tmResponse;
        bool bLogRawData;
        private IContainer components;

        /// <summary>
        /// Driver version kept by GetDeviceInfo when the device name matches. It is compared with
        /// fixed strings to choose the default port mode and which registry paths are searched.
        /// </summary>
        private string deviceInfo = "";
        private byte[] readBuffer = new byte[2048];
        /// <summary>
        /// Reassembles UBX frames from the byte stream. It is started on a sync byte and reset
        /// after each complete frame and after each command is sent.
        /// </summary>
        private UBXDecoder ubxDecoder = new UBXDecoder(0);
        /// <summary>
        /// Baud rates in probe order; GnssModuleEnumerate rebuilds this list on each driver
        /// connection.
        /// </summary>
        private List<int> baudRates = new List<int>();
        /// <summary>
        /// Starts at -1 so that the first increment in ProbeNextPort gives 0.
        /// </summary>
        private int baudIndex = -1;
        private List<string> usablePortNames = new List<string>();
        private string port_name = "";
        /// <summary>
        /// Defaults that OpenLocationService may replace with registry values.
        /// </summary>
        private string driverId = ResourceStrings.Get(11856);
        private string driverPath = ResourceStrings.Get(11345);
        /// <summary>
        /// The set is sorted, so GnssProtocol_ConfigMsg enables the needed messages in ascending ID
        /// order, one per ACK.
        /// </summary>
        private SortedSet<ushort> msgNeeded = new SortedSet<ushort>();
        bool bLogUbxMsg = true;

        //Functions
        [DllImport("kernel32.dll", EntryPoint = "CreateFileW", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern SafeFileHandle CreateFileW([MarshalAs(UnmanagedType.LPWStr)] string filename,[MarshalAs(UnmanagedType.U4)] FileAccess fileaccess,[MarshalAs(UnmanagedType.U4)] FileShare fileshare,IntPtr securityattributes,[MarshalAs(UnmanagedType.U4)] FileMode creationdisposition,[MarshalAs(UnmanagedType.U4)] FileAttributes flags,IntPtr tf);
        /// <summary>
        /// Only sets the service properties; the worker thread and the queue are created in
        /// OnStart.
        /// </summary>
        public PrivoLor()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Starts the worker only if none exists, so a second start call does nothing. The queue
        /// must exist before the thread runs because MainLoop dequeues from it. The startup event
        /// posted afterwards waits in the queue until the loop reads it.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            if(service_Thread == null)
            {
                //Preparations
                event_Queue = new MessageQueue<int>();

                //Start thread
                service_Thread = new Thread(new ParameterizedThreadStart(PrivoLor.MainLoopEntry));
                service_Thread.Start(this);

                EventPostToQueue(ServiceEvents.StartupEvent);
            }
        }

        /// <summary>
        /// Asks the worker to run its shutdown handler, waits up to SERVICE_EXIT_TIMEOUT, and
        /// aborts the thread if it has not finished. The queue is cleared and dropped after the
        /// wait, so any events still pending are discarded.
        /// </summary>
        protected override void OnStop()
        {
            //Terminate worker thread
            if (service_Thread != null)
            {
                if (service_Thread.IsAlive)
                {
                    EventPostToQueue(ServiceEvents.ShutdownEvent);

                    if (!service_Thread.Join(SERVICE_EXIT_TIMEOUT))
                    {
                        service_Thread.Abort();
                    }
                }

                service_Thread = null;
            }

            //Release message queue
            if(event_Queue != null)
            {
                event_Queue.Clear();
                event_Queue = null;
            }

            // Stops any timers that are still pending.
            ReleaseSyncObjects();
        }

        /// <summary>
        /// Does nothing once OnStop has released the queue.
        /// </summary>
        private void EventPostToQueue(int eventId)
        {
            if (event_Queue != null)
                event_Queue.Enqueue(eventId);
        }

        /// <summary>
        /// Same as EventPostToQueue, with a payload that the handler casts back to the type it
        /// expects.
        /// </summary>
        private void EventPostToQueueWithData(int eventId, Object obj)
        {
            if(event_Queue != null)
                event_Queue.Enqueue(eventId, obj);
        }

        /// <summary>
        /// Reads a device name and driver version from a WMI class and keeps the version in
        /// deviceInfo only if the name matches the expected one. Values are taken only when the
        /// class has exactly one instance. On any exception, deviceInfo keeps its previous value,
        /// which starts empty.
        /// </summary>
        private void GetDeviceInfo()
        {
            //Query OS for additional driver info
            try
            {
                ManagementObjectCollection collection = new ManagementClass(ResourceStrings.Get(11358)).GetInstances();
                string devicename = null;
                string driverversion = null;
                if (collection.Count == 1)
                {
                    foreach (ManagementObject device in collection)
                    {
                        object name = device[ResourceStrings.Get(11379)];
                        devicename = name == null ? null : name.ToString();
                        object version = device[ResourceStrings.Get(11388)];
                        driverversion = version == null ? null : version.ToString();
                    }
                }

                ServiceHost.WriteLog(ResourceStrings.Get(11369) + devicename);
                ServiceHost.WriteLog(ResourceStrings.Get(11369) + driverversion);
                if (devicename == ResourceStrings.Get(11403))
                {
                    deviceInfo = driverversion;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Build the lists of port names and baud rates to probe
        /// </summary>
        /// <returns>true if at least one port name is available</returns>
        private bool GnssModuleEnumerate()
        {
            // Rebuilt on every connection, so ports and rates from an earlier session do not carry
            // over.
            baudRates = new List<int>();
            usablePortNames = new List<string>();
            int baudRate = 0;
            string portName = "";
            portMode = EPortMode.eNone;

            // Three known driver versions default to search mode. The registry value read next can
            // override the mode in either direction.
            if (deviceInfo == ResourceStrings.Get(11447)
                || deviceInfo == ResourceStrings.Get(11448)
                || deviceInfo == ResourceStrings.Get(11453))
            {
                portMode = EPortMode.eSearchPortCandidates;
            }

            //Read user or previously detected port settings
            try
            {
                RegistryKey regKey = Registry.LocalMachine.OpenSubKey(ServiceHost.SettingsKey);
                if (regKey != null)
                {
                    // Each cast throws if the stored value has another type. The exception is
                    // logged, and values read before it are kept.
                    baudRate = (int)regKey.GetValue(ServiceHost.BaudRateValue, baudRate);
                    portName = (string)regKey.GetValue(ServiceHost.PortNameValue, portName);
                    portMode = (EPortMode)(int)regKey.GetValue(ServiceHost.PortModeValue, (int)portMode);
                    regKey.Close();
                }
            }
            catch (Exception exc)
            {
                ServiceHost.WriteLog(ResourceStrings.Get(11430) + exc.Message);
            }

            ServiceHost.WriteLog(string.Format(ResourceStrings.Get(11471), portName, baudRate, portMode));

            // The stored port and rate are used only in these two modes, and they go first, so the
            // port last saved by StorePortNameInfo is tried before any other. A zero rate or an
            // empty name is skipped.
            if (portMode == EPortMode.eUseSpecifiedPort || portMode == EPortMode.eSearchPortCandidates)
            {
                if (baudRate != 0)
                    baudRates.Add(baudRate);
                if (portName != string.Empty)
                    usablePortNames.Add(portName);
            }

            if (portMode == EPortMode.eSearchPortCandidates)
                GetModulePortCandidates();

            // Default rates are appended after any stored rate, so each port is tried at three or
            // four rates.
            AddDefaultBaudRates();

            return usablePortNames.Count > 0;
        }

        /// <summary>
        /// Appends 9600, 115200 and 38400 in that order, skipping any rate already listed. With
        /// 38400 stored, the list becomes 38400, 9600, 115200. With 57600 stored, it becomes 57600,
        /// 9600, 115200, 38400. With no stored rate, it is 9600, 115200, 38400.
        /// </summary>
        private void AddDefaultBaudRates()
        {
            //Default scan order
            int[] baudRateCandidates = { 9600, 115200, 38400 };
            foreach (int baudRate in baudRateCandidates)
            {
                if (!baudRates.Contains(baudRate))
                    baudRates.Add(baudRate);
            }
        }

        /// <summary>
        /// Collects candidate ports from several device registry paths and appends them to
        /// usablePortNames. Only port names listed as values under one registry key are accepted.
        /// The first three paths are indexed upward from int.MinValue + 1 and the rest from 0, so
        /// the final key &gt;= 0 filter keeps only the later paths' ports. Ports from the first
        /// three paths are still logged.
        /// </summary>
        private void GetModulePortCandidates()
        {
            Dictionary<int, PortCandidate> ports = new Dictionary<int, PortCandidate>();
            int serialPortIndex = 0;
            int remotePortIndex = int.MinValue + 1;
            try
            {
                RegistryKey arbiterKey = Registry.LocalMachine.OpenSubKey(ResourceStrings.Get(11039), false);
                if (arbiterKey != null)
                {
                    List<string> portOwners = new List<string>();
                    foreach (string valueName in arbiterKey.GetValueNames())
                    {
                        portOwners.Add((string)arbiterKey.GetValue(valueName));
                    }

                    //Remote ports get negative indexes and are not selected
                    AddPortCandidates(portOwners, ports, ResourceStrings.Get(11065), ref remotePortIndex);
                    AddPortCandidates(portOwners, ports, ResourceStrings.Get(11078), ref remotePortIndex);
                    AddPortCandidates(portOwners, ports, ResourceStrings.Get(11112), ref remotePortIndex);

                    // Same three driver versions as in GnssModuleEnumerate. For them only one path
                    // is searched; otherwise five paths are searched in a fixed order, and
                    // candidate indexes follow this call order.
                    if (deviceInfo == ResourceStrings.Get(11447)
                        || deviceInfo == ResourceStrings.Get(11448)
                        || deviceInfo == ResourceStrings.Get(11453))
                    {
                        AddPortCandidates(portOwners, ports, ResourceStrings.Get(11186), ref serialPortIndex);
                    }
                    else
                    {
                        AddPortCandidates(portOwners, ports, ResourceStrings.Get(11225), ref serialPortIndex);
                        AddPortCandidates(portOwners, ports, ResourceStrings.Get(11186), ref serialPortIndex);
                        AddPortCandidates(portOwners, ports, ResourceStrings.Get(11236), ref serialPortIndex);
                        AddPortCandidates(portOwners, ports, ResourceStrings.Get(10762), ref serialPortIndex);
                        AddPortCandidates(portOwners, ports, ResourceStrings.Get(10796), ref serialPortIndex);
                    }
                    arbiterKey.Close();
                }
            }
            catch (Exception exc)
            {
                // A registry failure is logged, and candidates found before it are still used.
                ServiceHost.WriteLog(ResourceStrings.Get(10872) + exc.Message);
            }

            //Store the available serial port names
            foreach (int key in ports.Keys)
            {
                // Keys are visited in the dictionary's enumeration order. A port already present,
                // such as the stored port, is not added twice.
                if ((key >= 0) && !(usablePortNames.Contains(ports[key].PortName)))
                {
                    usablePortNames.Add(ports[key].PortName);
                    ServiceHost.WriteLog(string.Format(ResourceStrings.Get(10886), key, ports[key].PortName, ports[key].PortIndex, ports[key].PortDescription));
                }
            }
        }

        /// <summary>
        /// Persists the port and rate that completed setup, in search mode only, so
        /// GnssModuleEnumerate tries them first next time. The port mode itself is not written.
        /// </summary>
        private void StorePortNameInfo()
        {
            switch (portMode)
            {
                case EPortMode.eSearchPortCandidates:
                    ServiceHost.WriteLog(string.Format(ResourceStrings.Get(10923), baudDetected, port_name));

                    //Store the detected port and baud rate
                    try
                    {
                        // CreateSubKey opens the settings key or creates it if missing, which
                        // needs write access to the machine hive. A failure is only logged, and
                        // the session has already started.
                        RegistryKey regKey = Registry.LocalMachine.CreateSubKey(ServiceHost.SettingsKey);
                        if (regKey != null)
                        {
                            regKey.SetValue(ServiceHost.BaudRateValue, baudDetected, RegistryValueKind.DWord);
                            regKey.SetValue(ServiceHost.PortNameValue, port_name, RegistryValueKind.String);
                            regKey.Close();
                        }
                    }
                    catch (Exception exc)
                    {
                        ServiceHost.WriteLog(ResourceStrings.Get(10957) + exc.Message);
                    }
                    break;
            }
        }

        /// <summary>
        /// Add the COM ports found below a device registry path to the candidates
        /// </summary>
        /// <param name="portOwners">port names known to the system</param>
        /// <param name="ports">candidates by index</param>
        /// <param name="path">device registry path</param>
        /// <param name="portIndex">next candidate index</param>
        /// <returns>always false</returns>
        private static bool AddPortCandidates(List<string> portOwners, Dictionary<int, PortCandidate> ports, string path, ref int portIndex)
        {
            // Each subkey under the path is first tried as a device with the parameters subkey
            // directly below it. When that is missing, each of its own subkeys is tried as an
            // instance one level deeper. A port name is accepted only if it appears in portOwners,
            // and each accepted name takes the next index.
            RegistryKey rootKey = Registry.LocalMachine.OpenSubKey(path, false);
            if (rootKey != null)
            {
                foreach (string keyName in rootKey.GetSubKeyNames())
                {
                    RegistryKey paramKey = rootKey.OpenSubKey(keyName + ResourceStrings.Get(10989));
                    if (paramKey != null)
                    {
                        string portName = (string)paramKey.GetValue(ResourceStrings.Get(10496));
                        if (portOwners.IndexOf(portName) != -1)
                        {
                            PortCandidate candidate = new PortCandidate();
                            candidate.PortName = portName;
                            // RegistryKey.ToString gives the key's full path, which is used only
                            // for logging.
                            candidate.PortDescription = paramKey.ToString();
                            candidate.PortIndex = portIndex++;
                            // Dictionary.Add throws on a duplicate key; the index is incremented
                            // after each use, so keys from one counter stay distinct.
                            ports.Add(candidate.PortIndex, candidate);
                            ServiceHost.WriteLog(string.Format(ResourceStrings.Get(10505), candidate.PortName, candidate.PortIndex, candidate.PortDescription));
                        }
                        paramKey.Close();
                    }
                    else
                    {
                        RegistryKey deviceKey = rootKey.OpenSubKey(keyName);
                        if (deviceKey != null)
                        {
                            foreach (string instanceName in deviceKey.GetSubKeyNames())
                            {
                                paramKey = deviceKey.OpenSubKey(instanceName + ResourceStrings.Get(10989));
                                if (paramKey != null)
                                {
                                    string portName = (string)paramKey.GetValue(ResourceStrings.Get(10496));
                                    if (portOwners.IndexOf(portName) != -1)
                                    {
                                        PortCandidate candidate = new PortCandidate();
                                        candidate.PortName = portName;
                                        candidate.PortDescription = paramKey.ToString();
                                        candidate.PortIndex = portIndex++;
                                        ports.Add(candidate.PortIndex, candidate);
                                        ServiceHost.WriteLog(string.Format(ResourceStrings.Get(10505), candidate.PortName, candidate.PortIndex, candidate.PortDescription));
                                    }
                                    paramKey.Close();
                                }
                            }
                            deviceKey.Close();
                        }
                    }
                }
                rootKey.Close();
            }

            return false;
        }

        /// <summary>
        /// Each call creates a new SerialPortDriver and assigns it to serial without closing the
        /// instance held before.
        /// </summary>
        private bool GnssModuleConnect(string portName, int baudRate)
        {
            connected = false;

            ServiceHost.WriteLog(string.Format(ResourceStrings.Get(10540), portName, baudRate));
            try
            {
                serial = new SerialPortDriver(this);
                connected = serial.OpenPort(portName, baudRate);
                // Port and rate are recorded whenever OpenPort returns, even if it returns false.
                // They are used only after setup succeeds, when StorePortNameInfo saves them.
                baudDetected = baudRate;
                port_name = portName;
            }
            catch
            {
                connected = false;
            }

            return connected;
        }

        /// <summary>
        /// Clears connected first so the data callback drops bytes, and sets serial to null even if
        /// closing throws. Such an exception still propagates to the caller.
        /// </summary>
        private bool GnssModuleDisconnect()
        {
            connected = false;

            ServiceHost.WriteLog(ResourceStrings.Get(10613));
            try
            {
                if (serial != null)
                    serial.ClosePort();
            }
            finally
            {
                serial = null;
            }

            return true;
        }

        /// <summary>
        /// Loads the driver ID and path from the registry if present, then opens the location
        /// service with this object as the callback target. The return value comes from
        /// GNSSAPIMgr.EResult.Success applied to the open result.
        /// </summary>
        private bool OpenLocationService()
        {
            try
            {
                RegistryKey regKey = Registry.LocalMachine.OpenSubKey(ServiceHost.SettingsKey);
                if (regKey != null)
                {
                    driverId = (string)regKey.GetValue(ServiceHost.DriverIdValue, driverId);
                    driverPath = (string)regKey.GetValue(ServiceHost.DriverPathValue, driverPath);
                    regKey.Close();
                }
            }
            catch (Exception exc)
            {
                ServiceHost.WriteLog(ResourceStrings.Get(10654) + exc.Message);
            }

            locationService = new LocationService();
            int api_result = locationService.Open(0, this, driverId, driverPath);
            // The connection handler only posts DriverConnectedEvent. The loop handles that event
            // after the current RetryStartEvent has set the idle state, so probing can start.
            if (api_result == 2)
            {
                //At least one GNSS module connected
                onGNSSDrvrConnectionEvent(new LocationService.ConnectionEventArgs(0));
            }

            return GNSSAPIMgr.EResult.Success(api_result);
        }

        /// <summary>
        /// Logs whether a service was open, then closes it. The field is cleared even if Close
        /// throws.
        /// </summary>
        private void CloseLocationService()
        {
            ServiceHost.WriteLog(string.Format(ResourceStrings.Get(10683), locationService != null));
            try
            {
                if (locationService != null)
                    locationService.Close();
            }
            finally
            {
                locationService = null;
            }
        }

        /// <summary>
        /// Serial port data event
        /// </summary>
        /// <param name="data">data read from the serial port</param>
        /// <param name="len">number of valid bytes in data</param>
        public void onSerialPortDataEvent(byte[] data, int len)
        {
            // Data is dropped while not connected or when the length is 0. The len valid bytes are
            // copied, so the driver may reuse its buffer.
            if (serial != null && connected && len > 0)
            {
                byte[] received = new byte[len];
                Buffer.BlockCopy(data, 0, received, 0, len);
                EventPostToQueueWithData(ServiceEvents.SerialDataEvent, received);
            }
        }

        /// <summary>
        /// Handles one batch of serial bytes on the worker thread. In the three setup states, every
        /// byte goes through the UBX decoder. Each complete ACK, NAK, CFG-PRT, CFG-MSG or MON-VER
        /// frame that decodes is posted as PacketReceivedEvent; other message types are dropped. In
        /// the session state the batch is passed unchanged to the location service. Returns the
        /// whole length in setup states, len when the relay write succeeds, and 0 otherwise.
        /// </summary>
        private int GnssModuleRead(byte[] data, int len)
        {
            int retval = 0;

            switch (service_State)
            {
                case EServiceState.eInitSerial:
                case EServiceState.eSwitchSerial:
                case EServiceState.eCfgSerial:
                    if (bLogRawData)
                        ServiceHost.WriteLog(ResourceStrings.Get(10714) + BitConverter.ToString(data, 0, len));

                    //Decode incoming traffic to drive the module setup
                    for (int i = 0; i < len; i++)
                    {
                        byte b = data[i];
                        // The first UBX sync byte starts the decoder if it is not already
                        // running.
                        if (b == UBX.UBX_SYNC1)
                            StartUbxDecoder();

                        // At most one frame can finish per byte, so this list holds zero or one
                        // frame.
                        List<byte[]> rawUbxFramesCollected = new List<byte[]>();
                        byte[] collectedUbxFrame = null;
                        if (ubxDecoder.DecodeByte(b, ref collectedUbxFrame))
                        {
                            rawUbxFramesCollected.Add(collectedUbxFrame);
                            // After this reset, the next frame is started again at its own sync
                            // byte.
                            ResetUbxDecoder();
                        }
                        retval++;

                        //process each complete UBX message
                        foreach (byte[] rawUbx in rawUbxFramesCollected)
                        {
                            UBXFrame ubxFrameCollected = new UBXFrame(rawUbx);
                            if (bLogUbxMsg)
                                ServiceHost.WriteLog(string.Format(ResourceStrings.Get(10698), ubxFrameCollected.m_MsgType, ubxFrameCollected.Data.Length));

                            UBX_Packet ubxProtocolCollected = null;
                            switch (ubxFrameCollected.m_MsgType)
                            {
                                case MSG_ACK_ACK:
                                    ubxProtocolCollected = new UBX_ACK_ACK();
                                    break;
                                case MSG_ACK_NAK:
                                    ubxProtocolCollected = new UBX_ACK_NAK();
                                    break;
                                case MSG_CFG_PRT:
                                    ubxProtocolCollected = new UBX_CFG_PRT();
                                    break;
                                case MSG_CFG_MSG:
                                    ubxProtocolCollected = new UBX_CFG_MSG();
                                    break;
                                case MSG_MON_VER:
                                    ubxProtocolCollected = new UBX_MON_VER();
                                    break;
                            }

                            if ((ubxProtocolCollected != null) && ubxProtocolCollected.Decode(ubxFrameCollected))
                            {
                                // Posted rather than handled here, so packets are processed in
                                // queue order after this batch.
                                EventPostToQueueWithData(ServiceEvents.PacketReceivedEvent, ubxProtocolCollected);
                            }
                        }
                    }
                    break;

                default:
                    //Only relay when in session
                    if (service_State == EServiceState.eInSession
                        && locationService != null
                        && locationService.Write(data, len))
                    {
                        retval = len;
                    }
                    break;
            }

            return retval;
        }

        /// <summary>
        /// Encodes and writes one UBX packet, and does nothing when no port is open. A non-zero
        /// delay starts the response timer in milliseconds, but only if no timer is running. In a
        /// burst of writes the first packet owns the timer, and its ID is what a timeout reports.
        /// Handlers that receive the awaited reply stop the timer with StopResponseTimer.
        /// </summary>
        private void GnssModuleWrite(UBX_Packet ubxPacket, int delay = 0)
        {
            PacketSendContext context = new PacketSendContext();
            context.service = this;
            context.packet = ubxPacket;

            if (serial == null)
                return;

            int len = 0;
            byte[] data = context.packet.Encode(out len);
            serial.WritePort(data, len);
            if (bLogUbxMsg)
                ServiceHost.WriteLog(string.Format(ResourceStrings.Get(10728), context.packet.ID, data.Length));

            //Wait for a response
            if (delay != 0 && tmResponse == null)
            {
                // NotifyAckTimeout, passed as the second callback, stops the timer and posts
                // AckReceivedEvent carrying this packet's ID.
                tmResponse = RetryTimer.Create(delay, new RetryTimer.TimerCallback(context.ReleaseResponseTimer), new RetryTimer.TimerCallback(context.NotifyAckTimeout));
            }

            if (bLogRawData)
                ServiceHost.WriteLog(ResourceStrings.Get(10253) + BitConverter.ToString(data, 0, len));
        }

        /// <summary>
        /// Advances the module setup according to connectState and the type of the decoded packet.
        /// It is called only from PacketReceivedEvent in a setup state. Packets the current step
        /// does not expect, including every NAK, are ignored, and the response timer keeps running,
        /// so a timeout can still lead to a retry.
        /// </summary>
        private void onGnssProtocol(UBX_Packet ubxpMsg)
        {
            if (bLogUbxMsg)
                ServiceHost.WriteLog(string.Format(ResourceStrings.Get(10301), ubxpMsg.ID, connectState));

            switch (connectState)
            {
                // The version reply ends the check of this port and rate, and the port
                // configuration step is queued.
                case EConnectState.eRequest_MON_VER:
                    //Board info received
                    if (ubxpMsg.ID == MSG_MON_VER)
                    {
                        StopResponseTimer();
                        EventPostToQueue(ServiceEvents.ConfigurePortEvent);
                    }
                    break;

                case EConnectState.eRequest_CFG_PRT:
                    switch(ubxpMsg.ID)
                    {
                        case MSG_ACK_NAK:
                            break;
                        // The code relies on a CFG-PRT poll being answered by the configuration
                        // and then by an ACK, so cfgUsb is set when that ACK arrives. The ACK for
                        // the configuration sent by ConfigurePortEvent finds cfgUsb still null and
                        // triggers the poll below.
                        case MSG_ACK_ACK:
                            if (((UBX_ACK_ACK)ubxpMsg).msgId == MSG_CFG_PRT)
                            {
                                if(cfgUsb != null)
                                {
                                    // outProtoMask 3 combines the UBX and NMEA output bits. A port
                                    // already at 115200 with both outputs skips the switch and
                                    // goes straight to message configuration.
                                    if (cfgUsb.baudRate != UBX_BAUD_RATE || cfgUsb.outProtoMask != 3)
                                    {
                                        //Switch the module port to 115200 with UBX and NMEA output
                                        UBX_CFG_PRT cfg = cfgUsb.Clone();
                                        cfg.baudRate = UBX_BAUD_RATE;
                                        cfg.outProtoMask = 3;
                                        // Either the ACK arrives and is handled under
                                        // eSend_CFG_PRT, or the 500 ms timeout fires in
                                        // eSwitchSerial, which reopens the port at 115200.
                                        GnssModuleWrite(cfg, 500);
                                        ResetUbxDecoder();
                                        connectState = EConnectState.eSend_CFG_PRT;
                                        service_State = EServiceState.eSwitchSerial;
                                        ServiceHost.WriteLog(ResourceStrings.Get(10306));
                                        return;
                                    }

                                    ServiceHost.WriteLog(ResourceStrings.Get(10336));
                                    connectState = EConnectState.eRequest_CFG_MSG;
                                    GnssProtocol_RequestCfgMsg();
                                    return;
                                }

                                //No port configuration yet, ask for it
                                GnssModuleWrite(new UBX_CFG_PRT_PollPort(1), 1000);
                                return;
                            }
                            break;
                        case MSG_CFG_PRT:
                            StopResponseTimer();
                            // Only stored here; the decision waits for the ACK that follows.
                            cfgUsb = ((UBX_CFG_PRT)ubxpMsg);
                            break;
                    }
                    break;

                case EConnectState.eSend_CFG_PRT:
                    if (ubxpMsg.ID == MSG_ACK_ACK && ((UBX_ACK_ACK)ubxpMsg).msgId == MSG_CFG_PRT)
                    {
                        StopResponseTimer();
                        connectState = EConnectState.eRequest_CFG_MSG;
                        GnssProtocol_RequestCfgMsg();
                    }
                    break;

                case EConnectState.eRequest_CFG_MSG:
                    //Collect the messages that are not yet sent on the module port
                    switch (ubxpMsg.ID)
                    {
                        case MSG_ACK_NAK:
                            break;
                        case MSG_ACK_ACK:
                            // Only the ACK after the ZDA reply starts configuration; earlier ACKs
                            // for the other polls are ignored.
                            if (msgListComplete)
                            {
                                msgListComplete = false;
                                ServiceHost.WriteLog(string.Format(ResourceStrings.Get(10379), msgNeeded.Count));
                                connectState = EConnectState.eSend_CFG_MSG;
                                GnssProtocol_ConfigMsg();
                            }
                            break;
                        case MSG_CFG_MSG:
                            StopResponseTimer();
                            UBX_CFG_MSG ubxMsg = (UBX_CFG_MSG)ubxpMsg;
                            if ((ubxMsg.msgId >= UBX.NMEA_GGA) && (ubxMsg.msgId <= UBX.NMEA_ZDA))
                            {
                                // Rates are indexed by port, using the port index from cfgUsb. Any
                                // rate other than 1 on that port means the message must be
                                // enabled. For example, GGA at rate 0 is added, while RMC at 1 is
                                // not.
                                if(ubxMsg.rate[cfgUsb.portID] != 1)
                                    msgNeeded.Add(ubxMsg.msgId);

                                // ZDA is the last poll sent by GnssProtocol_RequestCfgMsg, so its
                                // reply marks the list as complete.
                                if (ubxMsg.msgId == UBX.NMEA_ZDA)
                                {
                                    msgListComplete = true;
                                }
                            }
                            break;
                    }
                    break;

                // Each ACK for a CFG-MSG sends the next needed message. After the last one,
                // GnssProtocol_ConfigMsg finds the set empty and enters the session.
                case EConnectState.eSend_CFG_MSG:
                    //Expecting ACK's for each configured message
                    if (ubxpMsg.ID == MSG_ACK_ACK)
                    {
                        StopResponseTimer();
                        if (((UBX_ACK_ACK)ubxpMsg).msgId == MSG_CFG_MSG)
                            GnssProtocol_ConfigMsg();
                    }
                    break;

                default:
                    break;
            }
        }

        /// <summary>
        /// Poll the configuration of the messages that are needed
        /// </summary>
        private void GnssProtocol_RequestCfgMsg()
        {
            // Clears the needed set first so replies from an earlier attempt do not carry over.
            // Six polls are sent back to back. Only the first starts the response timer, and the
            // first CFG-MSG reply stops it, so the remaining replies arrive with no timer running.
            msgNeeded.Clear();
            msgListComplete = false;

            GnssModuleWrite(new UBX_CFG_MSG_Poll(UBX.NMEA_GGA), 500);
            GnssModuleWrite(new UBX_CFG_MSG_Poll(UBX.NMEA_VTG), 500);
            GnssModuleWrite(new UBX_CFG_MSG_Poll(UBX.NMEA_RMC), 500);
            GnssModuleWrite(new UBX_CFG_MSG_Poll(UBX.NMEA_GST), 500);
            GnssModuleWrite(new UBX_CFG_MSG_Poll(UBX.NMEA_GSA), 500);
            // ZDA must stay the last poll, because its reply is what marks the list complete.
            GnssModuleWrite(new UBX_CFG_MSG_Poll(UBX.NMEA_ZDA), 500);
        }

        /// <summary>
        /// Configure one needed message at a time until all are acknowledged
        /// </summary>
        private void GnssProtocol_ConfigMsg()
        {

            // With nothing left, setup is complete: the service enters the session, forwards bytes
            // from now on, and saves the working port in search mode.
            if (msgNeeded.Count == 0)
            {
                service_State = EServiceState.eInSession;

                if (portMode == EPortMode.eSearchPortCandidates)
                    StorePortNameInfo();

                ServiceHost.WriteLog(ResourceStrings.Get(10415));
                return;
            }

            UBX_CFG_MSG cfg = new UBX_CFG_MSG();
            cfg.msgId = msgNeeded.First();
            // Rate 1 in a single entry, the same value the check in onGnssProtocol treats as
            // already enabled.
            cfg.rate = new byte[] { 1 };

            GnssModuleWrite(cfg, 500);

            ServiceHost.WriteLog(string.Format(ResourceStrings.Get(10484), cfg.msgId));
            // Removed right after sending, so the next ACK moves on to the next ID.
            msgNeeded.Remove(cfg.msgId);
        }

        /**
         * Event Queue Rx Handler and Worker Thread Entry
         */
        static public void MainLoopEntry(Object data)
        {
            //Launch the thread function and run until exit event
            ((PrivoLor)data).MainLoop();
        }

        /// <summary>
        /// Worker thread body. It creates the named running event, then handles one queued event at
        /// a time until the shutdown event. Dequeue waits up to 5 seconds and returns null on
        /// timeout, which just loops again. An exception in any handler is logged and the loop goes
        /// on with the next event. On exit it closes the running event and stops the timers.
        /// </summary>
        public void MainLoop()
        {
            bool bTerminate = false;

            CreateSyncObjects();

            while(!bTerminate)
            {
                try
                {
                    QueuedEvent<int> queueEvent = event_Queue.Dequeue(5000);
                    if (queueEvent == null)
                        continue;

                    switch(queueEvent.GetEventId())
                    {
                        case ServiceEvents.StartupEvent:
                            ServiceHost.WriteLog(ResourceStrings.Get(10006));
                            GetDeviceInfo();
                            // Startup continues through RetryStartEvent with a count of 0, so the
                            // retry handler can limit the attempts.
                            EventPostToQueueWithData(ServiceEvents.RetryStartEvent, 0);
                            break;

                        //Make sure the driver and the location service are running
                        case ServiceEvents.RetryStartEvent:
                            {
                                // The count is incremented before the check, so attempts run with
                                // counts 1 to 9, and the tenth arrival posts ShutdownEvent
                                // instead. That gives nine attempts, with a 500 ms pause after
                                // each failure.
                                int numRetry = (int)queueEvent.GetData();
                                numRetry++;
                                bool started = numRetry < 10;
                                if (numRetry < 10)
                                {
                                    started = FindDeviceDriver();
                                    if (started)
                                    {
                                        ServiceHost.WriteLog(ResourceStrings.Get(10036));
                                        // If the driver file cannot be opened, the device is
                                        // enabled before the location service is opened.
                                        if (DriverFileExists())
                                        {
                                            ServiceHost.WriteLog(ResourceStrings.Get(10099));
                                        }
                                        else
                                        {
                                            ServiceHost.WriteLog(ResourceStrings.Get(10124));
                                            started = SetDeviceEnabled(true);
                                            if (!started)
                                                ServiceHost.WriteLog(ResourceStrings.Get(10188));
                                        }

                                        if (started)
                                        {
                                            started = OpenLocationService();
                                            if (started)
                                            {
                                                ServiceHost.WriteLog(ResourceStrings.Get(9783));
                                                // Signals readiness to other processes. The idle
                                                // state lets the next DriverConnectedEvent start
                                                // probing.
                                                service_IsRunningEvent.Set();
                                                service_State = EServiceState.eIdle;
                                            }
                                            else
                                                ServiceHost.WriteLog(ResourceStrings.Get(9805));
                                        }
                                    }
                                    else
                                        ServiceHost.WriteLog(ResourceStrings.Get(9907));

                                    if (!started)
                                    {
                                        // Sleeps on the worker thread, so other queued events wait
                                        // too.
                                        Thread.Sleep(500);
                                        ServiceHost.WriteLog(string.Format(ResourceStrings.Get(9970), numRetry));
                                        EventPostToQueueWithData(ServiceEvents.RetryStartEvent, numRetry);
                                    }
                                }
                                else
                                    EventPostToQueue(ServiceEvents.ShutdownEvent);
                            }
                            break;

                        //Shutdown signal Handler
                        case ServiceEvents.ShutdownEvent:
                            // The port and the location service are closed before the other
                            // service is stopped. The device is disabled and that service started
                            // again only when the driver file opens and the stop succeeds.
                            ServiceHost.WriteLog(ResourceStrings.Get(9478));
                            service_IsRunningEvent.Reset();

                            GnssModuleDisconnect();
                            CloseLocationService();
                            if (DriverFileExists() && StopDriverService())
                            {
                                SetDeviceEnabled(false);
                                StartDriverService();
                            }

                            bTerminate = true;
                            ServiceHost.WriteLog(ResourceStrings.Get(9508));
                            break;

                        //'startup' the module connection
                        case ServiceEvents.DriverConnectedEvent:
                            ServiceHost.WriteLog(string.Format(ResourceStrings.Get(9546), service_State));
                            // Probing starts only from idle, so a connection event during startup
                            // or during an active setup or session is ignored. Enumeration must
                            // also find at least one port.
                            if((service_State == EServiceState.eIdle)
                                && GnssModuleEnumerate())
                            {
                                service_State = EServiceState.eInitSerial;

                                // Passing true resets the indexes, so probing begins with the
                                // first port at the first rate.
                                ProbeNextPort(true);
                            }
                            break;

                        //'shutdown' the module connection
                        case ServiceEvents.DriverDisconnectedEvent:
                            ServiceHost.WriteLog(string.Format(ResourceStrings.Get(9624), service_State));
                            GnssModuleDisconnect();
                            // Stops the pending timers. cfgUsb is cleared so the port
                            // configuration is polled again on the next connection, while cfgUart
                            // is kept.
                            ReleaseSyncObjects();
                            service_State = EServiceState.eIdle;
                            cfgUsb = null;
                            break;

                        case ServiceEvents.SerialDataEvent:
                            byte[] serialData = (byte[])queueEvent.GetData();
                            // Uses the array length, because onSerialPortDataEvent already copied
                            // exactly the valid bytes.
                            GnssModuleRead(serialData, serialData.Length);
                            break;

                        //Open the next port candidate and ask for the board version
                        case ServiceEvents.ProbeNextPortEvent:
                            // Probe events left in the queue are ignored once setup has moved on
                            // or gone idle.
                            if (service_State != EServiceState.eInitSerial)
                                break;

                            // Guards the indexes, which may already be past the end of their
                            // lists.
                            if (moduleIndex < usablePortNames.Count && baudIndex < baudRates.Count)
                            {
                                ServiceHost.WriteLog(string.Format(ResourceStrings.Get(9645), usablePortNames[moduleIndex], baudRates[baudIndex]));
                                if (GnssModuleConnect(usablePortNames[moduleIndex], baudRates[baudIndex]))
                                {
                                    // Wake-up bytes are written before the version poll. The
                                    // MON-VER reply, or its 500 ms timeout, decides whether this
                                    // port and rate are used.
                                    byte[] wakeUp = new byte[] { 0xFF, 0xFF, 0xFF, 0xFF };
                                    serial.WritePort(wakeUp, wakeUp.Length);
                                    if (bLogRawData)
                                        ServiceHost.WriteLog(ResourceStrings.Get(10253) + BitConverter.ToString(wakeUp, 0, wakeUp.Length));

                                    connectState = EConnectState.eRequest_MON_VER;
                                    monVerRetry = 0;
                                    ServiceHost.WriteLog(string.Format(ResourceStrings.Get(9232)));
                                    GnssModuleWrite(new UBX_MON_VER_Poll(), 500);
                                    ResetUbxDecoder();
                                }
                                else
                                {
                                    ServiceHost.WriteLog(ResourceStrings.Get(9307));
                                    ProbeNextPort(false);
                                }
                            }
                            else
                            {
                                ServiceHost.WriteLog(ResourceStrings.Get(9372));
                                service_State = EServiceState.eIdle;
                            }
                            break;

                        //Send the port configuration at the current baud rate
                        case ServiceEvents.ConfigurePortEvent:
                            if (service_State != EServiceState.eInitSerial)
                                break;

                            // Stays in eInitSerial and sends the port configuration at the rate
                            // that answered the version poll. Its ACK makes onGnssProtocol poll
                            // the port setup. cfgUart is built only the first time, with port 1
                            // and UBX input and output; later events only update its rate.
                            if (moduleIndex < usablePortNames.Count && baudIndex < baudRates.Count)
                            {
                                ServiceHost.WriteLog(ResourceStrings.Get(9415));
                                StartUbxDecoder();
                                connectState = EConnectState.eRequest_CFG_PRT;
                                if (cfgUart == null)
                                {
                                    cfgUart = new UBX_CFG_PRT();
                                    cfgUart.portID = 1;
                                    cfgUart.txReady = 0;
                                    cfgUart.mode = 0x8C0;
                                    cfgUart.baudRate = (uint)baudRates[baudIndex];
                                    cfgUart.inProtoMask = UBX.CFG_PRT_inUBX;
                                    cfgUart.outProtoMask = UBX.CFG_PRT_outUBX;
                                    cfgUart.flags = 0;
                                }
                                // retryCfg restarts at 0, which allows five resends after timeouts
                                // before the port is abandoned.
                                retryCfg = 0;
                                cfgUart.baudRate = (uint)baudRates[baudIndex];
                                ServiceHost.WriteLog(string.Format(ResourceStrings.Get(8991), cfgUart.baudRate));
                                GnssModuleWrite(cfgUart, 1000);
                                ResetUbxDecoder();
                            }
                            else
                            {
                                ServiceHost.WriteLog(ResourceStrings.Get(9034));
                                service_State = EServiceState.eIdle;
                            }
                            break;

                        //Reopen the port at 115200 after the module switched its baud rate
                        case ServiceEvents.SwitchBaudEvent:
                            // Only the eCfgSerial state, set by the eSwitchSerial timeout handler,
                            // acts on this event.
                            if (service_State != EServiceState.eCfgSerial)
                                break;

                            if (moduleIndex < usablePortNames.Count && baudIndex < baudRates.Count)
                            {
                                ServiceHost.WriteLog(string.Format(ResourceStrings.Get(9140), usablePortNames[moduleIndex], UBX_BAUD_RATE));
                                // Reopens at 115200 after the eSwitchSerial timeout handler closed
                                // the port, then polls port 1. The reply and its ACK go through
                                // the same 115200 check in onGnssProtocol, which either starts
                                // message configuration or switches again.
                                if (GnssModuleConnect(usablePortNames[moduleIndex], UBX_BAUD_RATE))
                                {
                                    StartUbxDecoder();
                                    connectState = EConnectState.eRequest_CFG_PRT;
                                    GnssModuleWrite(new UBX_CFG_PRT_PollPort(1), 1000);
                                }
                                else
                                {
                                    ServiceHost.WriteLog(ResourceStrings.Get(9205));
                                    // A failed reopen moves on to the next rate or port.
                                    ProbeNextPort(false);
                                }
                            }
                            else
                            {
                                ServiceHost.WriteLog(ResourceStrings.Get(8765));
                                service_State = EServiceState.eIdle;
                            }
                            break;

                        //Drive the module setup state machine
                        case ServiceEvents.PacketReceivedEvent:
                            // Packets queued before a state change may be handled after it;
                            // outside the setup states they are dropped.
                            if (service_State == EServiceState.eInitSerial
                                || service_State == EServiceState.eSwitchSerial
                                || service_State == EServiceState.eCfgSerial)
                            {
                                UBX_Packet ubx_pkt = (UBX_Packet)queueEvent.GetData();
                                onGnssProtocol(ubx_pkt);
                            }
                            break;

                        //No response to a sent command
                        case ServiceEvents.AckReceivedEvent:
                            {
                                // Despite the name, this event means a response timer expired
                                // without the expected reply. Its data is the ID of the packet
                                // that started the timer.
                                uint rxCmdId = (uint)queueEvent.GetData();
                                if (bLogUbxMsg)
                                    ServiceHost.WriteLog(string.Format(ResourceStrings.Get(8811), service_State, rxCmdId));

                                switch (service_State)
                                {
                                    case EServiceState.eInitSerial:
                                        // The port configuration and the version poll are each
                                        // resent up to five times; the sixth timeout closes the
                                        // port and moves on. Timeouts for other IDs are only
                                        // logged.
                                        if (rxCmdId == MSG_CFG_PRT)
                                        {
                                            retryCfg++;
                                            if (retryCfg > 5)
                                            {
                                                ServiceHost.WriteLog(string.Format(ResourceStrings.Get(8893)));
                                                GnssModuleDisconnect();
                                                ProbeNextPort(false);
                                            }
                                            else
                                            {
                                                cfgUart.baudRate = (uint)baudRates[baudIndex];
                                                ServiceHost.WriteLog(string.Format(ResourceStrings.Get(8482), cfgUart.baudRate));
                                                GnssModuleWrite(cfgUart, 1000);
                                                ResetUbxDecoder();
                                            }
                                        }
                                        else if (rxCmdId == MSG_MON_VER)
                                        {
                                            monVerRetry++;
                                            if (monVerRetry > 5)
                                            {
                                                ServiceHost.WriteLog(string.Format(ResourceStrings.Get(8893)));
                                                GnssModuleDisconnect();
                                                ProbeNextPort(false);
                                            }
                                            else
                                            {
                                                ServiceHost.WriteLog(string.Format(ResourceStrings.Get(8959), monVerRetry));
                                                GnssModuleWrite(new UBX_MON_VER_Poll(), 500);
                                            }
                                        }
                                        break;

                                    // No reply arrived in time after the rate switch, so the port
                                    // is closed and reopened at 115200 through SwitchBaudEvent.
                                    case EServiceState.eSwitchSerial:
                                        //The module switched its baud rate, reopen the port
                                        ServiceHost.WriteLog(string.Format(ResourceStrings.Get(8572)));
                                        GnssModuleDisconnect();
                                        service_State = EServiceState.eCfgSerial;
                                        EventPostToQueue(ServiceEvents.SwitchBaudEvent);
                                        break;

                                    // No answer to the port poll at 115200: the next port or rate
                                    // is probed.
                                    case EServiceState.eCfgSerial:
                                        if (rxCmdId == MSG_CFG_PRT)
                                        {
                                            ServiceHost.WriteLog(string.Format(ResourceStrings.Get(8893)));
                                            GnssModuleDisconnect();
                                            ProbeNextPort(false);
                                        }
                                        break;
                                }
                            }
                            break;

                        default:
                            break;
                    }
                }
                catch (Exception exc)
                {
                    ServiceHost.WriteLog(ResourceStrings.Get(8629) + exc.Message);
                }
            }

            ReleaseRunningEvent();
            ReleaseSyncObjects();
            ServiceHost.WriteLog(ResourceStrings.Get(8660));
        }

        /// <summary>
        /// Only stops and clears the field; when no timer exists it just clears it.
        /// </summary>
        private void StopRetryTimer()
        {
            if (tmTimeout != null)
                tmTimeout.Stop();
            tmTimeout = null;
        }

        /// <summary>
        /// Called from the worker thread and from the timer callbacks in PacketSendContext.
        /// </summary>
        private void StopResponseTimer()
        {
            if (tmResponse != null)
                tmResponse.Stop();
            tmResponse = null;
        }

        /// <summary>
        /// Stops both timers. The running event is released separately by ReleaseRunningEvent.
        /// </summary>
        private void ReleaseSyncObjects()
        {
            StopRetryTimer();
            StopResponseTimer();
        }

        /// <summary>
        /// Moves to the next rate, and after the last rate to the next port, then posts
        /// ProbeNextPortEvent. After the last port it goes idle without posting. Example with rates
        /// 9600, 115200, 38400 and ports COM3 and COM5: a restart probes COM3 at 9600. Failures
        /// step through COM3 at 115200 and 38400, then COM5 at 9600, and after COM5 at 38400 the
        /// state becomes idle.
        /// </summary>
        private void ProbeNextPort(bool restart = false)
        {
            // The probe handler only acts in the init state, whichever setup state this comes from.
            service_State = EServiceState.eInitSerial;
            if (restart)
            {
                baudIndex = -1;
                moduleIndex = 0;
            }

            //Next baud rate, then next port
            baudIndex++;
            if (baudIndex >= baudRates.Count)
            {
                baudIndex = 0;
                moduleIndex++;
                if (moduleIndex >= usablePortNames.Count)
                {
                    ServiceHost.WriteLog(ResourceStrings.Get(8690));
                    service_State = EServiceState.eIdle;
                }
            }

            if (service_State != EServiceState.eIdle)
                EventPostToQueue(ServiceEvents.ProbeNextPortEvent);
        }

        /// <summary>
        /// Creates a system-wide named manual-reset event, initially unset, that grants all
        /// authenticated users full control. If an event with that name already exists, it is
        /// opened instead, and the security given here is not applied.
        /// </summary>
        private void CreateSyncObjects()
        {
            EventWaitHandleAccessRule rule = new EventWaitHandleAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null), EventWaitHandleRights.FullControl, AccessControlType.Allow);
            EventWaitHandleSecurity security = new EventWaitHandleSecurity();
            security.AddAccessRule(rule);
            bool createdNew;
            service_IsRunningEvent = new EventWaitHandle(false, EventResetMode.ManualReset, ResourceStrings.Get(8199), out createdNew, security);
        }

        /// <summary>
        /// The field is set to null, so a second call does nothing.
        /// </summary>
        private void ReleaseRunningEvent()
        {
            if (service_IsRunningEvent != null)
            {
                service_IsRunningEvent.Close();
                service_IsRunningEvent.Dispose();
            }
            service_IsRunningEvent = null;
        }

        /// <summary>
        /// Logs and queues DriverConnectedEvent so the work happens on the worker thread.
        /// OpenLocationService also calls this directly.
        /// </summary>
        public void onGNSSDrvrConnectionEvent(LocationService.ConnectionEventArgs e)
        {
            ServiceHost.LogWithCode(e.moduleBayIndex, ResourceStrings.Get(8253));
            EventPostToQueueWithData(ServiceEvents.DriverConnectedEvent, e);
        }

        /// <summary>
        /// Queues DriverDisconnectedEvent, whose handler closes the port and returns to idle.
        /// </summary>
        public void onGNSSDrvrDisconnectionEvent(LocationService.ConnectionEventArgs e)
        {
            ServiceHost.LogWithCode(e.moduleBayIndex, ResourceStrings.Get(8277));
            EventPostToQueueWithData(ServiceEvents.DriverDisconnectedEvent, e);
        }

        /// <summary>
        /// Enumerates the devices of one class with the device installer functions and reports
        /// whether any has a hardware ID equal to the expected string. The property is read as
        /// UTF-16 into 256 bytes and trailing NUL characters are trimmed, so the comparison is
        /// exact against an ID list holding one entry. The loop stops at the first match or when no
        /// device remains, and the list is destroyed in finally.
        /// </summary>
        private bool FindDeviceDriver()
        {
            bool found = false;
            IntPtr devInfo = NativeDeviceApi.InvalidHandleValue;
            try
            {
                Guid classGuid = new Guid(ResourceStrings.Get(8304));
                string hardwareId = ResourceStrings.Get(8347);
                devInfo = NativeDeviceApi.GetClassDevices(ref classGuid, IntPtr.Zero, IntPtr.Zero, NativeDeviceApi.DeviceClassFlags.AllClasses | NativeDeviceApi.DeviceClassFlags.DeviceInterface);
                if (devInfo != NativeDeviceApi.InvalidHandleValue)
                {
                    bool done = false;
                    uint index = 0;
                    while (!done)
                    {
                        NativeDeviceApi.DeviceInfoData deviceData = default(NativeDeviceApi.DeviceInfoData);
                        // The structure size has to be set before each enumeration call.
                        deviceData.Size = Marshal.SizeOf<NativeDeviceApi.DeviceInfoData>(deviceData);
                        if (NativeDeviceApi.EnumDeviceInfo(devInfo, index, ref deviceData))
                        {
                            byte[] buffer = new byte[256];
                            int requiredSize = 0;
                            int propertyType;
                            if (NativeDeviceApi.GetDeviceRegistryProperty(devInfo, ref deviceData, NativeDeviceApi.DevicePropertyKind.HardwareId, out propertyType, buffer, 256u, out requiredSize)
                                && Encoding.Unicode.GetString(buffer).Trim('\0') == hardwareId)
                            {
                                found = true;
                                done = true;
                            }
                        }
                        else
                            done = true;
                        index++;
                    }
                }
            }
            finally
            {
                if (devInfo != IntPtr.Zero && devInfo != NativeDeviceApi.InvalidHandleValue)
                    NativeDeviceApi.DestroyDeviceInfoList(devInfo);
            }

            ServiceHost.WriteLog(string.Format(ResourceStrings.Get(8333), found ? ResourceStrings.Get(12105) : ResourceStrings.Get(12103)));
            return found;
        }

        /// <summary>
        /// Checks for the driver by opening a fixed path for read and write with no sharing, and
        /// closes the handle at once. It returns false both when the path is missing and when the
        /// open fails for any other reason, such as another handle being open.
        /// </summary>
        private bool DriverFileExists()
        {
            bool exists = false;
            string fileName = ResourceStrings.Get(8401);
            try
            {
                SafeFileHandle hFile = CreateFileW(fileName, FileAccess.ReadWrite, FileShare.None, IntPtr.Zero, FileMode.Open, 0, IntPtr.Zero);
                if (!hFile.IsInvalid)
                {
                    hFile.Close();
                    exists = true;
                }
            }
            catch (InvalidOperationException)
            {
                ServiceHost.WriteLog(ResourceStrings.Get(8395));
            }

            ServiceHost.WriteLog(string.Format(ResourceStrings.Get(16147), exists ? ResourceStrings.Get(12105) : ResourceStrings.Get(12103)));
            return exists;
        }

        /// <summary>
        /// Stops the named service unless it is already stopped or stopping, waiting up to 5
        /// seconds. Failures and timeouts are logged. The result is taken from the status after the
        /// attempt, so a service that was already stopped returns true.
        /// </summary>
        private bool StopDriverService()
        {
            bool stopped = false;
            ServiceHost.WriteLog(ResourceStrings.Get(16183));

            ServiceController controller = new ServiceController(ResourceStrings.Get(16173));
            ServiceControllerStatus status = controller.Status;
            if (status != ServiceControllerStatus.Stopped && controller.Status != ServiceControllerStatus.StopPending)
            {
                try
                {
                    controller.Stop();
                    controller.WaitForStatus(ServiceControllerStatus.Stopped, new TimeSpan(0, 0, 5));
                }
                catch (InvalidOperationException)
                {
                    ServiceHost.WriteLog(ResourceStrings.Get(16215));
                }
                catch (System.TimeoutException)
                {
                    ServiceHost.WriteLog(ResourceStrings.Get(16215));
                }
            }
            else
                ServiceHost.WriteLog(string.Format(ResourceStrings.Get(16230), controller.Status));

            stopped = controller.Status == ServiceControllerStatus.Stopped;
            ServiceHost.WriteLog(string.Format(ResourceStrings.Get(16305), stopped ? ResourceStrings.Get(16346) : ResourceStrings.Get(16339)));
            return stopped;
        }

        /// <summary>
        /// Starts the same service if it is stopped or stop-pending, waiting up to 5 seconds for
        /// Running. The result is the status afterwards. At shutdown it is called only after
        /// StopDriverService succeeded.
        /// </summary>
        private bool StartDriverService()
        {
            bool running = false;
            ServiceHost.WriteLog(ResourceStrings.Get(16323));

            ServiceController controller = new ServiceController(ResourceStrings.Get(16173));
            ServiceControllerStatus status = controller.Status;
            if (status == ServiceControllerStatus.Stopped || controller.Status == ServiceControllerStatus.StopPending)
            {
                try
                {
                    controller.Start();
                    controller.WaitForStatus(ServiceControllerStatus.Running, new TimeSpan(0, 0, 5));
                }
                catch (InvalidOperationException)
                {
                    ServiceHost.WriteLog(ResourceStrings.Get(16382));
                }
                catch (System.TimeoutException)
                {
                    ServiceHost.WriteLog(ResourceStrings.Get(16382));
                }
            }
            else
                ServiceHost.WriteLog(string.Format(ResourceStrings.Get(15886), controller.Status));

            running = controller.Status == ServiceControllerStatus.Running;
            ServiceHost.WriteLog(string.Format(ResourceStrings.Get(15966), running ? ResourceStrings.Get(16346) : ResourceStrings.Get(16339)));
            return running;
        }

        /// <summary>
        /// Enables or disables every device of the class whose hardware ID matches, by setting
        /// property change parameters and calling the class installer. Unlike FindDeviceDriver, the
        /// loop does not stop at a match, so all matching devices are changed, and the result is
        /// true if any change succeeded.
        /// </summary>
        private bool SetDeviceEnabled(bool enable)
        {
            bool result = false;
            IntPtr devInfo = NativeDeviceApi.InvalidHandleValue;
            ServiceHost.WriteLog(ResourceStrings.Get(15993));
            try
            {
                Guid classGuid = new Guid(ResourceStrings.Get(8304));
                string hardwareId = ResourceStrings.Get(8347);
                devInfo = NativeDeviceApi.GetClassDevices(ref classGuid, IntPtr.Zero, IntPtr.Zero, NativeDeviceApi.DeviceClassFlags.AllClasses | NativeDeviceApi.DeviceClassFlags.DeviceInterface);
                if (devInfo != NativeDeviceApi.InvalidHandleValue)
                {
                    bool done = false;
                    uint index = 0;
                    while (!done)
                    {
                        NativeDeviceApi.DeviceInfoData deviceData = default(NativeDeviceApi.DeviceInfoData);
                        deviceData.Size = Marshal.SizeOf<NativeDeviceApi.DeviceInfoData>(deviceData);
                        if (NativeDeviceApi.EnumDeviceInfo(devInfo, index, ref deviceData))
                        {
                            byte[] buffer = new byte[256];
                            int requiredSize = 0;
                            int propertyType;
                            if (NativeDeviceApi.GetDeviceRegistryProperty(devInfo, ref deviceData, NativeDeviceApi.DevicePropertyKind.HardwareId, out propertyType, buffer, 256u, out requiredSize)
                                && Encoding.Unicode.GetString(buffer).Trim('\0') == hardwareId)
                            {
                                ServiceHost.WriteLog(ResourceStrings.Get(16021));
                                NativeDeviceApi.PropertyChangeData change = default(NativeDeviceApi.PropertyChangeData);
                                // The header holds its own size, while SetClassInstallParams
                                // receives the size of the whole structure.
                                change.Header.Size = Marshal.SizeOf<NativeDeviceApi.DeviceInfoHeader>(change.Header);
                                change.Header.InstallFunction = DIF_PROPERTYCHANGE;
                                change.HwProfile = 0;
                                change.Scope = DICS_FLAG_GLOBAL;
                                change.StateChange = enable ? DICS_ENABLE : DICS_DISABLE;

                                ServiceHost.WriteLog(ResourceStrings.Get(16058));
                                if (NativeDeviceApi.SetClassInstallParams(devInfo, ref deviceData, ref change.Header, (uint)Marshal.SizeOf<NativeDeviceApi.PropertyChangeData>(change)))
                                {
                                    ServiceHost.WriteLog(ResourceStrings.Get(16115));
                                    if (NativeDeviceApi.CallClassInstaller(DIF_PROPERTYCHANGE, devInfo, ref deviceData))
                                    {
                                        ServiceHost.WriteLog(ResourceStrings.Get(15621));
                                        result = true;
                                    }
                                    else
                                        ServiceHost.WriteLog(string.Format(ResourceStrings.Get(15700), Marshal.GetLastWin32Error()));
                                }
                            }
                        }
                        else
                            done = true;
                        index++;
                    }
                }
            }
            finally
            {
                if (devInfo != IntPtr.Zero && devInfo != NativeDeviceApi.InvalidHandleValue)
                    NativeDeviceApi.DestroyDeviceInfoList(devInfo);
            }

            ServiceHost.WriteLog(string.Format(ResourceStrings.Get(15765), result ? ResourceStrings.Get(12105) : ResourceStrings.Get(12103)));
            return result;
        }

        /// <summary>
        /// Start is not called again while the decoder runs, so a byte equal to the sync value
        /// inside a frame leaves that frame in progress.
        /// </summary>
        private void StartUbxDecoder()
        {
            if (ubxDecoder != null && !ubxDecoder.Started())
                ubxDecoder.Start();
        }

        /// <summary>
        /// Called after each frame and after each command is written, so decoding of the reply
        /// starts from the initial state.
        /// </summary>
        private void ResetUbxDecoder()
        {
            if (ubxDecoder != null)
                ubxDecoder.Reset();
        }

        private bool IsUbxDecoderStarted()
        {
            return ubxDecoder != null && ubxDecoder.Started();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Sets the service name from the resource table and enables pause/continue and shutdown
        /// notifications.
        /// </summary>
        private void InitializeComponent()
        {
            components = new Container();
            CanPauseAndContinue = true;
            CanShutdown = true;
            ServiceName = ResourceStrings.Get(11303);
        }

        /// <summary>
        /// Ties a sent packet to its response timer callbacks, so a timeout can report which packet
        /// went unanswered.
        /// </summary>
        private sealed class PacketSendContext
        {
            public PrivoLor service;
            public UBX_Packet packet;

            internal void ReleaseResponseTimer()
            {
                service.StopResponseTimer();
            }

            internal void NotifyAckTimeout()
            {
                service.StopResponseTimer();
                service.EventPostToQueueWithData(ServiceEvents.AckReceivedEvent, packet.ID);
            }
        }

        /// <summary>
        /// Event IDs used on the queue, numbered in groups: service control, setup steps, driver
        /// events, and packet and data events.
        /// </summary>
        private static class ServiceEvents
        {
            public const int StartupEvent = 0;
            public const int ShutdownEvent = 1;
            public const int RetryStartEvent = 2;
            public const int ReservedEvent = 10;
            public const int ProbeNextPortEvent = 11;
            public const int ConfigurePortEvent = 12;
            public const int SwitchBaudEvent = 13;
            public const int DriverConnectedEvent = 20;
            public const int DriverDisconnectedEvent = 21;
            public const int PacketReceivedEvent = 30;
            public const int AckReceivedEvent = 31;
            public const int SerialDataEvent = 32;
        }

        /// <summary>
        /// One port found in the registry. PortIndex is also its key in the candidate dictionary.
        /// </summary>
        private struct PortCandidate
        {
            public string PortName;
            public string PortDescription;
            public int PortIndex;
        }
    }
}
