using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using IMOview.Util;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IMOview.Tests {
    /// <summary>IMOunit is one shared instance: these tests run one at a time, each leaving it Disconnected.</summary>
    public class IMOunitTests : IDisposable
    {
        static IMOunit unit = IMOunit.Instance;
        static List<ConnectionState> states = new List<ConnectionState>();
        static List<LogItem> log = new List<LogItem>();
        static List<string> changes = new List<string>();

        /// <summary>
        /// Static so the handlers are added once: xUnit builds a new instance for every test, and
        /// an instance constructor would stack another set of handlers each time.
        /// </summary>
        static IMOunitTests()
        {
            unit.ConnectionStateChanged += value => { lock(states) states.Add(value); };
            unit.Logging += logItem => { lock(log) log.Add(logItem); };
            // Records name=value through string concatenation, so an int 70 gives
            // IdealThreshold=70 and a bool gives True or False.
            Action<string, object> changed = (name, value) => { lock(changes) changes.Add(name + "=" + value); };
            unit.VersionChanged += value => changed("Version", value);
            unit.SerialNumberChanged += value => changed("SerialNumber", value);
            unit.BuildDateChanged += value => changed("BuildDate", value);
            unit.ClockChanged += value => changed("Clock", value);
            unit.AutoIntChanged += value => changed("AutoInt", value);
            unit.IntTimeChanged += value => changed("IntTime", value);
            unit.ManualIntTimeChanged += value => changed("ManualIntTime", value);
            unit.LBThresholdChanged += value => changed("LBThreshold", value);
            unit.UBThresholdChanged += value => changed("UBThreshold", value);
            unit.IdealThresholdChanged += value => changed("IdealThreshold", value);
        }

        public IMOunitTests()
        {
            lock(states) states.Clear();
            lock(log) log.Clear();
            lock(changes) changes.Clear();
        }

        public void Dispose()
        {
            // The peer's end may reach the unit between the check and Close.
            if(unit.ConnectionState == ConnectionState.Connected)
                try { unit.Close(); } catch(InvalidOperationException) { }
            WaitFor(() => unit.ConnectionState == ConnectionState.Disconnected);
        }

        static void WaitFor(Func<bool> condition, int milliseconds = 10000)
        {
            // SpinUntil returns false on timeout, which Assert turns into a failure instead of a
            // hang.
            Assert.True(SpinWait.SpinUntil(condition, milliseconds));
        }

        static ConnectionState[] States() { lock(states) return states.ToArray(); }

        static bool Changed(string change) { lock(changes) return changes.Contains(change); }

        /// <summary>Opens as a caller does; returns the exception that reached 'failure', or null.</summary>
        static Exception Open(string location)
        {
            unit.Location = location;
            Exception error = null;
            var done = new ManualResetEventSlim();
            // error is written before done is set, so it is read only after the wait; 10 s without
            // either callback fails the test.
            unit.Open(done.Set, exc => { error = exc; done.Set(); });
            Assert.True(done.Wait(10000));
            return error;
        }

        /// <summary>Opens over TCP to a new peer and returns the peer, connected.</summary>
        static Peer Connect()
        {
            var peer = new Peer();
            Assert.Null(Open(peer.Location));
            // Open succeeds before Accept because the started listener queues the connection; the
            // peer takes it afterwards.
            peer.Accept();
            return peer;
        }

        [Fact]
        public void OpenAndCloseOverTcpPassThroughEachStateAndLogEachPart()
        {
            using(var peer = Connect()) {
                Assert.Equal(new[] { ConnectionState.Connecting, ConnectionState.Connected }, States());

                unit.Close();
                // State changes may come after Close returns, so the test waits for all four.
                WaitFor(() => States().Length == 4);
                Assert.Equal(new[] { ConnectionState.Disconnecting, ConnectionState.Disconnected }, States().Skip(2));
            }
            lock(log) {
                // The unit's own items carry no SourcePath, while those of its stream and
                // transport arrive with the paths Stream and Transport.
                Assert.Contains(log, item => item.SourcePath == null && item.Source == unit && item.Category == "Connected");
                Assert.Contains(log, item => item.SourcePath == "Stream" && item.Category == "Open");
                Assert.Contains(log, item => item.SourcePath == "Transport" && item.Category == "Start");
            }
        }

        [Fact]
        public void OpenRefusesThroughFailure()
        {
            // A missing location, one with two colons and one with a non-numeric port each reach
            // failure with InvalidOperationException; they raise no state change at all, as the
            // later check for exactly Connecting, Disconnected shows.
            foreach(string location in new[] { null, "a:b:5000", "localhost:x" }) {
                Assert.IsType<InvalidOperationException>(Open(location));
                Assert.Equal(ConnectionState.Disconnected, unit.ConnectionState);
            }

            string nothingListening;
            // Disposing the peer frees its port, so connecting there fails after Connecting has
            // been raised.
            using(var peer = new Peer()) nothingListening = peer.Location;
            Assert.NotNull(Open(nothingListening));
            Assert.Equal(new[] { ConnectionState.Connecting, ConnectionState.Disconnected }, States());

            using(var peer = new Peer()) {
                Assert.Null(Open(peer.Location));
                // A second Open while connected is refused through failure and leaves the
                // connection as it was.
                Assert.IsType<InvalidOperationException>(Open(peer.Location));
                Assert.Equal(ConnectionState.Connected, unit.ConnectionState);
            }
        }

        [Fact]
        public void PeerClosingTheConnectionEndsItAndACallerMayReopenAtOnce()
        {
            using(var peer = Connect()) {
                // The peer ending its side is enough for the unit to reach Disconnected, with no
                // Close.
                peer.Dispose();
                WaitFor(() => unit.ConnectionState == ConnectionState.Disconnected);
            }

            // Reopens from the Disconnected event, once after the peer ends and once after Close.
            foreach(bool byClose in new[] { false, true })
            using(var first = Connect())
            using(var second = new Peer()) {
                Exception error = null;
                var reopened = new ManualResetEventSlim();
                // Declared first so the lambda can name itself to unsubscribe; that makes it
                // reopen once, and not again on the Disconnected that the final Close raises.
                Action<ConnectionState> reopen = null;
                reopen = state => {
                    if(state != ConnectionState.Disconnected) return;
                    unit.ConnectionStateChanged -= reopen;
                    unit.Location = second.Location;
                    unit.Open(reopened.Set, exc => { error = exc; reopened.Set(); });
                };
                unit.ConnectionStateChanged += reopen;
                lock(states) states.Clear();
                if(byClose) unit.Close(); else first.Dispose();
                Assert.True(reopened.Wait(10000));
                Assert.Null(error);
                second.Accept();
                unit.RequestStatus();
                Assert.Equal("STATUS", second.ReadLine());
                // Close adds Disconnecting first: byClose gives Disconnecting, Disconnected,
                // Connecting, Connected, while a peer-ended connection starts at Disconnected.
                Assert.Equal((byClose ? new[] { ConnectionState.Disconnecting } : new ConnectionState[0])
                             .Concat(new[] { ConnectionState.Disconnected, ConnectionState.Connecting, ConnectionState.Connected }), States());
                unit.Close();
                WaitFor(() => unit.ConnectionState == ConnectionState.Disconnected);
            }
        }

        [Fact]
        public void NoLineWithinFiveSecondsEndsTheConnectionButTheFirstLineLiftsTheTimeout()
        {
            // Started before Connect, so the 4500 to 9000 ms range covers connecting plus the five
            // seconds without a line.
            var watch = Stopwatch.StartNew();
            using(var peer = Connect()) {
                WaitFor(() => unit.ConnectionState == ConnectionState.Disconnected);
                Assert.InRange(watch.ElapsedMilliseconds, 4500, 9000);
            }
            using(var peer = Connect()) {
                peer.Send("Welcome\r\n");
                // Six seconds is past the five-second limit, so staying Connected shows the line
                // lifted it.
                Thread.Sleep(6000);
                Assert.Equal(ConnectionState.Connected, unit.ConnectionState);
            }
        }

        [Fact]
        public void LogItemAddParentPrefixesThePathAndToStringLinesItUp()
        {
            var item = new LogItem { Timestamp = new DateTime(2026, 1, 2, 12, 4, 9, 250), Category = "Open", Message = "COM7" };
            item.AddParent("Serial");
            Assert.Equal("Serial", item.SourcePath);
            item.AddParent("Stream");
            Assert.Equal("Stream.Serial", item.SourcePath);
            // Here the time shows as hours, minutes, seconds and milliseconds, and the
            // 13-character path is followed by 22 spaces, then a space, the quoted category and
            // the message.
            Assert.Equal("12:04:09.250 Stream.Serial" + new string(' ', 22) + " \"Open\" COM7", item.ToString());
        }

        [Fact]
        public void ALineSplitOverTwoReadsArrivesWholeAndCrLfGivesNoEmptyLine()
        {
            using(var peer = Connect()) {
                peer.Send("FIRMWARE: 9.9-split, SN-SPLIT");
                // The pause makes the rest arrive in a separate read; a single LineArrived shows
                // the pieces were joined and the CRLF ended one line.
                Thread.Sleep(300);
                peer.Send(", 2026-12-13 10:00:00\r\n");
                WaitFor(() => unit.BuildDate == "2026-12-13 10:00:00");
                Assert.Equal("9.9-split", unit.Version);
                Assert.Equal("SN-SPLIT", unit.SerialNumber);
                lock(log) Assert.Single(log, item => item.Category == "LineArrived");
            }
        }

        [Fact]
        public void AMalformedReplyChangesNothingAndLeavesTheConnectionOpen()
        {
            using(var peer = Connect()) {
                peer.Send("STATUS: 10, ON, 100, 100, 100, 900, 633\r\n");
                WaitFor(() => unit.Clock == 10);
                // MAYBE is neither ON nor OFF, 2x0 is no number, one reply lacks a field, FIRMWARE
                // has one field and HELLO is unknown; the good FIRMWARE last shows, with lines
                // taken in order, that the bad ones were handled.
                peer.Send("STATUS: 20, MAYBE, 200, 200, 100, 900, 633\r\n" +
                          "STATUS: 30, OFF, 2x0, 200, 100, 900, 633\r\n" +
                          "STATUS: 40, OFF, 200, 200, 100, 900\r\n" +
                          "FIRMWARE: 9.9-bad\r\n" +
                          "HELLO: 50, OFF, 200, 200, 100, 900, 633\r\n" +
                          "FIRMWARE: 9.9-good, SN-GOOD, today\r\n");
                WaitFor(() => unit.Version == "9.9-good");
                // Fields map in order to Clock, AutoInt, IntTime, ManualIntTime, LB, UB and
                // IdealThreshold, so these are still the first reply's values; Clock compares as a
                // long.
                Assert.Equal(new object[] { 10L, true, 100, 100, 100, 900, 633, "SN-GOOD" },
                             new object[] { unit.Clock, unit.AutoInt, unit.IntTime, unit.ManualIntTime,
                                            unit.LBThreshold, unit.UBThreshold, unit.IdealThreshold, unit.SerialNumber });
                Assert.Equal(ConnectionState.Connected, unit.ConnectionState);
            }
        }

        [Fact]
        public void LinesReachTheDeviceInTheOrderTheyWereWritten()
        {
            using(var peer = Connect()) {
                // A slow Logging listener, such as one that prints, as lines are sent.
                LogHandler slowListener = item => { if(item.Category == "SendingLine") Thread.Sleep(Random.Shared.Next(3)); };
                unit.Logging += slowListener;
                try {
                    for(int i = 1; i <= 100; i++)
                        unit.SetThresholds(i, 1000 + i);
                    for(int i = 1; i <= 100; i++) {
                        Assert.Equal("LB " + i, peer.ReadLine());
                        Assert.Equal("UB " + (1000 + i), peer.ReadLine());
                    }
                }
                finally {
                    unit.Logging -= slowListener;
                }
            }
        }

        [Fact]
        public void ASessionWithTheDeviceStandInShowsEachCommandTakeEffect()
        {
            // A fresh directory both Devices share, so the eeprom.txt that SAVE writes in the
            // first is read at the second's start.
            string directory = Directory.CreateTempSubdirectory().FullName;
            using(var device = new Device(directory)) {
                Assert.Null(Open(device.Location));
                unit.RequestFirmwareInfo();
                WaitFor(() => unit.BuildDate == device.Firmware[2]);
                Assert.True(Changed("Version=" + device.Firmware[0]) && Changed("SerialNumber=" + device.Firmware[1]) && Changed("BuildDate=" + device.Firmware[2]));

                unit.SetManualIntTime(250);
                unit.SetThresholds(50, 80); // refused by the device if UB 80 came before LB 50
                unit.RequestStatus();
                WaitFor(() => unit.ManualIntTime == 250 && Changed("IdealThreshold=70")); // the last change a STATUS reply raises
                Assert.Equal(new object[] { false, 250, 50, 80 },
                             new object[] { unit.AutoInt, unit.IntTime, unit.LBThreshold, unit.UBThreshold });
                Assert.True(unit.Clock > 0);
                // Each current value must have been raised as a change, formatted as the changed
                // handler formats it.
                foreach(string name in new[] { "Clock", "AutoInt", "IntTime", "ManualIntTime", "LBThreshold", "UBThreshold", "IdealThreshold" })
                    Assert.True(Changed(name + "=" + typeof(IMOunit).GetProperty(name).GetValue(unit)), name);

                unit.SetAutoInt();
                // SAVE stores ON, 250, 50 and 80; the INT TIME 400 after it is never saved, and
                // waiting for its reply means the lines before it were read.
                unit.SaveToEEPROM();
                unit.SetManualIntTime(400);
                unit.RequestStatus();
                WaitFor(() => unit.ManualIntTime == 400);
                Assert.True(device.HasReceived("SAVE"));
                unit.Close();
                WaitFor(() => unit.ConnectionState == ConnectionState.Disconnected);
            }
            using(var device = new Device(directory)) {
                Assert.Null(Open(device.Location));
                unit.RequestStatus();
                WaitFor(() => unit.ManualIntTime == 250);
                Assert.Equal(new object[] { true, 50, 80 }, new object[] { unit.AutoInt, unit.LBThreshold, unit.UBThreshold });
            }
        }

        [Fact]
        public void OpenOverASerialPortReachesTheDevice()
        {
            using(var device = new Device(Path.GetTempPath())) {
                string portName = "COM" + device.Port;
                var socat = Process.Start("socat", "pty,link=" + portName + ",raw,echo=0 tcp:127.0.0.1:" + device.Port);
                try {
                    WaitFor(() => File.Exists(portName));
                    Assert.Null(Open(portName));
                    unit.RequestFirmwareInfo();
                    WaitFor(() => unit.BuildDate == device.Firmware[2]);
                }
                finally {
                    if(unit.ConnectionState == ConnectionState.Connected) unit.Close();
                    WaitFor(() => unit.ConnectionState == ConnectionState.Disconnected);
                    socat.Kill();
                    socat.WaitForExit();
                    File.Delete(portName);
                }
            }
        }
    }
}
