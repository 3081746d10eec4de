using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using InfluxDbStub;
using Tools.CQ.LI.Maths;
using Tools.CQ.LI.Service;
using Xunit;

namespace Tests
{
    [Collection(nameof(ProductStatistics))]
    public class InfluxV2UploadServiceTests
    {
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
                Url = url, Org = "org", Bucket = bucket, Token = token, Enabled = enabled, BatchSize = 2,
            });
            var refused = Uploader("refused", "wrong-token");
            var disabled = Uploader("disabled", "right-token", enabled: false);
            var accepted = Uploader("machines", "right-token");
            foreach (var uploader in new[] { refused, disabled, accepted })
            {
                uploader.Upload(statistics);
                uploader.Upload(statistics);
            }

            Assert.True(SpinWait.SpinUntil(() => endpoint.Points("machines").Count == 2, TimeSpan.FromSeconds(5)));
            refused.Dispose();
            disabled.Dispose();
            accepted.Dispose();
            var point = endpoint.Points("machines")[0];
            Assert.Equal("product_statistics", point.Measurement);
            Assert.Equal(Environment.MachineName, point.Tags["machine"]);
            Assert.Equal(3L, point.Fields["TotalCount"]);
            Assert.Equal(2L, point.Fields["GoCount"]);
            Assert.Equal(2000.0, point.Fields["AveragePeriod"]);
            Assert.Empty(endpoint.Points("refused"));
            Assert.Empty(endpoint.Points("disabled"));
        }
    }
}
