/*
 * Runs and holds one height calibration. It measures every nozzle and every station through
 * caller-supplied functions, hands the results to HeightCalibrationCalculator and keeps the
 * outcome as CurrentData. CalculateTargetZ works only while that data has Status Valid, which a
 * successful calibration or a loaded file can give. Reset and a missing file give None, and a
 * failed load or calibration gives Invalid. Load and save are synchronous file operations returned
 * as completed tasks, and progress and errors go out as timestamped OnLogMessage events.
 */
using Tools.CQ.LI.interfaces;
using Tools.CQ.LI.Maths;
using Tools.CQ.LI.Models;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Tools.CQ.LI.Service
{
    /// <summary>
    /// 校准服务实现
    /// </summary>
    public class CalibrationService : ICalibrationService
    {
        private CalibrationData _currentData;
        private readonly HeightCalibrationCalculator _calculator;

        public CalibrationService()
        {
            _calculator = new HeightCalibrationCalculator();
            _currentData = new CalibrationData();
        }

        public CalibrationData CurrentData => _currentData;

        public event EventHandler<CalibrationData> OnDataUpdated;
        public event EventHandler<string> OnLogMessage;

        public Task<bool> LoadDataAsync(string filePath)
        {
            try
            {
                if (!System.IO.File.Exists(filePath))
                {
                    // A missing file counts as success with an empty, uncalibrated data set, and
                    // no OnDataUpdated is raised.
                    RaiseLog("校准文件不存在，将创建新数据");
                    _currentData = new CalibrationData();
                    return Task.FromResult(true);
                }

                string json = System.IO.File.ReadAllText(filePath);
                // Status comes from the file, so a file saved after a good calibration loads
                // straight back as Valid.
                _currentData = Newtonsoft.Json.JsonConvert.DeserializeObject<CalibrationData>(json);

                RaiseLog($"校准数据加载成功：{_currentData.LastCalibrationTime}");
                RaiseDataUpdated();
                return Task.FromResult(true);
            }
            catch (Exception ex)
            {
                RaiseLog($"加载校准数据失败：{ex.Message}");
                _currentData = new CalibrationData { Status = CalibrationStatus.Invalid };
                return Task.FromResult(false);
            }
        }

        public Task<bool> SaveDataAsync(string filePath)
        {
            try
            {
                string json = Newtonsoft.Json.JsonConvert.SerializeObject(_currentData, Newtonsoft.Json.Formatting.Indented);
                System.IO.File.WriteAllText(filePath, json);

                RaiseLog($"校准数据已保存：{filePath}");
                return Task.FromResult(true);
            }
            catch (Exception ex)
            {
                RaiseLog($"保存校准数据失败：{ex.Message}");
                return Task.FromResult(false);
            }
        }

        public async Task<bool> RunAutoCalibrationAsync(
            int totalNozzles,
            int totalStations,
            Func<int, int, Task<double>> measureNozzleFunc,
            Func<int, int, Task<double>> measureStationFunc)
        {
            try
            {
                RaiseLog("开始自动校准流程...");
                _currentData = new CalibrationData();

                // 1. 测量所有吸嘴
                var nozzleMeasurements = new List<MeasurementResult>();
                // Every nozzle is measured at station 1, and every station is measured with nozzle
                // 1. Both loops start at 1, so the references exist whenever both totals are at
                // least 1. If either total is 0, the calculator returns Invalid and this method
                // returns false.
                int refStation = 1;
                for (int i = 1; i <= totalNozzles; i++)
                {
                    RaiseLog($"正在测量吸嘴 {i}...");
                    double position = await measureNozzleFunc(i, refStation);
                    nozzleMeasurements.Add(new MeasurementResult
                    {
                        Id = i,
                        MotorPosition = position,
                        Timestamp = DateTime.Now
                    });
                }

                // 2. 测量所有工位
                var stationMeasurements = new List<MeasurementResult>();
                int refNozzle = 1;
                for (int i = 1; i <= totalStations; i++)
                {
                    RaiseLog($"正在测量工位 {i}...");
                    double position = await measureStationFunc(refNozzle, i);
                    stationMeasurements.Add(new MeasurementResult
                    {
                        Id = i,
                        MotorPosition = position,
                        Timestamp = DateTime.Now
                    });
                }

                // 3. 计算校准数据
                _currentData = _calculator.Calculate(refNozzle, refStation, nozzleMeasurements, stationMeasurements);

                RaiseLog($"✓ 校准完成，状态：{_currentData.Status}");
                RaiseDataUpdated();

                // Returns true only for a Valid result; OnDataUpdated fires either way.
                return _currentData.Status == CalibrationStatus.Valid;
            }
            catch (Exception ex)
            {
                RaiseLog($"✗ 校准失败：{ex.Message}");
                // Marks whichever data set is current when the failure happens, the fresh empty
                // one or the calculated one, as Invalid.
                _currentData.Status = CalibrationStatus.Invalid;
                RaiseDataUpdated();
                return false;
            }
        }

        public double CalculateTargetZ(int nozzleId, int stationId, double processDepth)
        {
            if (!ValidateCalibration())
                throw new InvalidOperationException("校准数据无效");

            // The calculator throws ArgumentException for a nozzle or station id that was not
            // measured.
            return _calculator.GetTargetZ(_currentData, nozzleId, stationId, processDepth);
        }

        public bool ValidateCalibration()
        {
            return _currentData?.Status == CalibrationStatus.Valid;
        }

        public void Reset()
        {
            // A new data set has Status None, so CalculateTargetZ throws until a calibration or
            // load succeeds.
            _currentData = new CalibrationData();
            RaiseLog("校准数据已重置");
            RaiseDataUpdated();
        }

        private void RaiseDataUpdated()
        {
            OnDataUpdated?.Invoke(this, _currentData);
        }

        private void RaiseLog(string message)
        {
            OnLogMessage?.Invoke(this, $"[{DateTime.Now:HH:mm:ss.fff}] {message}");
        }
    }
}
