using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;

namespace wline.Tests
{
    /// <summary>Starts a stand-in from stubs/ on free loopback ports and talks to its control port.</summary>
    public sealed class StandIn : IDisposable
    {
        private readonly Process proc;
        public int Port { get; }
        public int Control { get; }

        public static string RepoDir
        {
            get
            {
                // Walks up from the test binaries' folder to the first one that holds stubs. If
                // none does, d ends as null and reading FullName throws.
                var d = new DirectoryInfo(AppContext.BaseDirectory);
                while (d != null && !Directory.Exists(Path.Combine(d.FullName, "stubs"))) d = d.Parent;
                return d!.FullName;
            }
        }

        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int p = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return p;
        }

        private StandIn(string script, string args, int port, int control)
        {
            Port = port; Control = control;
            proc = Process.Start(new ProcessStartInfo("python3", $"{Path.Combine(RepoDir, "stubs", script)} {args}")
            { RedirectStandardOutput = true, UseShellExecute = false })!;
            // Blocks until the script writes its first line; the line itself is discarded.
            proc.StandardOutput.ReadLine();
        }

        public static StandIn Plc()
        {
            int p = FreePort(), c = FreePort();
            return new StandIn("plc_standin.py", $"--port {p} --control {c}", p, c);
        }

        /// <summary>The Prot100 scale on a pty, or with tcp on 127.0.0.1; Link is the port name the program opens.</summary>
        public static StandIn Scale(out string link, bool tcp = false)
        {
            // With a pty only a control port is picked, and Port stays 0.
            int c = FreePort(), p = tcp ? FreePort() : 0;
            link = tcp ? $"127.0.0.1:{p}" : Path.Combine(Path.GetTempPath(), "wline-scale-tty-" + Guid.NewGuid().ToString("N"));
            return new StandIn("scale_standin.py", tcp ? $"--port {p} --control {c}" : $"--link {link} --control {c}", p, c);
        }

        /// <summary>The hand scanner on a pty; Link is the port name for SCANNER=.</summary>
        public static StandIn Scanner(out string link)
        {
            int c = FreePort();
            link = Path.Combine(Path.GetTempPath(), "wline-scanner-tty-" + Guid.NewGuid().ToString("N"));
            return new StandIn("scanner_standin.py", $"--link {link} --control {c}", 0, c);
        }

        /// <summary>A printer on the program's printer port at the given loopback address.</summary>
        public static StandIn Printer(string host, out string jobsDir)
        {
            jobsDir = Path.Combine(Path.GetTempPath(), "wline-jobs-" + Guid.NewGuid().ToString("N"));
            // No control port is passed, so Control is 0. jobsDir is the folder the script is
            // given through --dir.
            return new StandIn("printer_standin.py", $"--host {host} --port {Devices.MainWork_Class.PrinterDefaultPort} --dir {jobsDir}", Devices.MainWork_Class.PrinterDefaultPort, 0);
        }

        public JsonElement Command(string line)
        {
            // Each command uses a new connection.
            using var c = new TcpClient("127.0.0.1", Control);
            using var s = c.GetStream();
            using var w = new StreamWriter(s) { AutoFlush = true };
            using var r = new StreamReader(s);
            w.WriteLine(line);
            // Clone gives an element that does not depend on the parsed document.
            return JsonDocument.Parse(r.ReadLine()!).RootElement.Clone();
        }

        public void Dispose()
        {
            // Kill(true) ends the whole process tree. Exceptions, such as the process having
            // already exited, are ignored.
            try { proc.Kill(true); proc.WaitForExit(2000); } catch { }
        }
    }
}
