/*
 * Checks the CSV export of CsvStatisticsService and its reload from JSON, using counts built by
 * CollectSome and read back through Export, which writes each CSV into a fresh temp folder. The
 * first fact checks the yield and the per-bin percentages. The second reloads the saved JSON into
 * a new service and expects an identical CSV.
 */
using System.IO;
using SdkLibrary.Maths.Statistics.BinStatistics;
using Xunit;

namespace Tests
{
    // The service saves to CsvStatisticsServiceData.json in the working directory, so these tests
    // share one class and never run in parallel.
    public class CsvStatisticsServiceTests
    {
        private static string Export(CsvStatisticsService service)
        {
            var file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "statistics.csv");
            service.OutCsvFile(file);
            return File.ReadAllText(file);
        }

        private static CsvStatisticsService CollectSome()
        {
            var service = new CsvStatisticsService();
            service.Initialize();
            service.CollectTested(Site.Site1, 8, 7);
            service.CollectSoftwareBin(Site.Site1);
            service.CollectSoftwareBin(Site.Site1);
            service.CollectSoftwareBin(Site.Site1);
            service.CollectSoftwareBin(Site.Site2);
            service.CollectHardwareBin(Site.Site3);
            return service;
        }

        [Fact]
        public void CsvShowsYieldAndPercentagesOfEachBinKind()
        {
            var lines = Export(CollectSome()).Split('\n');

            // 8 tested and 7 passed leave 1 failed, and 7 / 8 gives the 87.5 yield.
            Assert.Contains("Site1,8,7,1,87.5", lines[1]);
            // Percentages are taken within each bin kind across sites: Site1's 3 of the 4 software
            // bins give 75 and Site2's 1 gives 25, while the only hardware bin gives 100.
            Assert.Contains(lines, line => line.StartsWith("Software,Site1,Bin[1],P PASS,描述信息,3,75"));
            Assert.Contains(lines, line => line.StartsWith("Software,Site2,Bin[1],P PASS,描述信息,1,25"));
            Assert.Contains(lines, line => line.StartsWith("Hardware,Site3,Bin[1],P PASS,描述信息,1,100"));
        }

        [Fact]
        public void LoadFromJsonRestoresWhatTheCollectMethodsSaved()
        {
            var expected = Export(CollectSome());

            var loaded = new CsvStatisticsService();
            loaded.Initialize();
            // The relative name resolves against the working directory, where the collect calls in
            // CollectSome saved the data.
            loaded.LoadFromJson("CsvStatisticsServiceData.json");
            Assert.Equal(expected, Export(loaded));

            // Loading a missing file must leave the counts already loaded unchanged.
            loaded.LoadFromJson("missing.json");
            Assert.Equal(expected, Export(loaded));
        }
    }
}
