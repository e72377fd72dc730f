using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace IMOview.Tests {
    /// <summary>A TcpListener on 127.0.0.1 that takes one connection and writes what a test gives it.</summary>
    class Peer : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system pick a free port, which Location reports.
        /// </summary>
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        TcpClient client;
        StreamReader reader;

        public Peer() { listener.Start(); }

        public string Location { get { return "127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port; } }

        /// <summary>
        /// Blocks until the unit connects; Send and ReadLine need it first.
        /// </summary>
        public void Accept()
        {
            client = listener.AcceptTcpClient();
            reader = new StreamReader(client.GetStream());
        }

        public void Send(string text)
        {
            // ASCII gives one byte per character and no line end is added, so a test can split a
            // line across calls.
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            client.GetStream().Write(bytes, 0, bytes.Length);
        }

        public string ReadLine() { return reader.ReadLine(); }

        public void Dispose()
        {
            if(client != null) client.Dispose();
            listener.Stop();
        }
    }

    /// <summary>The device stand-in (stubs/ImoDevice) run as a process in its own working directory.</summary>
    class Device : IDisposable
    {
        Process process;
        public List<string> Received = new List<string>();
        public int Port;
        /// <summary>Version, serial number and build date, each new to the unit.</summary>
        public string[] Firmware;

        public Device(string directory)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Firmware = new[] { "2.4." + Port, "SN-" + Port, "2026-11-30 14:05:00." + Port };

            var info = new ProcessStartInfo("dotnet") { WorkingDirectory = directory, RedirectStandardOutput = true };
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "ImoDevice.dll"));
            info.ArgumentList.Add(Port.ToString());
            foreach(string field in Firmware) info.ArgumentList.Add(field);
            process = Process.Start(info);
            process.OutputDataReceived += (sender, e) => { lock(Received) if(e.Data != null) Received.Add(e.Data); };
            process.BeginOutputReadLine();
            Assert.True(SpinWait.SpinUntil(() => { lock(Received) return Received.Count > 0; }, 20000), "the stand-in did not start");
        }

        public string Location { get { return "127.0.0.1:" + Port; } }

        public bool HasReceived(string line) { lock(Received) return Received.Contains(line); }

        public void Dispose()
        {
            process.Kill();
            process.WaitForExit();
        }
    }
}
