// Stand-in for the Overpass API / OSM API web service: an HTTP server on loopback answering
// POST /api/interpreter (Overpass JSON) and GET /api/0.6/map (OSM XML) from the made-up area.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security;
using System.Text;
using System.Threading.Tasks;

namespace OverpassStandIn
{
    public class Server
    {
        readonly List<AreaWay> ways;
        readonly List<string> requests = new List<string>();
        HttpListener listener;

        public Server(string dataFile)
        {
            ways = Area.Load(dataFile);
        }

        /// <summary>0 answers normally; 429 answers 429 with Retry-After; 500 (or another code) answers that code.</summary>
        public int InterpreterStatus { get; set; }

        public int RetryAfterSeconds { get; set; } = 2;

        /// <summary>One entry per request received, e.g. "POST /api/interpreter 200".</summary>
        public IReadOnlyList<string> Requests
        {
            get { lock (requests) { return requests.ToArray(); } }
        }

        public void Start(int port)
        {
            listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port.ToString(CultureInfo.InvariantCulture) + "/");
            listener.Start();
            HttpListener l = listener;
            Task.Run(async () =>
            {
                while (l.IsListening)
                {
                    HttpListenerContext ctx;
                    try { ctx = await l.GetContextAsync(); }
                    catch (Exception) { break; }
                    _ = Task.Run(() => Handle(ctx));
                }
            });
        }

        public void Stop()
        {
            if (listener == null) return;
            listener.Stop();
            listener.Close();
            listener = null;
        }

        void Handle(HttpListenerContext ctx)
        {
            string method = ctx.Request.HttpMethod;
            string path = ctx.Request.Url.AbsolutePath;
            int status;
            try
            {
                // Only these two routes are served, and any other path gets 404 here (Overpass's
                // /api/status, for one). /api/interpreter takes only POST here, whereas the public
                // Overpass API also accepts GET with a data query parameter.
                if (method == "POST" && path == "/api/interpreter") status = Interpreter(ctx);
                else if (method == "GET" && path == "/api/0.6/map") status = Map(ctx);
                else status = Answer(ctx, 404, "text/plain", "not found");
            }
            catch (Exception e)
            {
                status = 500;
                try { Answer(ctx, 500, "text/plain", e.Message); } catch (Exception) { }
            }
            string line = method + " " + path + " " + status.ToString(CultureInfo.InvariantCulture);
            lock (requests) { requests.Add(line); }
            Console.WriteLine(line);
        }

        int Interpreter(HttpListenerContext ctx)
        {
            int code = InterpreterStatus;
            if (code == 429)
            {
                ctx.Response.AddHeader("Retry-After", RetryAfterSeconds.ToString(CultureInfo.InvariantCulture));
                return Answer(ctx, 429, "text/plain", "rate_limited: too many requests");
            }
            if (code != 0) return Answer(ctx, code, "text/plain", "server error");
            string body;
            using (StreamReader reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();
            string query = null;
            foreach (string field in body.Split('&'))
            {
                int eq = field.IndexOf('=');
                if (eq > 0 && WebUtility.UrlDecode(field.Substring(0, eq)) == "data") query = WebUtility.UrlDecode(field.Substring(eq + 1));
            }
            if (query == null) return Answer(ctx, 400, "text/plain", "missing form field data");
            string json;
            try { json = OverpassQuery.Run(query, ways); }
            catch (QueryException e) { return Answer(ctx, 400, "text/plain", "parse error: " + e.Message); }
            return Answer(ctx, 200, "application/json", json);
        }

        // bbox=west,south,east,north; the ways with a node in the box and all their nodes, as the OSM API does.
        int Map(HttpListenerContext ctx)
        {
            string[] parts = (ctx.Request.QueryString["bbox"] ?? "").Split(',');
            double[] v = new double[4];
            if (parts.Length != 4) return Answer(ctx, 400, "text/plain", "bbox must be west,south,east,north");
            for (int i = 0; i < 4; i++)
            {
                if (!double.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out v[i]))
                    return Answer(ctx, 400, "text/plain", "bbox must be west,south,east,north");
            }
            // No limit on the box's area is enforced, unlike the OSM API, which answers 400 for a
            // box larger than 0.25 square degrees.
            if (v[0] > v[2] || v[1] > v[3] || v[1] < -90 || v[3] > 90 || v[0] < -180 || v[2] > 180)
                return Answer(ctx, 400, "text/plain", "the minima must be less than the maxima");
            Box box = new Box(v[1], v[0], v[3], v[2]);
            List<AreaWay> found = new List<AreaWay>();
            SortedDictionary<long, double[]> nodes = new SortedDictionary<long, double[]>();
            foreach (AreaWay w in ways)
            {
                if (!box.ContainsAnyPoint(w)) continue;
                found.Add(w);
                for (int i = 0; i < w.Points.Count; i++) nodes[w.NodeIds[i]] = w.Points[i];
            }
            StringBuilder sb = new StringBuilder();
            sb.Append("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<osm version=\"0.6\" generator=\"stand-in\">\n");
            sb.Append(string.Format(CultureInfo.InvariantCulture, " <bounds minlat=\"{0}\" minlon=\"{1}\" maxlat=\"{2}\" maxlon=\"{3}\"/>\n", box.South, box.West, box.North, box.East));
            // Nodes carry only id, lat and lon, whereas the OSM API also gives version, changeset,
            // timestamp, user and visible attributes. Ways here lack those attributes too, and no
            // relations are ever listed.
            foreach (KeyValuePair<long, double[]> n in nodes)
                sb.Append(string.Format(CultureInfo.InvariantCulture, " <node id=\"{0}\" lat=\"{1}\" lon=\"{2}\"/>\n", n.Key, n.Value[0], n.Value[1]));
            foreach (AreaWay w in found)
            {
                sb.Append(" <way id=\"").Append(w.Id.ToString(CultureInfo.InvariantCulture)).Append("\">\n");
                foreach (long id in w.NodeIds) sb.Append("  <nd ref=\"").Append(id.ToString(CultureInfo.InvariantCulture)).Append("\"/>\n");
                foreach (KeyValuePair<string, string> t in w.Tags)
                    sb.Append("  <tag k=\"").Append(SecurityElement.Escape(t.Key)).Append("\" v=\"").Append(SecurityElement.Escape(t.Value)).Append("\"/>\n");
                sb.Append(" </way>\n");
            }
            sb.Append("</osm>\n");
            return Answer(ctx, 200, "text/xml", sb.ToString());
        }

        static int Answer(HttpListenerContext ctx, int status, string contentType, string body)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = contentType + "; charset=utf-8";
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
            return status;
        }
    }
}
