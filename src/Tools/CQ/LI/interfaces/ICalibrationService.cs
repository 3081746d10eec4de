using Tools.CQ.LI.Models;
using System;
using System.Threading.Tasks;

namespace Tools.CQ.LI.interfaces
{
    /// <summary>
    /// 定位校准服务接口
    /// </summary>
    public interface ICalibrationService
    {
        /// <summary>
        /// 当前校准数据
        /// </summary>
        CalibrationData CurrentData { get; }

        /// <summary>
        /// 数据更新事件
        /// </summary>
        event EventHandler<CalibrationData> OnDataUpdated;

        /// <summary>
        /// 日志输出事件
        /// </summary>
        event EventHandler<string> OnLogMessage;

        /// <summary>
        /// 加载校准数据
        /// </summary>
        Task<bool> LoadDataAsync(string filePath);

        /// <summary>
        /// 保存校准数据
        /// </summary>
        Task<bool> SaveDataAsync(string filePath);

        /// <summary>
        /// 执行自动校准
        /// </summary>
        Task<bool> RunAutoCalibrationAsync(int totalNozzles, int totalStations,
            Func<int, int, Task<double>> measureNozzleFunc,
            Func<int, int, Task<double>> measureStationFunc);

        /// <summary>
        /// 计算目标Z值（考虑校准偏移）
        /// </summary>
        double CalculateTargetZ(int nozzleId, int stationId, double processDepth);

        /// <summary>
        /// 验证校准数据是否有效
        /// </summary>
        bool ValidateCalibration();

        /// <summary>
        /// 重置校准数据
        /// </summary>
        void Reset();
    }
}
