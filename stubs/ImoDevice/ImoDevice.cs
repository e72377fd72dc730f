// A plain stand-in for the IMO device, not a rebuilt device: it listens on 127.0.0.1:<port>, one
// connection at a time, answers FIRMWARE and STATUS and keeps what the other commands set; SAVE
// writes eeprom.txt in the working directory, which is read back at the start.
// Usage: ImoDevice <port> <version> <serial number> <build date>
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace IMOview {
    class ImoDevice
    {
        static bool autoInt = true;
        static int intTime = 100, lb = 100, ub = 900;

        static void Main(string[] args)
        {
            var clock = Stopwatch.StartNew();
            if(File.Exists("eeprom.txt")) {
                string[] saved = File.ReadAllText("eeprom.txt").Split(' ');
                autoInt = saved[0] == "ON";
                intTime = int.Parse(saved[1]);
                lb = int.Parse(saved[2]);
                ub = int.Parse(saved[3]);
            }
            var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            Console.WriteLine("Listening on " + listener.LocalEndpoint);
            while(true) {
                using(TcpClient client = listener.AcceptTcpClient())
                try {
                    var reader = new StreamReader(client.GetStream());
                    var writer = new StreamWriter(client.GetStream()) { NewLine = "\r\n", AutoFlush = true };
                    writer.WriteLine("IMO device stand-in");
                    string line;
                    while((line = reader.ReadLine()) != null) {
                        Console.WriteLine(line);
                        int n;
                        int.TryParse(line.Substring(line.LastIndexOf(' ') + 1), out n);
                        if(line == "FIRMWARE")
                            writer.WriteLine("FIRMWARE: {0}, {1}, {2}", args[1], args[2], args[3]);
                        else if(line == "STATUS")
                            writer.WriteLine("STATUS: {0}, {1}, {2}, {2}, {3}, {4}, {5}", clock.ElapsedMilliseconds,
                                             autoInt ? "ON" : "OFF", intTime, lb, ub, lb + (ub - lb) * 2 / 3);
                        else if(line == "AUTO INT TIME")
                            autoInt = true;
                        else if(line.StartsWith("INT TIME ")) {
                            autoInt = false;
                            intTime = n;
                        }
                        else if(line.StartsWith("LB ")) {
                            if(n < ub) lb = n;
                            else Console.WriteLine("LB refused: not below UB " + ub);
                        }
                        else if(line.StartsWith("UB ")) {
                            if(n > lb) ub = n;
                            else Console.WriteLine("UB refused: not above LB " + lb);
                        }
                        else if(line == "SAVE")
                            File.WriteAllText("eeprom.txt", string.Join(" ", autoInt ? "ON" : "OFF", intTime, lb, ub));
                    }
                }
                catch(IOException exc) {
                    Console.WriteLine(exc.Message);
                }
            }
        }
    }
}
