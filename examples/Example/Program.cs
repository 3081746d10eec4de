using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using SdkLibrary.Maths.Statistics.BinStatistics;
using Tools.CQ.LI.Maths;
using Tools.CQ.LI.Service;

namespace Example
{
    /// <summary>
    /// Uses the libraries as a caller would and prints what comes back.
    /// </summary>
    internal static class Program
    {
        private static async Task Main()
        {
            // Simulated measurements: nozzles 1..3 at station 1, stations 1..2 with nozzle 1.
            double[] nozzlePositions = { 10.0, 10.3, 9.8 };
            double[] stationPositions = { 5.0, 5.2 };
            var calibration = new CalibrationService();
            calibration.OnLogMessage += (sender, message) => Console.WriteLine(message);
            bool calibrated = await calibration.RunAutoCalibrationAsync(3, 2,
                (nozzle, station) => Task.FromResult(nozzlePositions[nozzle - 1]),
                (nozzle, station) => Task.FromResult(stationPositions[station - 1]));
            Console.WriteLine($"Calibrated: {calibrated}; target Z of nozzle 2 at station 2, depth 1.0: {calibration.CalculateTargetZ(2, 2, 1.0):F3}");

            // Three cycles of 1, 2 and 3 seconds, 0.8 s of each spent testing, each uploaded to the
            // InfluxDB stand-in that the README starts, which prints the points.
            var statistics = new ProductStatistics();
            using (var upload = new InfluxV2UploadService(new InfluxV2Options
            {
                Url = "http://127.0.0.1:8086", Org = "example", Bucket = "machines", Token = "example-token", BatchSize = 3,
            }))
            {
                for (int i = 1; i <= 3; i++)
                {
                    statistics.SetData(i, i, 800, 1000 * i);
                    upload.Upload(statistics);
                }
            }
            Console.WriteLine($"UnitsPerHour: {statistics.UnitsPerHour}; RecentUph: {statistics.RecentUph}; AveragePeriod: {statistics.AveragePeriod} ms");

            // Site 1 passed 7 of 8 into three software bins, site 2 one; site 3 got a hardware bin.
            var binStatistics = new CsvStatisticsService();
            binStatistics.Initialize();
            binStatistics.CollectTested(Site.Site1, 8, 7);
            for (int i = 0; i < 3; i++)
                binStatistics.CollectSoftwareBin(Site.Site1);
            binStatistics.CollectSoftwareBin(Site.Site2);
            binStatistics.CollectHardwareBin(Site.Site3);
            binStatistics.OutCsvFile("statistics.csv");
            Console.WriteLine("statistics.csv:");
            Console.Write(File.ReadAllText("statistics.csv"));

            var watch = Stopwatch.StartNew();
            PreciseDelay.SpinWait(50);
            Console.WriteLine($"PreciseDelay.SpinWait(50) took {watch.Elapsed.TotalMilliseconds:F2} ms");
        }
    }
}
