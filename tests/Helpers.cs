/*
 * Shared test plumbing. Lines gathers output from processes and event handlers so a test can poll
 * for an expected line. Folder writes funscripts into a fresh temporary folder. Start and
 * OsrDevice launch child processes whose standard output feeds a Lines. Parallel runs are switched
 * off for the assembly because tests share singletons such as the gallery repository and connector
 * factory, and they spawn processes.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FunscriptIntegrationService.Tests
{
    /// <summary>Lines written by a stand-in, a process or a connector, in arrival order.</summary>
    public class Lines : TextWriter
    {
        /// <summary>
        /// A concurrent queue, because output callbacks enqueue from other threads while the test
        /// reads snapshots.
        /// </summary>
        private readonly ConcurrentQueue<string> _lines = new ConcurrentQueue<string>();

        public override Encoding Encoding => Encoding.UTF8;
        public override void WriteLine(string line) => _lines.Enqueue(line);
        public string[] All => _lines.ToArray();

        public void WaitFor(Func<string[], bool> condition, int seconds = 10)
        {
            var end = DateTime.Now.AddSeconds(seconds);
            // Polls every 20 ms. The condition is checked before the deadline, so it runs at least
            // once. On timeout the assertion fails and shows every line received so far.
            while (!condition(All))
            {
                Assert.True(DateTime.Now < end, "Timed out; lines so far:\n" + string.Join("\n", All));
                Thread.Sleep(20);
            }
        }

        public void WaitFor(string line, int seconds = 10) => WaitFor(all => all.Contains(line), seconds);

        /// <summary>The given field of each Buttplug command of that type, after the first skip lines.</summary>
        public double[] Values(string type, string field, int skip = 0) => All.Skip(skip)
            .Where(line => line.StartsWith(type + " "))
            .Select(line => JsonNode.Parse(line.Substring(type.Length + 1))[field == "Speed" ? "Speeds" : "Vectors"][0][field].GetValue<double>())
            .ToArray();
    }

    public static class Helpers
    {
        public static readonly string Root = FindRoot(AppContext.BaseDirectory);

        /// <summary>
        /// Walks up from the build output folder to the one holding the solution file. TrimEnd
        /// matters because BaseDirectory ends with a slash, and GetDirectoryName would otherwise
        /// return the same folder again.
        /// </summary>
        private static string FindRoot(string folder) =>
            File.Exists(Path.Combine(folder, "FunscriptIntegrationService.slnx")) ? folder : FindRoot(Path.GetDirectoryName(folder.TrimEnd('/')));

        /// <summary>A new folder holding scripts/ with the given files (relative path, funscript actions as at:pos pairs).</summary>
        public static string Folder(params (string file, string actions)[] scripts)
        {
            // Only the path is chosen here. The folder appears on disk only when a file is
            // written, so a call with no files returns a path that does not exist yet.
            var folder = Path.Combine(Path.GetTempPath(), "fis-" + Guid.NewGuid().ToString("N"));
            foreach (var (file, actions) in scripts)
            {
                var path = Path.Combine(folder, "scripts", file);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // For "0:10 500:90" this yields {"at":0,"pos":10},{"at":500,"pos":90}. Each
                // space-separated pair needs a colon, or p[1] throws.
                var json = string.Join(",", actions.Split(' ').Select(pair => pair.Split(':')).Select(p => $"{{\"at\":{p[0]},\"pos\":{p[1]}}}"));
                File.WriteAllText(path, $"{{\"actions\":[{json}]}}");
            }
            return folder;
        }

        public static int FreePort()
        {
            // Port 0 lets the OS choose a free loopback port, which is read back and then released
            // by Stop.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>Starts a process whose standard output goes to lines.</summary>
        public static Process Start(string file, string arguments, string folder, Lines lines)
        {
            var process = Process.Start(new ProcessStartInfo(file, arguments)
            {
                WorkingDirectory = folder,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            });
            // A null Data marks the end of the stream and is dropped.
            process.OutputDataReceived += (sender, e) => { if (e.Data != null) lines.WriteLine(e.Data); };
            process.BeginOutputReadLine();
            return process;
        }

        /// <summary>The OSR device stand-in, linked at folder/osr.</summary>
        public static Process OsrDevice(string folder, Lines lines)
        {
            Directory.CreateDirectory(folder);
            var process = Start("python3", $"\"{Path.Combine(Root, "stubs", "osr-device.py")}\" osr \"OSR Stand-in\"", folder, lines);
            // Blocks until the script reports that the osr link is listening, so nothing tries to
            // open it too early.
            lines.WaitFor("Listening on osr");
            return process;
        }
    }
}
