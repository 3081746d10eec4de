// Stand-in for an InfluxDB 2 server's write endpoint (POST /api/v2/write), which cannot be had on
// these machines. It checks the token, org and bucket, parses the line protocol, keeps each point
// under its bucket in memory and prints it. Nothing else of the server is there.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace InfluxDbStub
{
    public record Point(string Measurement, IReadOnlyDictionary<string, string> Tags, IReadOnlyDictionary<string, object> Fields, long? Timestamp);

    public sealed class WriteEndpoint : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _token;
        private readonly Dictionary<string, List<Point>> _buckets = new Dictionary<string, List<Point>>();

        public WriteEndpoint(string prefix, string token)
        {
            _token = token;
            _listener.Prefixes.Add(prefix);
            _listener.Start();
            new Thread(Serve) { IsBackground = true, Name = "InfluxDbStub" }.Start();
        }

        /// <summary>
        /// A copy of the points written to the bucket so far.
        /// </summary>
        public IReadOnlyList<Point> Points(string bucket)
        {
            lock (_buckets)
                return _buckets.TryGetValue(bucket, out var points) ? points.ToList() : new List<Point>();
        }

        public void Dispose() => _listener.Close();

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try { context = _listener.GetContext(); }
                catch { return; } // closed
                context.Response.StatusCode = Write(context.Request);
                context.Response.Close();
            }
        }

        private int Write(HttpListenerRequest request)
        {
            if (request.HttpMethod != "POST" || request.Url.AbsolutePath != "/api/v2/write")
                return 404;
            if (request.Headers["Authorization"] != "Token " + _token)
                return 401;
            string bucket = request.QueryString["bucket"];
            if (string.IsNullOrEmpty(request.QueryString["org"]) || string.IsNullOrEmpty(bucket))
                return 400;

            string body;
            // The body is read as plain UTF-8 whatever Content-Encoding says, so a gzip-compressed
            // write fails to parse here, while InfluxDB 2 accepts gzip bodies.
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                body = reader.ReadToEnd();
            // All lines must parse before any is kept.
            var points = new List<Point>();
            foreach (var line in body.Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.Length > 0))
            {
                var point = Parse(line);
                if (point == null)
                    return 400;
                points.Add(point);
            }

            lock (_buckets)
            {
                // A bucket that has no list yet is created on the first write, and the org value
                // is never looked up, whereas InfluxDB 2 answers 404 for a bucket that does not
                // exist.
                if (!_buckets.ContainsKey(bucket))
                    _buckets[bucket] = new List<Point>();
                _buckets[bucket].AddRange(points);
            }
            foreach (var point in points)
                Console.WriteLine($"{bucket}: {point.Measurement} {string.Join(",", point.Tags)} {string.Join(",", point.Fields)} {point.Timestamp}");
            return 204;
        }

        /// <summary>
        /// measurement[,tag=value...] field=value[,field=value...] [timestamp], or null when the
        /// line is not line protocol.
        /// </summary>
        private static Point Parse(string line)
        {
            var head = Split(line, ' ', false, 2);
            if (head.Count < 2)
                return null;
            var tail = Split(head[1], ' ', true, 2);
            var series = Split(head[0], ',', false);
            var tags = new Dictionary<string, string>();
            foreach (var tag in series.Skip(1))
            {
                var pair = Split(tag, '=', false);
                if (pair.Count != 2 || pair[0].Length == 0 || pair[1].Length == 0)
                    return null;
                tags[Unescape(pair[0])] = Unescape(pair[1]);
            }
            var fields = new Dictionary<string, object>();
            foreach (var field in Split(tail[0], ',', true))
            {
                var pair = Split(field, '=', true, 2);
                if (pair.Count != 2 || pair[0].Length == 0 || !TryParseValue(pair[1], out var value))
                    return null;
                fields[Unescape(pair[0])] = value;
            }
            long timestamp = 0;
            // The timestamp is kept as written, the precision query parameter is ignored, and a
            // line without one keeps null; InfluxDB 2 scales it by precision and gives such a line
            // the server's time.
            if (series[0].Length == 0 || (tail.Count == 2 && !long.TryParse(tail[1], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out timestamp)))
                return null;
            return new Point(Unescape(series[0]), tags, fields, tail.Count == 2 ? timestamp : (long?)null);
        }

        /// <summary>
        /// Splits at the separators that no backslash escapes (nor, with quotes, a string value
        /// holds), into at most maxParts parts; the escapes stay in the parts.
        /// </summary>
        private static List<string> Split(string text, char separator, bool quotes, int maxParts = int.MaxValue)
        {
            var parts = new List<string>();
            bool quoted = false;
            int start = 0;
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] == '\\')
                    i++;
                else if (quotes && text[i] == '"')
                    quoted = !quoted;
                else if (text[i] == separator && !quoted && parts.Count < maxParts - 1)
                {
                    parts.Add(text.Substring(start, i - start));
                    start = i + 1;
                }
            }
            parts.Add(text.Substring(start));
            return parts;
        }

        private static string Unescape(string text) => Regex.Replace(text, @"\\(.)", "$1");

        /// <summary>
        /// Booleans go through bool.TryParse, so t, T, f and F are refused, and u-suffixed unsigned
        /// integers are not parsed at all; InfluxDB 2 accepts both.
        /// </summary>
        private static bool TryParseValue(string text, out object value)
        {
            value = null;
            if (text.Length >= 2 && text[0] == '"' && text[text.Length - 1] == '"')
                value = Unescape(text.Substring(1, text.Length - 2));
            else if (text.EndsWith("i") && long.TryParse(text.Substring(0, text.Length - 1), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var integer))
                value = integer;
            else if (bool.TryParse(text, out var flag))
                value = flag;
            else if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) && double.IsFinite(number))
                value = number;
            return value != null;
        }
    }

    internal static class Program
    {
        /// <summary>
        /// InfluxDbStub [prefix [token]]
        /// </summary>
        private static void Main(string[] args)
        {
            string prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:8086/";
            string token = args.Length > 1 ? args[1] : "example-token";
            using (new WriteEndpoint(prefix, token))
            {
                Console.WriteLine($"InfluxDB 2 write endpoint stand-in listening on {prefix}");
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
