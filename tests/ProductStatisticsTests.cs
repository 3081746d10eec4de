/*
 * Checks the rates ProductStatistics derives from SetData, and its save and reload through a JSON
 * file at the static dataFilePath. RunThreeCycles points that path at a fresh temp folder before
 * feeding three cycles. The first fact also sets the static recentCount to 2 and puts back 5 in
 * finally, so other tests see the usual value.
 */
using System.IO;
using Tools.CQ.LI.Maths;
using Xunit;

namespace Tests
{
    // Every test that calls SetData shares the static ProductStatistics.dataFilePath.
    [CollectionDefinition(nameof(ProductStatistics), DisableParallelization = true)]
    public class ProductStatisticsCollection
    {
    }

    [Collection(nameof(ProductStatistics))]
    public class ProductStatisticsTests
    {
        // Three cycles of 1, 2 and 3 s: average 2000 ms, the last 2 cycles average 2500 ms.
        internal static void RunThreeCycles(ProductStatistics statistics)
        {
            ProductStatistics.dataFilePath = Path.Combine(Directory.CreateTempSubdirectory().FullName, "statistics.json");
            statistics.SetData(1, 1, 800, 1000);
            statistics.SetData(2, 2, 900, 2000);
            statistics.SetData(3, 2, 700, 3000);
        }

        [Fact]
        public void SetDataComputesTheRatesAndSaves()
        {
            int changes = 0;
            // With 2, RecentUph covers the cycles of 2000 and 3000 ms, which average 2500, and
            // 3600000 / 2500 gives 1440.
            ProductStatistics.recentCount = 2;
            try
            {
                var statistics = new ProductStatistics();
                statistics.PropertyChanged += (sender, e) => changes++;
                RunThreeCycles(statistics);

                // The average of 1000, 2000 and 3000 ms is 2000, and 3600000 / 2000 = 1800. The
                // last cycle alone gives 3600000 / 3000 = 1200, and its moving time is 3000 - 700
                // = 2300.
                Assert.Equal(2000f, statistics.AveragePeriod);
                Assert.Equal(1800f, statistics.UnitsPerHour);
                Assert.Equal(1200f, statistics.CurrentUPH);
                Assert.Equal(1440f, statistics.RecentUph);
                Assert.Equal(2300f, statistics.MovingTime);
                Assert.True(changes > 0);
                Assert.True(File.Exists(ProductStatistics.dataFilePath));

                // A call with zero counts is expected to leave the average period as it was.
                statistics.SetData(0, 0, 700, 3000);
                Assert.Equal(2000f, statistics.AveragePeriod);
            }
            finally
            {
                ProductStatistics.recentCount = 5;
            }
        }

        [Fact]
        public void LoadDataRestoresWhatSetDataSaved()
        {
            var saved = new ProductStatistics();
            RunThreeCycles(saved);
            saved.SetData(4, 3, 600, 4000);
            // Only a loaded file sets PlanCount.
            File.WriteAllText(ProductStatistics.dataFilePath, File.ReadAllText(ProductStatistics.dataFilePath).Replace("\"PlanCount\":0", "\"PlanCount\":100"));

            var loaded = new ProductStatistics();
            loaded.LoadData();
            Assert.Equal(saved.AveragePeriod, loaded.AveragePeriod);
            Assert.Equal(saved.UnitsPerHour, loaded.UnitsPerHour);
            Assert.Equal(4000f, loaded.CycleTime);
            Assert.Equal(600f, loaded.TestingTime);
            // The loaded values follow the last cycle: 4000 - 600 = 3400.
            Assert.Equal(3400f, loaded.MovingTime);
            Assert.Equal(4L, loaded.TotalCount);
            Assert.Equal(3L, loaded.GoCount);
            Assert.Equal(100L, loaded.PlanCount);
            // The current and recent rates are expected to come back as 0 after a load.
            Assert.Equal(0f, loaded.CurrentUPH);
            Assert.Equal(0f, loaded.RecentUph);

            ProductStatistics.dataFilePath = ProductStatistics.dataFilePath + ".missing";
            // Loading a path that does not exist must keep the values already loaded.
            loaded.LoadData();
            Assert.Equal(4L, loaded.TotalCount);
            Assert.Equal(saved.AveragePeriod, loaded.AveragePeriod);
        }
    }
}
