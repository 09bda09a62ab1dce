// Stand-in for the Overpass API / OSM API web service: the console entry point.
using System;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace OverpassStandIn
{
    public static class Program
    {
        const string Usage = "usage: OverpassStandIn [--port N] [--data FILE] [--interpreter-status 429|500] [--retry-after N]";

        public static int Main(string[] args)
        {
            int port = 8790;
            string data = Path.Combine(AppContext.BaseDirectory, "area.json");
            int status = 0;
            int retryAfter = 2;
            for (int i = 0; i < args.Length; i++)
            {
                string value = i + 1 < args.Length ? args[i + 1] : null;
                bool ok = value != null;
                switch (args[i])
                {
                    case "--port": ok = ok && int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out port); break;
                    case "--data": data = value; break;
                    // Any nonzero value makes every interpreter request answer with that status
                    // without running the query, whereas the public service answers 429 or 500
                    // only when its own load or limits call for it.
                    case "--interpreter-status": ok = ok && int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out status); break;
                    case "--retry-after": ok = ok && int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out retryAfter); break;
                    default: ok = false; break;
                }
                if (!ok)
                {
                    Console.Error.WriteLine(Usage);
                    return 2;
                }
                i++;
            }

            Server server = new Server(data);
            server.InterpreterStatus = status;
            server.RetryAfterSeconds = retryAfter;
            server.Start(port);
            Console.WriteLine("Overpass stand-in on http://127.0.0.1:" + port.ToString(CultureInfo.InvariantCulture) + "/ (data " + data + ")");

            // Runs until Ctrl+C or SIGTERM.
            ManualResetEventSlim stop = new ManualResetEventSlim();
            Action<PosixSignalContext> onSignal = ctx => { ctx.Cancel = true; stop.Set(); };
            using (PosixSignalRegistration.Create(PosixSignal.SIGINT, onSignal))
            using (PosixSignalRegistration.Create(PosixSignal.SIGTERM, onSignal))
            {
                stop.Wait();
            }
            server.Stop();
            return 0;
        }
    }
}
