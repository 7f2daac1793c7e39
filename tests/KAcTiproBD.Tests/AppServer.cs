using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace KAcTiproBD.Tests
{
    /// <summary>
    /// Runs the stand-in application server of stubs/KAcTiproServer under Mono on a port of
    /// localhost and keeps every line that it prints.
    /// </summary>
    public sealed class AppServer : IDisposable
    {
        public string Port { get; } = FreePort();
        readonly List<string> lines = new List<string>();
        Process process;

        static readonly string Program = FindProgram();

        public AppServer()
        {
            Start();
        }

        public static string FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port.ToString();
        }

        /// <summary>The stand-in's build, found from the repository that holds these tests.</summary>
        static string FindProgram()
        {
            string directory = AppContext.BaseDirectory;
            while (!Directory.Exists(Path.Combine(directory, "stubs")))
            {
                directory = Path.GetDirectoryName(directory);
            }
            return Path.Combine(directory, "stubs", "KAcTiproServer", "bin", "Debug", "net48", "KAcTiproServer.exe");
        }

        /// <summary>Starts a new server process on this port and forgets what the last one printed.</summary>
        public void Start()
        {
            lock (lines)
            {
                lines.Clear();
            }
            ProcessStartInfo start = new ProcessStartInfo("mono", Program + " " + Port)
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            process = Process.Start(start);
            process.OutputDataReceived += (sender, e) => { if (e.Data != null) { lock (lines) { lines.Add(e.Data); } } };
            process.BeginOutputReadLine();
            if (!Printed("Listening on"))
            {
                throw new InvalidOperationException("The stand-in did not start on port " + Port);
            }
        }

        /// <summary>Ends the server process by its id, as a lost server.</summary>
        public void Stop()
        {
            process.Kill();
            process.WaitForExit();
        }

        /// <summary>Stops or continues the server process with a signal such as STOP or CONT.</summary>
        public void Signal(string name)
        {
            Process.Start("kill", "-" + name + " " + process.Id).WaitForExit();
        }

        /// <summary>Waits up to 20 seconds for a line that starts with the given text.</summary>
        public bool Printed(string line)
        {
            for (int wait = 0; wait < 200; wait++)
            {
                lock (lines)
                {
                    if (lines.Exists(printed => printed.StartsWith(line)))
                    {
                        return true;
                    }
                }
                Thread.Sleep(100);
            }
            return false;
        }

        public void Dispose()
        {
            Stop();
        }
    }
}
