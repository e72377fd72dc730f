// Usage: Example <location> <int time> <lower> <upper>, e.g. Example 127.0.0.1:5000 250 100 900
using System;
using System.Threading;
using IMOview.Util;

namespace IMOview {
    class Example
    {
        /// <summary>
        /// Runs one session with the unit at args[0] and returns 1 if Open fails, else 0; args[1]
        /// to args[3] must parse as integers, e.g. 250 100 900 gives a manual IntTime of 250 and
        /// thresholds 100 and 900.
        /// </summary>
        static int Main(string[] args)
        {
            IMOunit unit = IMOunit.Instance;
            int statusReplies = 0;
            // Counts STATUS replies as their arrival is logged; Interlocked because the main
            // thread polls the count while the handler may run elsewhere.
            unit.Logging += logItem => {
                Console.WriteLine(logItem);
                if(logItem.Category == "LineArrived" && logItem.Message.StartsWith("STATUS:"))
                    Interlocked.Increment(ref statusReplies);
            };
            unit.ConnectionStateChanged += value => Console.WriteLine("ConnectionState: " + value);
            unit.VersionChanged += value => Console.WriteLine("Version: " + value);
            unit.SerialNumberChanged += value => Console.WriteLine("SerialNumber: " + value);
            unit.BuildDateChanged += value => Console.WriteLine("BuildDate: " + value);
            unit.ClockChanged += value => Console.WriteLine("Clock: " + value);
            unit.AutoIntChanged += value => Console.WriteLine("AutoInt: " + value);
            unit.IntTimeChanged += value => Console.WriteLine("IntTime: " + value);
            unit.ManualIntTimeChanged += value => Console.WriteLine("ManualIntTime: " + value);
            unit.LBThresholdChanged += value => Console.WriteLine("LBThreshold: " + value);
            unit.UBThresholdChanged += value => Console.WriteLine("UBThreshold: " + value);
            unit.IdealThresholdChanged += value => Console.WriteLine("IdealThreshold: " + value);

            unit.Location = args[0];
            var opened = new ManualResetEventSlim();
            Exception error = null;
            // Open reports through one of two callbacks, so the main thread blocks on the event
            // until either has set it, and reads error only after.
            unit.Open(opened.Set, exc => { error = exc; opened.Set(); });
            opened.Wait();
            if(error != null) {
                Console.WriteLine("Open failed: " + error.Message);
                return 1;
            }

            // Three RequestStatus calls follow, which is the number of replies awaited before
            // closing.
            unit.RequestFirmwareInfo();
            unit.RequestStatus();
            unit.SetManualIntTime(int.Parse(args[1]));
            unit.SetThresholds(int.Parse(args[2]), int.Parse(args[3]));
            unit.RequestStatus();
            unit.SetAutoInt();
            unit.RequestStatus();
            unit.SaveToEEPROM();

            // Gives up after 10000 ms without checking, so the session closes even if fewer
            // replies came.
            SpinWait.SpinUntil(() => statusReplies == 3, 10000);
            var closed = new ManualResetEventSlim();
            // Subscribed before Close so its Disconnected change cannot be missed; Main returns
            // only after it.
            unit.ConnectionStateChanged += value => { if(value == ConnectionState.Disconnected) closed.Set(); };
            unit.Close();
            closed.Wait();
            return 0;
        }
    }
}
