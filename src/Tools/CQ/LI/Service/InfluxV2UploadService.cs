/*
 * Sends metrics to an InfluxDB 2 write endpoint in line protocol without blocking the caller.
 * Upload formats one line and puts it in a bounded queue. A single background thread gathers lines
 * into batches of BatchSize and posts each batch. With SilentFail on, a full queue, a failed send
 * or a formatting error loses data rather than stalling the caller. Dispose stops the loop, which
 * then sends what it can still take before the one-second join ends.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Threading;
using Tools.CQ.LI.interfaces;

namespace Tools.CQ.LI.Service
{
    public sealed class InfluxV2UploadService : IDisposable
    {
        private readonly InfluxV2Options _opt;
        /// <summary>
        /// Bounded by QueueCapacity and shared between Upload callers and the worker thread;
        /// BlockingCollection handles the synchronization.
        /// </summary>
        private readonly BlockingCollection<string> _queue;
        private readonly Thread _worker;
        private readonly string _writeUrl;
        private volatile bool _running = true;

        public InfluxV2UploadService(InfluxV2Options opt)
        {
            _opt = opt ?? throw new ArgumentNullException(nameof(opt));
            _queue = new BlockingCollection<string>(opt.QueueCapacity);
            // Org and bucket are escaped for the query string; precision=ns matches the
            // nanosecond timestamps BuildLine writes.
            _writeUrl = $"{_opt.Url.TrimEnd('/')}/api/v2/write?org={WebUtility.UrlEncode(_opt.Org)}&bucket={WebUtility.UrlEncode(_opt.Bucket)}&precision=ns";

            // A background thread, so it does not keep the process alive if Dispose is never
            // called.
            _worker = new Thread(WorkerLoop) { IsBackground = true, Name = "InfluxV2Uploader" };
            _worker.Start();
        }

        public void Upload(IMetricProvider metric)
        {
            if (!_opt.Enabled || metric == null) return;
            try
            {
                string line = BuildLine(metric);
                _queue.TryAdd(line); // 非阻塞入队，满了就丢
            }
            catch
            {
                // With SilentFail off, errors from BuildLine reach the caller, for example a null
                // tag value passed to Escape. TryAdd's false result is not an exception, so a
                // dropped line is never reported.
                if (!_opt.SilentFail) throw;
            }
        }

        private void WorkerLoop()
        {
            var batch = new List<string>(_opt.BatchSize);
            while (_running)
            {
                try
                {
                    // The 100 ms timeout lets the loop notice _running turning false. A partial
                    // batch is not sent on a timeout; it waits for more lines or for shutdown.
                    if (!_queue.TryTake(out var item, 100))
                        continue;

                    batch.Add(item);
                    if (batch.Count >= _opt.BatchSize)
                        Flush(batch);
                }
                catch
                {
                    // 吞掉以避免工作线程异常退出
                }
            }

            // Sends what is left after the loop stops, the lines still queued too, if the worker
            // reaches this point before Join gives up.
            try
            {
                while (_queue.TryTake(out var item))
                    batch.Add(item);
                if (batch.Count > 0)
                    Flush(batch);
            }
            catch
            {
                // 吞掉以避免工作线程异常退出
            }
        }

        private void Flush(List<string> batch)
        {
            try
            {
                var payload = string.Join("\n", batch);
                var data = Encoding.UTF8.GetBytes(payload);

                var req = (HttpWebRequest)WebRequest.Create(_writeUrl);
                req.Method = "POST";
                req.ContentType = "text/plain; charset=utf-8";
                req.ContentLength = data.Length;
                req.Headers["Authorization"] = "Token " + _opt.Token;
                req.Timeout = _opt.TimeoutSeconds * 1000;

                using (var s = req.GetRequestStream())
                {
                    s.Write(data, 0, data.Length);
                }

                using (var resp = (HttpWebResponse)req.GetResponse()) { }
            }
            catch
            {
                // With SilentFail off, the exception goes up to WorkerLoop, whose catch swallows
                // it. In both cases the batch is cleared in finally, so its lines are lost.
                if (!_opt.SilentFail) throw;
            }
            finally
            {
                batch.Clear();
            }
        }

        public void Dispose()
        {
            // Stops the loop and completes the queue, so later TryAdd calls in Upload throw and
            // are caught there. The worker gets at most one second to drain before the queue is
            // disposed.
            _running = false;
            _queue.CompleteAdding();
            try { _worker.Join(1000); } catch { }
            _queue.Dispose();
        }
        /// <summary>
        /// Builds "measurement,tag=value field=value timestamp". Example: product_statistics with
        /// tag machine=M1 and fields TotalCount 5 and CycleTime 1800 gives
        /// "product_statistics,machine=M1 TotalCount=5i,CycleTime=1800" followed by the nanosecond
        /// time.
        /// </summary>
        private static string BuildLine(IMetricProvider metric)
        {
            var sb = new System.Text.StringBuilder();

            // measurement
            sb.Append(Escape(metric.Measurement));

            // tags（IDictionary<string,string> 可能为 null）
            if (metric.Tags != null)
            {
                foreach (var kv in metric.Tags)
                {
                    sb.Append(',')
                      .Append(Escape(kv.Key)).Append('=')
                      .Append(Escape(kv.Value));
                }
            }

            sb.Append(' ');

            // fields（IDictionary非空）
            bool first = true;
            foreach (var kv in metric.Fields)
            {
                if (!first) sb.Append(',');
                first = false;
                sb.Append(Escape(kv.Key)).Append('=')
                  .Append(FormatValue(kv.Value));
            }

            // timestamp（毫秒->纳秒）
            long nowNs = System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() * 1_000_000;
            sb.Append(' ').Append(nowNs);

            return sb.ToString();
        }


        private static string FormatValue(object v)
        {
            switch (v)
            {
                // Integers get the i suffix so Influx stores them as integers. Floats and doubles
                // use the invariant culture, which gives a dot as the decimal separator.
                case int i: return i + "i";
                case long l: return l + "i";
                case float f: return f.ToString(System.Globalization.CultureInfo.InvariantCulture);
                case double d: return d.ToString(System.Globalization.CultureInfo.InvariantCulture);
                case bool b: return b ? "true" : "false";
                // Anything else becomes a quoted string field with backslashes and double quotes
                // escaped.
                default: return "\"" + v.ToString().Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
            }
        }

        private static string Escape(string s)
        {
            // Backslashes are doubled first, so the backslashes added by the later replacements
            // are not doubled again.
            return s.Replace("\\", "\\\\").Replace(" ", "\\ ").Replace(",", "\\,").Replace("=", "\\=");
        }
    }

    public class InfluxV2Options
    {
        public bool Enabled { get; set; } = true;      // 直接开启
        public string Url { get; set; } = "http://localhost:8086";
        public string Org { get; set; }
        public string Bucket { get; set; }
        public string Token { get; set; }
        public bool SilentFail { get; set; } = true;
        public int QueueCapacity { get; set; } = 1000;
        public int BatchSize { get; set; } = 10;
        public int TimeoutSeconds { get; set; } = 3;
    }

}
