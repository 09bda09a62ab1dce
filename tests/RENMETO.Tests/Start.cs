/*
 * Creates a fresh game folder in the temp directory and can also start a local Server on a free
 * loopback port. Each Run writes a script file into that folder and runs Example.dll on it in a
 * separate dotnet process. The STANDIN_HOSTS variable sends the listed map hosts to that port, so
 * Run relies on the constructor having chosen the port first. Dispose stops the server and removes
 * the folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using OverpassStandIn;
using Xunit;

namespace RENMETO.Tests
{
    /// <summary>
    /// A game folder and the start program (example/) run on a script in a process of its own, as
    /// the README runs it, with the web service stand-in when asked for.
    /// </summary>
    public sealed class Start : IDisposable
    {
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "renmeto-" + Guid.NewGuid().ToString("N"));
        public Server Server;
        int port;

        public Start(bool server = true)
        {
            Directory.CreateDirectory(Folder);
            if (!server) return;
            // Binding to port 0 makes the OS pick a free loopback port, which is read back from
            // LocalEndpoint. The probe is then stopped so that Server can bind the same number.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Server = new Server(Path.Combine(AppContext.BaseDirectory, "area.json"));
            Server.Start(port);
        }

        public string PluginData(string path) { return Path.Combine(Folder, "GameData/RENMETO/PluginData", path); }

        public string Settings { get { return File.ReadAllText(PluginData("settings.cfg")); } }

        /// <summary>Runs the script and returns what the program printed.</summary>
        public string Run(params string[] script)
        {
            string file = Path.Combine(Folder, "script-" + Guid.NewGuid().ToString("N") + ".txt");
            File.WriteAllLines(file, script);
            // If DOTNET_HOST_PATH is set, it names the dotnet executable to use; otherwise
            // "dotnet" is looked up on PATH.
            var info = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            };
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Example.dll"));
            info.ArgumentList.Add(Folder);
            info.ArgumentList.Add(file);
            // Without a server the variable is empty, so no host is mapped to a local port.
            info.Environment["STANDIN_HOSTS"] = Server == null ? "" : string.Join(" ",
                new[] { "overpass-api.de", "overpass.kumi.systems", "overpass.private.coffee", "api.openstreetmap.org" }
                    .Select(host => host + "=127.0.0.1:" + port));
            using (var process = Process.Start(info))
            {
                // Stderr is read asynchronously while stdout is read to the end, so neither pipe
                // can fill up and block the child while the other is being drained.
                var error = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                // The wait is 300000 ms, which is five minutes. A nonzero exit code fails the test
                // with both output streams as the message.
                Assert.True(process.WaitForExit(300000), "the start did not end");
                Assert.True(process.ExitCode == 0, output + error.Result);
                return output + error.Result;
            }
        }

        public void Dispose()
        {
            if (Server != null) Server.Stop();
            // An IOException while deleting the folder is swallowed, so disposal never fails a
            // test.
            try { Directory.Delete(Folder, true); } catch (IOException) { }
        }
    }
}
