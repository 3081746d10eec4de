/*
 * Exercises CalibrationService through two xUnit facts that feed it the fixed readings below by
 * way of Calibrate. The first fact checks that target Z is refused before calibration and for a
 * nozzle outside the calibrated range, and that a run with zero nozzles fails and leaves the
 * service invalid. The second saves a calibration, loads it into a fresh service and resets it,
 * then checks how a missing and a malformed file are reported.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Tools.CQ.LI.Models;
using Tools.CQ.LI.Service;
using Xunit;

namespace Tests
{
    public class CalibrationTests
    {
        // Nozzles 1..3 measured at station 1, stations 1..2 measured with nozzle 1.
        private static readonly double[] NozzlePositions = { 10.0, 10.3, 9.8 };
        private static readonly double[] StationPositions = { 5.0, 5.2 };
        /// <summary>
        /// For nozzle 2, station 2 and depth 1.0 this is 10.9: the nozzle 1 reading 10.0, less
        /// nozzle 2's 0.3 above it, plus station 2's 0.2 above station 1, plus the depth.
        /// </summary>
        private const double ExpectedTargetZ = 10.0 + (10.0 - 10.3) + (5.2 - 5.0) + 1.0;

        private static Task<bool> Calibrate(CalibrationService service, int nozzles, int stations)
        {
            // Readings are looked up by 1-based number, so nozzle and station counts must stay
            // within 3 and 2 to match the arrays.
            return service.RunAutoCalibrationAsync(nozzles, stations,
                (nozzle, station) => Task.FromResult(NozzlePositions[nozzle - 1]),
                (nozzle, station) => Task.FromResult(StationPositions[station - 1]));
        }

        [Fact]
        public async Task AutoCalibrationGivesTargetZAndRefusesWhatWasNotCalibrated()
        {
            var service = new CalibrationService();
            Assert.Throws<InvalidOperationException>(() => service.CalculateTargetZ(1, 1, 1.0));

            Assert.True(await Calibrate(service, 3, 2));
            // Compared to 9 decimal places, since the sums of doubles are not exact.
            Assert.Equal(ExpectedTargetZ, service.CalculateTargetZ(2, 2, 1.0), 9);
            Assert.Throws<ArgumentException>(() => service.CalculateTargetZ(4, 1, 1.0));

            Assert.False(await Calibrate(service, 0, 2));
            Assert.False(service.ValidateCalibration());
        }

        [Fact]
        public async Task CalibrationFileRoundTripsAndBadFilesAreHandled()
        {
            var dir = Directory.CreateTempSubdirectory().FullName;
            var file = Path.Combine(dir, "calibration.json");
            var service = new CalibrationService();
            Assert.True(await Calibrate(service, 3, 2));
            Assert.True(await service.SaveDataAsync(file));

            var loaded = new CalibrationService();
            Assert.True(await loaded.LoadDataAsync(file));
            Assert.Equal(ExpectedTargetZ, loaded.CalculateTargetZ(2, 2, 1.0), 9);
            loaded.Reset();
            Assert.Throws<InvalidOperationException>(() => loaded.CalculateTargetZ(2, 2, 1.0));

            // A missing file counts as success and leaves status None, while the malformed JSON
            // below gives false and status Invalid.
            Assert.True(await loaded.LoadDataAsync(Path.Combine(dir, "missing.json")));
            Assert.Equal(CalibrationStatus.None, loaded.CurrentData.Status);

            File.WriteAllText(file, "{ broken");
            Assert.False(await loaded.LoadDataAsync(file));
            Assert.Equal(CalibrationStatus.Invalid, loaded.CurrentData.Status);
        }
    }
}
