using System;
using System.Linq;
using System.Threading;
using IMOview.IO;
using IMOview.Util;

namespace IMOview {
    /// <summary>
    /// Single shared connection to the device; state changes and transport access go through
    /// 'locker'.
    /// </summary>
    public class IMOunit
    {
        public event LogHandler Logging
        {
            add
            {
                logger.Logging += value;
            }
            remove
            {
                logger.Logging -= value;
            }
        }
        Logger logger = new Logger();

        public static IMOunit Instance
        {
            get { return staticUnit; }
        }
        /// <summary>
        /// Created eagerly, so the private constructor runs once per AppDomain.
        /// </summary>
        static IMOunit staticUnit = new IMOunit();

        object locker = new Object();
        UssimoTransport transport;
        StreamAdapter streamAdapter;
        bool timeoutAdjusted;

        private IMOunit()
        {
            logger.Source = this;

            streamLogHandler = new LogHandler(Stream_Logging);
            transportLogHandler = new LogHandler(Transport_Logging);
        }

        #region ConnectionState
        public event Action<ConnectionState> ConnectionStateChanged;

        void SetConnectionState(ConnectionState value) {
            // Listeners and the log only see real transitions; setting the same state twice is
            // silent.
            if(connectionState != value) {
                connectionState = value;
                logger.Log(value.ToString());
                // Raised on whichever thread changed the state, including ThreadPool threads from
                // Open and Close.
                if(ConnectionStateChanged != null) ConnectionStateChanged(value);
            }
        }

        public ConnectionState ConnectionState
        {
            get { return connectionState; }
        }
        ConnectionState connectionState;
        #endregion
        #region Location
        public string Location
        {
            get { return location; }
            set { lock(locker) location = value; }
        }
        string location;
        #endregion

        public bool IsSerialGateway {get; set;}

        LogHandler streamLogHandler;
        LogHandler transportLogHandler;

        public void Open(Action success, Action<Exception> failure)
        {
            try
            {
                StreamAdapter stream;
                lock(locker)
                {
                    // Open is only legal from Disconnected; a second Open while Connecting or
                    // Connected throws, which the outer catch turns into a failure callback.
                    if(connectionState != ConnectionState.Disconnected)
                        throw new InvalidOperationException("Not disconnected.");

                    if(string.IsNullOrEmpty(location))
                        throw new InvalidOperationException("'Location' not set.");

                    // Reset so the first line from the new connection lifts the read timeout
                    // again.
                    timeoutAdjusted = false;

                    // try to parse location
                    if(!location.Contains(':') && location.StartsWith("COM", StringComparison.OrdinalIgnoreCase))
                        stream = new SerialStream(location);
                    else
                    {
                        // parse TCP
                        var locationParts = location.Split(':');
                        int port;
                        // Exactly one colon is required, e.g. "host:5000" gives port 5000;
                        // "a:b:5000" or a non-numeric port is rejected.
                        if(locationParts.Length != 2 || !int.TryParse(locationParts[1], out port))
                            throw new InvalidOperationException("'Location' is not in form 'host:port' or 'COMx'");

                        stream = new TcpStream(locationParts[0], port);
                    }

                    SetConnectionState(ConnectionState.Connecting);
                    streamAdapter = stream; // stored so we can unsubscribe from StreamAdapter.Logging when closed
                    //^ note: if we don't do this and StreamAdapter.Logging referes to this.Logging,
                    //^       there's a race condition: queued work items call this.Logging implicitly when logging which prevents automatic collection
                    stream.Logging += streamLogHandler;
                }

                // Opening can block on a slow device or network, so it runs off the caller's
                // thread; success or failure is reported through the callbacks.
                ThreadPooling.QueueUserWorkItem(()=> {
                    try {
                        stream.Open();
                        // Five-second timeout applies only until the first line arrives;
                        // Transport_LineArrived then switches it to infinite.
                        stream.ReadTimeout = 5000;
                        var transport = new UssimoTransport(stream);
                        lock(locker) {
                            this.transport = transport;
                            transport.Logging += transportLogHandler;
                            transport.LineArrived += Transport_LineArrived;
                            transport.Closed += Transport_Closed;
                            // Handlers are attached before Start so no early line or close is
                            // missed.
                            transport.Start();

                            SetConnectionState(ConnectionState.Connected);
                            success();
                        }
                    }
                    catch(Exception exc) {
                        // Any failure while opening returns to Disconnected and detaches log
                        // handlers so the stream and transport don't keep this instance reachable.
                        lock(locker) {
                            SetConnectionState(ConnectionState.Disconnected);
                            Statics.SafelyDispose(stream, transport);
                            stream.Logging -= streamLogHandler; // required for similar reasons as described in this.Open()
                            if(transport != null) {
                                transport.Logging -= transportLogHandler; // ditto
                            }
                            failure(exc);
                        }
                    }
                });
            }
            catch(Exception exc)
            {
                // Validation errors thrown inside the lock are reported through the same failure
                // callback as asynchronous ones.
                failure(exc);
            }
        }
        void Stream_Logging(LogItem logItem) { logItem.AddParent("Stream"); logger.Log(logItem); }
        void Transport_Logging(LogItem logItem) { logItem.AddParent("Transport"); logger.Log(logItem); }
        void Transport_Closed(Exception exc)
        {
            // Runs on the transport's thread; under 'locker', and cleans up before Disconnected is
            // raised, so an Open that follows at once keeps its new stream and transport.
            lock(locker) {
                if(streamAdapter != null) streamAdapter.Logging -= streamLogHandler;
                Statics.SafelyDispose(transport, streamAdapter);
                SetConnectionState(ConnectionState.Disconnected);
            }
        }

        void Transport_LineArrived(DateTime timestamp, string line) {
            // Only the first line of each connection changes the timeout.
            if(!timeoutAdjusted) {
                logger.Log("ReadTimeoutAdjusted", "Adjusted to Infinity");
                streamAdapter.ReadTimeout = Timeout.Infinite; // if we don't do this, the device will time out before printing the welcome message
                timeoutAdjusted = true;
            }

            // The name stands before the first colon; a missing or unreadable field throws before
            // any property is set (ExecuteSynchronously traces it and the connection stays open).
            int colon = line.IndexOf(':');
            if(colon < 0) return;
            var fields = new StringSplitter(line.Substring(colon + 1), ',');
            switch(line.Substring(0, colon)) {
                case "FIRMWARE":
                    string newVersion = fields.ReadNext(), newSerialNumber = fields.ReadNext(), newBuildDate = fields.ReadNext();
                    Version = newVersion;
                    SerialNumber = newSerialNumber;
                    BuildDate = newBuildDate;
                    break;
                case "STATUS":
                    long newClock = long.Parse(fields.ReadNext());
                    string auto = fields.ReadNext();
                    if(auto != "ON" && auto != "OFF")
                        throw new FormatException("AutoInt is neither ON nor OFF: " + auto);
                    int[] values = new int[5];
                    for(int i = 0; i < values.Length; i++)
                        values[i] = int.Parse(fields.ReadNext());
                    Clock = newClock;
                    AutoInt = auto == "ON";
                    IntTime = values[0];
                    ManualIntTime = values[1];
                    LBThreshold = values[2];
                    UBThreshold = values[3];
                    IdealThreshold = values[4];
                    break;
            }
        }

        public void Close()
        {
            lock(locker)
            {
                // Close is only legal when Connected; Connecting or Disconnecting throws.
                if(connectionState != ConnectionState.Connected)
                    throw new InvalidOperationException("Not connected.");

                SetConnectionState(ConnectionState.Disconnecting);
                Action work = ()=> {
                    // Errors from disposing are swallowed so the state still reaches Disconnected.
                    Statics.SafelyCall(()=> {
                        transport.Dispose(); // this closes the stream but doesn't lock
                    });

                    // Closed has usually set Disconnected already, and an Open may have followed.
                    lock(locker)
                        if(connectionState == ConnectionState.Disconnecting)
                            SetConnectionState(ConnectionState.Disconnected);
                };
                ThreadPooling.QueueUserWorkItem(work);  // don't lock transport by requesting this on the caller thread
            }
        }
                
        /// <summary>Fires when the value of 'Clock' changes. This event is raised on a ThreadPool thread.</summary>
        public event Action<long> ClockChanged;

        /// <summary>Gets the last-known value of the IMO device's clock in milliseconds.</summary>
        public long Clock
        {
            get { return clock; }
            private set
            {
                // Equal values raise no event, so listeners only see changes.
                if(clock == value) return;

                clock = value;

                if(ClockChanged != null) ClockChanged(value);
            }
        }
        long clock;

        /// <summary>Fires when the 'Version' property changes. This event is raised on a ThreadPool thread.</summary>
        public Action<string> VersionChanged;

        /// <summary>Gets the version number string of the firmware loaded to the IMO device.</summary>
        public string Version
        {
            get { return version; }
            private set
            {
                if(value == version) return;

                version = value;

                if(VersionChanged != null) VersionChanged(value);
            }
        }
        string version;

        /// <summary>Fires when the value of the 'SerialNumber' property changes. This event is raised on a ThreadPool thread.</summary>
        public Action<string> SerialNumberChanged;

        /// <summary>Gets the serial number of the IMO device.</summary>
        public string SerialNumber
        {
            get { return serialNumber; }
            private set
            {
                if(value == serialNumber) return;

                serialNumber = value;

                if(SerialNumberChanged != null) SerialNumberChanged(value);
            }
        }
        string serialNumber;

        /// <summary>Fires when the value of the 'BuildDate' property changes. This event is raised on a ThreadPool thread.</summary>
        public Action<string> BuildDateChanged;

        /// <summary>Gets the date and time of the build of the firmware loaded to the IMO device.</summary>
        public string BuildDate
        {
            get { return buildDate; }
            private set
            {
                if(value == buildDate) return;

                buildDate = value;

                if(BuildDateChanged != null) BuildDateChanged(value);
            }
        }
        string buildDate;

        /// <summary>Requests the firmware information from the IMO device. The version, serial number, and build date are
        /// updated after the response is received.</summary>
        public void RequestFirmwareInfo() {
            lock(locker) {
                logger.Log("RequestFirmwareInfo");
                // The reply arrives later as a line; Version, SerialNumber and BuildDate are not
                // updated here.
                transport.WriteLine("FIRMWARE");
            }
        }

        public void RequestStatus()
        {
            lock(locker)
            {
                logger.Log("RequestStatus");
                transport.WriteLine("STATUS");
            }
        }

        /// <summary>Fires when the value of the 'AutoInt' property changes. This event is raised on a ThreadPool thread.</summary>
        public event Action<bool?> AutoIntChanged;

        /// <summary>Gets the auto integration time state. Automatic integration time mode is enabled when 'AutoInt' is
        /// True. If it's False, the device is in manual integration time mode. If it's null, the device mode is unknown.</summary>
        public bool? AutoInt
        {
            get { return autoInt; }
            private set
            {
                if(autoInt == value) return;

                autoInt = value;
                if(AutoIntChanged != null) AutoIntChanged(value);
            }
        }
        bool? autoInt;

        /// <summary>Enables automatic integration time mode which changes the value of 'IntTime' as lighting conditions change.</summary>
        public void SetAutoInt()
        {
            // Writes without taking 'locker'; calling before Open completes uses a null transport.
            this.transport.WriteLine("AUTO INT TIME");
        }

        /// <summary>Fires when the value of the 'IntTime' property changes. This event is raised on a ThreadPool thread.</summary>
        public event Action<int?> IntTimeChanged;

        /// <summary>Gets the integration time of the current signal acquisition in milliseconds.</summary>
        public int? IntTime
        {
            get { return intTime; }
            private set
            {
                if(intTime == value) return;

                intTime = value;
                if(IntTimeChanged != null) IntTimeChanged(value);
            }
        }
        int? intTime;

        /// <summary>Fires when the value of the 'ManualIntTime' property changes. This event is raised on a ThreadPool thread.</summary>
        public event Action<int?> ManualIntTimeChanged;

        /// <summary>Gets the time in milliseconds (a value in [1-10000]) used to integrate the acquired signal that the IMO device reported last.</summary>
        public int? ManualIntTime
        {
            get { return manualIntTime; }
            private set
            {
                if(manualIntTime == value) return;

                manualIntTime = value;
                if(ManualIntTimeChanged != null) ManualIntTimeChanged(value);
            }
        }
        int? manualIntTime;

        /// <summary>Sets the time in milliseconds that the device will use to integrate acquired signal. To change 'IntTime'
        /// to be automatically optimized, use <see cref="SetAutoInt"/>.</summary>
        public void SetManualIntTime(int time)
        {
            // Value is sent as is, with no range check against the documented 1 to 10000.
            this.transport.WriteLine("INT TIME " + time);
        }

        /// <summary>Fires when the value of the 'LBThreshold' property changes. This event is raised on a ThreadPool thread.</summary>
        public event Action<int?> LBThresholdChanged;

        /// <summary>Gets the lower boundary of the ideal range of intensities for detected photons in arbitrary units [1-1023].</summary>
        public int? LBThreshold
        {
            get { return lbThreshold; }
            private set
            {
                if(lbThreshold == value) return;
                lbThreshold = value;
                if(LBThresholdChanged != null) LBThresholdChanged(value);
            }
        }
        int? lbThreshold;

        /// <summary>Fires when the value of the 'UBThreshold' property changes. This event is raised on a ThreadPool thread.</summary>
        public event Action<int?> UBThresholdChanged;

        /// <summary>Gets the upper boundary of the ideal range of intensities for detected photons in arbitrary units [3-1023].</summary>
        public int? UBThreshold
        {
            get { return ubThreshold; }
            private set
            {
                if(ubThreshold == value) return;
                ubThreshold = value;
                if(UBThresholdChanged != null) UBThresholdChanged(value);
            }
        }
        int? ubThreshold;

        /// <summary>Fires when the value of the 'IdealThreshold' property changes. This event is raised on a ThreadPool thread.</summary>
        public event Action<int?> IdealThresholdChanged;

        /// <summary>Gets the Up Limit + 2/3 of the difference between Up Limit and Low Limit, the recommended signal
        /// intensity for all detected photons that will be transmitted.</summary>
        public int? IdealThreshold
        {
            get { return idealThreshold; }
            private set
            {
                if(idealThreshold == value) return;
                idealThreshold = value;
                if(IdealThresholdChanged != null) IdealThresholdChanged(value);
            }
        }
        int? idealThreshold;

        /// <summary>Sets the range of intensities (in arbitrary units) for photons sampled by the IMO device.</summary>
        /// <param name="lower">A value in the range [1-1021].</param>
        /// <param name="upper">A value in the range [3-1023].</param>
        /// <remarks>The upper limit must be greater than the lower limit for the device to accept the new bounds.</remarks>
        public void SetThresholds(int lower, int upper)
        {
            // Lower bound is sent before upper, with no check that upper exceeds lower; per the
            // remarks the device rejects bounds that are out of order.
            transport.WriteLine("LB " + lower);
            transport.WriteLine("UB " + upper);
        }

        /// <summary>Stores some device settings in the EEPROM which will be applied when the device is re-powered. The 
        /// settings persisted are: AUTO INT; INT TIME; LB, UB; ECHO.</summary>
        public void SaveToEEPROM()
        {
            transport.WriteLine("SAVE");
        }

        class Callback<T>
        {
            public T Function { get; set; }
        }

        class Signal
        {
            public bool Signaled { get; set; }

            /// <summary>
            /// Returns true only on the first call; caller must hold the monitor on this instance,
            /// since PulseAll requires it.
            /// </summary>
            public bool TrySignal()
            {
                if(Signaled) return false;
                Signaled = true;
                Monitor.PulseAll(this);
                return true;
            }
        }
    }
}
