/*
 * Drives InfluxV2UploadService against the in-process WriteEndpoint from InfluxDbStub. A free
 * loopback port is found by opening and closing a TcpListener on port 0. Three uploaders with
 * batch size 2, differing only in token and Enabled, post the same ProductStatistics. The fact
 * then checks which buckets received points and what the first point holds. It joins the
 * ProductStatistics collection because RunThreeCycles sets the static data file path.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using InfluxDbStub;
using Tools.CQ.LI.Maths;
using Tools.CQ.LI.Service;
using Tools.CQ.LI.interfaces;
using Xunit;

namespace Tests
{
    [Collection(nameof(ProductStatistics))]
    public class InfluxV2UploadServiceTests
    {
        /// <summary>
        /// Its Tags are null, so this checks that a provider without tags can still be posted.
        /// </summary>
        private sealed class LogFolder : IMetricProvider
        {
            public string Measurement => "log_folder";
            public IDictionary<string, string> Tags => null;
            public IDictionary<string, object> Fields => new Dictionary<string, object> { ["Path"] = @"C:\logs\" };
        }

        [Fact]
        public void UploadPostsBatchesOfStatisticsToTheWriteEndpoint()
        {
            var port = new TcpListener(IPAddress.Loopback, 0);
            port.Start();
            var url = $"http://127.0.0.1:{((IPEndPoint)port.LocalEndpoint).Port}/";
            port.Stop();
            var statistics = new ProductStatistics();
            ProductStatisticsTests.RunThreeCycles(statistics);

            using var endpoint = new WriteEndpoint(url, "right-token");
            InfluxV2UploadService Uploader(string bucket, string token, bool enabled = true) => new InfluxV2UploadService(new InfluxV2Options
            {
                Url = url, Org = "org", Bucket = bucket, Token = token, Enabled = enabled, BatchSize = 2, SilentFail = false,
            });
            var refused = Uploader("refused", "wrong-token");
            var disabled = Uploader("disabled", "right-token", enabled: false);
            var accepted = Uploader("machines", "right-token");
            foreach (var uploader in new[] { refused, disabled, accepted })
            {
                uploader.Upload(statistics);
                uploader.Upload(statistics);
            }

            // Two uploads fill one batch of 2, so the accepted uploader posts before Dispose; the
            // test polls up to 5 s instead of expecting the points at once.
            Assert.True(SpinWait.SpinUntil(() => endpoint.Points("machines").Count == 2, TimeSpan.FromSeconds(5)));
            // Dispose posts what is left: a refused post must not end the process, and the
            // folder reaches the endpoint.
            refused.Upload(statistics);
            accepted.Upload(new LogFolder());
            refused.Dispose();
            disabled.Dispose();
            accepted.Dispose();
            var point = endpoint.Points("machines")[0];
            Assert.Equal("product_statistics", point.Measurement);
            Assert.Equal(Environment.MachineName, point.Tags["machine"]);
            // The stub reads i-suffixed integers as long, so the counts compare as 3L and 2L from
            // the last cycle, while AveragePeriod arrives as a double, (1000 + 2000 + 3000) / 3.
            Assert.Equal(3L, point.Fields["TotalCount"]);
            Assert.Equal(2L, point.Fields["GoCount"]);
            Assert.Equal(2000.0, point.Fields["AveragePeriod"]);
            // Index 2 is the third point in the bucket, after the two statistics, and the path
            // with its trailing backslash must come back unchanged.
            Assert.Equal(@"C:\logs\", endpoint.Points("machines")[2].Fields["Path"]);
            // The wrong token draws 401, so nothing is stored, and the disabled uploader posts
            // nothing at all.
            Assert.Empty(endpoint.Points("refused"));
            Assert.Empty(endpoint.Points("disabled"));
        }
    }
}
