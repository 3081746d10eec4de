/*
 * Turns nozzle and station height measurements into offsets from one reference nozzle and one
 * reference station, and adds those offsets back up to give a target Z.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Tools.CQ.LI.Models;

namespace Tools.CQ.LI.Service
{
    /// <summary>
    /// 高度校准计算器
    /// </summary>
    public class HeightCalibrationCalculator
    {
        /// <summary>
        /// 计算校准偏移量
        /// </summary>
        public CalibrationData Calculate(
            int refNozzleId,
            int refStationId,
            List<MeasurementResult> nozzleMeasurements,
            List<MeasurementResult> stationMeasurements)
        {
            var data = new CalibrationData
            {
                ReferenceNozzleId = refNozzleId,
                ReferenceStationId = refStationId,
                LastCalibrationTime = DateTime.Now
            };

            // 找到基准吸嘴的测量结果
            var refNozzle = nozzleMeasurements.FirstOrDefault(m => m.Id == refNozzleId);
            var refStation = stationMeasurements.FirstOrDefault(m => m.Id == refStationId);

            // Without both reference measurements no offsets are computed and the result is
            // Invalid.
            if (refNozzle == null || refStation == null)
            {
                data.Status = CalibrationStatus.Invalid;
                return data;
            }

            // 计算基准工作高度
            data.BaseWorkingHeight = refNozzle.MotorPosition;

            // 计算各吸嘴偏移量 = 基准值 - 测量值
            foreach (var measurement in nozzleMeasurements)
            {
                // Nozzle offsets are reference minus measured; station offsets are measured minus
                // reference. Example: reference nozzle 10.0 and nozzle 2 at 10.3 give -0.3, and
                // reference station 10.0 and station 3 at 10.5 give +0.5. GetTargetZ(2, 3, 1.2)
                // then returns 10.0 - 0.3 + 0.5 + 1.2 = 11.4. A repeated id keeps its last value.
                data.NozzleOffsets[measurement.Id] = refNozzle.MotorPosition - measurement.MotorPosition;
            }

            // 计算各工位偏移量
            foreach (var measurement in stationMeasurements)
            {
                data.StationOffsets[measurement.Id] = measurement.MotorPosition - refStation.MotorPosition;
            }

            data.Status = CalibrationStatus.Valid;
            return data;
        }

        /// <summary>
        /// 根据校准数据计算目标Z值
        /// </summary>
        public double GetTargetZ(CalibrationData data, int nozzleId, int stationId, double processDepth)
        {
            // Only ids present in the measurement lists have offsets.
            if (!data.NozzleOffsets.ContainsKey(nozzleId))
                throw new ArgumentException($"吸嘴 {nozzleId} 未校准");

            if (!data.StationOffsets.ContainsKey(stationId))
                throw new ArgumentException($"工位 {stationId} 未校准");

            return data.BaseWorkingHeight
                + data.NozzleOffsets[nozzleId]
                + data.StationOffsets[stationId]
                + processDepth;
        }
    }
}
