// Stand-in for the Overpass API / OSM API web service: reads a small part of Overpass QL and answers in Overpass JSON.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace OverpassStandIn
{
    /// <summary>A query the stand-in cannot read; the server answers 400 with the message.</summary>
    internal sealed class QueryException : Exception
    {
        public QueryException(string message) : base(message) { }
    }

    /// <summary>
    /// Reads: settings [out:json], [timeout:N], [maxsize:N] (only out:json is answered); way statements
    /// with tag filters ["k"], [k], [!k], ["k"="v"], ["k"!="v"], ["k"~"re"], ["k"!~"re"] (",i" for
    /// case-insensitive) and a (south,west,north,east) box; unions ( ... ); and out with
    /// ids/skel/body/tags/meta, geom/bb/center and qt/asc. Each statement replaces the current set;
    /// each out writes it, sorted by id.
    /// </summary>
    internal sealed class OverpassQuery
    {
        sealed class Filter
        {
            public string Key;
            public string Op;
            public string Value;
            public Regex Pattern;
        }

        readonly string text;
        readonly IReadOnlyList<AreaWay> ways;
        int pos;

        OverpassQuery(string text, IReadOnlyList<AreaWay> ways)
        {
            this.text = text;
            this.ways = ways;
        }

        /// <summary>Runs the query on the ways and returns the Overpass JSON text.</summary>
        public static string Run(string text, IReadOnlyList<AreaWay> ways)
        {
            return new OverpassQuery(text, ways).Execute();
        }

        string Execute()
        {
            MemoryStream ms = new MemoryStream();
            JsonWriterOptions options = new JsonWriterOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
            using (Utf8JsonWriter json = new Utf8JsonWriter(ms, options))
            {
                json.WriteStartObject();
                json.WriteNumber("version", 0.6);
                json.WriteString("generator", "stand-in");
                json.WriteStartArray("elements");
                ReadSettings();
                List<AreaWay> current = new List<AreaWay>();
                while (true)
                {
                    SkipSpace();
                    if (pos >= text.Length) break;
                    if (text[pos] == '(')
                    {
                        pos++;
                        SortedDictionary<long, AreaWay> union = new SortedDictionary<long, AreaWay>();
                        while (true)
                        {
                            SkipSpace();
                            if (Peek() == ')') { pos++; break; }
                            foreach (AreaWay w in ReadStatement()) union[w.Id] = w;
                            Expect(';');
                        }
                        current = new List<AreaWay>(union.Values);
                    }
                    else if (TryWord("out"))
                    {
                        WriteOut(json, current);
                    }
                    else
                    {
                        current = ReadStatement();
                    }
                    Expect(';');
                }
                json.WriteEndArray();
                json.WriteEndObject();
            }
            return Encoding.UTF8.GetString(ms.ToArray());
        }

        void ReadSettings()
        {
            SkipSpace();
            // The real service answers in XML when no settings are given, but this stub refuses a
            // query without [out:json]. Real settings such as [bbox:...] or [date:...] are refused
            // here too.
            if (Peek() != '[') throw new QueryException("expected settings such as [out:json]; this stand-in answers JSON only");
            bool json = false;
            while (Peek() == '[')
            {
                int end = text.IndexOf(']', pos);
                int colon = text.IndexOf(':', pos);
                if (end < 0 || colon < 0 || colon > end) throw new QueryException("bad setting at " + pos);
                string name = text.Substring(pos + 1, colon - pos - 1).Trim();
                string value = text.Substring(colon + 1, end - colon - 1).Trim();
                if (name == "out")
                {
                    if (value != "json") throw new QueryException("[out:" + value + "] is not served; use [out:json]");
                    json = true;
                }
                else if (name != "timeout" && name != "maxsize") throw new QueryException("unsupported setting [" + name + ":...]");
                pos = end + 1;
                SkipSpace();
            }
            if (!json) throw new QueryException("missing [out:json]");
            Expect(';');
        }

        // way, then tag filters and at most one box, in any order.
        List<AreaWay> ReadStatement()
        {
            // Only way statements are read; node, relation and nwr statements, which Overpass
            // serves, are refused here.
            if (!TryWord("way")) throw new QueryException("unsupported statement at " + pos + " (only way queries are served)");
            List<Filter> filters = new List<Filter>();
            bool hasBox = false;
            Box box = new Box();
            while (true)
            {
                SkipSpace();
                if (Peek() == '[') filters.Add(ReadFilter());
                else if (Peek() == '(' && !hasBox) { box = ReadBox(); hasBox = true; }
                else break;
            }
            List<AreaWay> result = new List<AreaWay>();
            foreach (AreaWay w in ways)
            {
                if (hasBox && !box.Intersects(w)) continue;
                bool ok = true;
                foreach (Filter f in filters)
                {
                    if (!Matches(f, w.Tags)) { ok = false; break; }
                }
                if (ok) result.Add(w);
            }
            return result;
        }

        Filter ReadFilter()
        {
            pos++;
            SkipSpace();
            Filter f = new Filter();
            bool negated = Peek() == '!';
            if (negated) { pos++; SkipSpace(); }
            f.Key = ReadString();
            SkipSpace();
            if (Peek() == ']')
            {
                pos++;
                f.Op = negated ? "!" : "";
                return f;
            }
            if (negated) throw new QueryException("[!key] takes no value, at " + pos);
            if (Peek() == '!') { f.Op = "!"; pos++; }
            else f.Op = "";
            if (Peek() == '=' || Peek() == '~') { f.Op += text[pos]; pos++; }
            else throw new QueryException("expected = or ~ in filter at " + pos);
            SkipSpace();
            f.Value = ReadString();
            SkipSpace();
            bool ignoreCase = false;
            if (Peek() == ',')
            {
                pos++;
                SkipSpace();
                if (Peek() != 'i') throw new QueryException("expected i after , at " + pos);
                pos++;
                SkipSpace();
                ignoreCase = true;
            }
            Expect(']');
            if (f.Op.EndsWith("~"))
            {
                // These are .NET regular expressions, not the POSIX ones Overpass uses, so some
                // patterns match differently.
                try { f.Pattern = new Regex(f.Value, ignoreCase ? RegexOptions.IgnoreCase : RegexOptions.None); }
                catch (ArgumentException e) { throw new QueryException("bad regular expression: " + e.Message); }
            }
            else if (ignoreCase) throw new QueryException(",i needs a ~ filter");
            return f;
        }

        static bool Matches(Filter f, Dictionary<string, string> tags)
        {
            string v;
            bool has = tags.TryGetValue(f.Key, out v);
            switch (f.Op)
            {
                case "": return has;
                case "!": return !has;
                case "=": return has && v == f.Value;
                case "!=": return !has || v != f.Value;
                case "~": return has && f.Pattern.IsMatch(v);
                default: return !has || !f.Pattern.IsMatch(v);
            }
        }

        Box ReadBox()
        {
            pos++;
            double s = ReadNumber(); Expect(',');
            double w = ReadNumber(); Expect(',');
            double n = ReadNumber(); Expect(',');
            double e = ReadNumber(); Expect(')');
            // A west greater than east is refused here, while Overpass reads such a box as
            // crossing the 180th meridian.
            if (s > n || s < -90 || n > 90 || w < -180 || e > 180 || w > e) throw new QueryException("bad bbox (south,west,north,east)");
            return new Box(s, w, n, e);
        }

        void WriteOut(Utf8JsonWriter json, List<AreaWay> set)
        {
            string verbosity = "body";
            bool geom = false, bb = false, center = false;
            while (true)
            {
                SkipSpace();
                if (Peek() == ';') break;
                string word = ReadString();
                switch (word)
                {
                    // meta prints the same as body here, without the version, timestamp, changeset
                    // and user fields that Overpass adds.
                    case "ids": case "skel": case "body": case "tags": case "meta": verbosity = word; break;
                    case "geom": geom = true; break;
                    case "bb": bb = true; break;
                    case "center": center = true; break;
                    // qt is accepted but the output stays in id order, while Overpass orders qt
                    // output by quadtile.
                    case "qt": case "asc": break;
                    default: throw new QueryException("unsupported out mode: " + word);
                }
            }
            bool nodes = verbosity == "skel" || verbosity == "body" || verbosity == "meta";
            bool tags = verbosity == "tags" || verbosity == "body" || verbosity == "meta";
            List<AreaWay> sorted = new List<AreaWay>(set);
            sorted.Sort((a, b) => a.Id.CompareTo(b.Id));
            foreach (AreaWay w in sorted)
            {
                json.WriteStartObject();
                json.WriteString("type", "way");
                json.WriteNumber("id", w.Id);
                if (geom || bb)
                {
                    json.WriteStartObject("bounds");
                    json.WriteNumber("minlat", w.MinLat);
                    json.WriteNumber("minlon", w.MinLon);
                    json.WriteNumber("maxlat", w.MaxLat);
                    json.WriteNumber("maxlon", w.MaxLon);
                    json.WriteEndObject();
                }
                if (center)
                {
                    json.WriteStartObject("center");
                    json.WriteNumber("lat", Math.Round((w.MinLat + w.MaxLat) / 2, 7));
                    json.WriteNumber("lon", Math.Round((w.MinLon + w.MaxLon) / 2, 7));
                    json.WriteEndObject();
                }
                if (nodes)
                {
                    json.WriteStartArray("nodes");
                    foreach (long id in w.NodeIds) json.WriteNumberValue(id);
                    json.WriteEndArray();
                }
                if (geom)
                {
                    json.WriteStartArray("geometry");
                    foreach (double[] p in w.Points)
                    {
                        json.WriteStartObject();
                        json.WriteNumber("lat", p[0]);
                        json.WriteNumber("lon", p[1]);
                        json.WriteEndObject();
                    }
                    json.WriteEndArray();
                }
                if (tags && w.Tags.Count > 0)
                {
                    json.WriteStartObject("tags");
                    foreach (KeyValuePair<string, string> t in w.Tags) json.WriteString(t.Key, t.Value);
                    json.WriteEndObject();
                }
                json.WriteEndObject();
            }
        }

        // A quoted string ("..." or '...', with backslash escapes) or a bare word.
        string ReadString()
        {
            SkipSpace();
            char q = Peek();
            StringBuilder sb = new StringBuilder();
            if (q == '"' || q == '\'')
            {
                pos++;
                while (pos < text.Length && text[pos] != q)
                {
                    if (text[pos] == '\\' && pos + 1 < text.Length) pos++;
                    sb.Append(text[pos]);
                    pos++;
                }
                if (pos >= text.Length) throw new QueryException("unterminated string");
                pos++;
                return sb.ToString();
            }
            while (pos < text.Length && (char.IsLetterOrDigit(text[pos]) || text[pos] == '_' || text[pos] == ':' || text[pos] == '.' || text[pos] == '-'))
            {
                sb.Append(text[pos]);
                pos++;
            }
            if (sb.Length == 0) throw new QueryException("expected a name at " + pos);
            return sb.ToString();
        }

        double ReadNumber()
        {
            SkipSpace();
            int start = pos;
            while (pos < text.Length && "+-.eE0123456789".IndexOf(text[pos]) >= 0) pos++;
            double v;
            if (!double.TryParse(text.Substring(start, pos - start), NumberStyles.Float, CultureInfo.InvariantCulture, out v))
                throw new QueryException("expected a number at " + start);
            return v;
        }

        bool TryWord(string word)
        {
            SkipSpace();
            if (string.CompareOrdinal(text, pos, word, 0, word.Length) != 0) return false;
            int after = pos + word.Length;
            if (after < text.Length && char.IsLetterOrDigit(text[after])) return false;
            pos = after;
            return true;
        }

        void Expect(char c)
        {
            SkipSpace();
            if (Peek() != c) throw new QueryException("expected '" + c + "' at " + pos);
            pos++;
        }

        char Peek()
        {
            return pos < text.Length ? text[pos] : '\0';
        }

        void SkipSpace()
        {
            while (pos < text.Length && char.IsWhiteSpace(text[pos])) pos++;
        }
    }
}
