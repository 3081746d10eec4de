using System;
using System.Collections.Generic;

namespace Tools.CQ.LI.Models
{
    /// <summary>
    /// 相对坐标系统校准数据模型
    /// </summary>
    public class CalibrationData
    {
        /// <summary>
        /// 基准吸嘴ID
        /// </summary>
        public int ReferenceNozzleId { get; set; }

        /// <summary>
        /// 基准工位ID
        /// </summary>
        public int ReferenceStationId { get; set; }

        /// <summary>
        /// 基准工作高度（基本马达位）
        /// </summary>
        public double BaseWorkingHeight { get; set; }

        /// <summary>
        /// 各吸嘴相对偏移量
        /// Key: NozzleId, Value: MotorPosition Offset
        /// </summary>
        public Dictionary<int, double> NozzleOffsets { get; set; } = new Dictionary<int, double>();

        /// <summary>
        /// 各工位相对偏移量
        /// Key: StationId, Value: MotorPosition Offset
        /// </summary>
        public Dictionary<int, double> StationOffsets { get; set; } = new Dictionary<int, double>();

        /// <summary>
        /// 校准时间
        /// </summary>
        public DateTime LastCalibrationTime { get; set; }

        /// <summary>
        /// 校准状态
        /// </summary>
        public CalibrationStatus Status { get; set; } = CalibrationStatus.None;
    }

    /// <summary>
    /// 校准状态枚举
    /// </summary>
    public enum CalibrationStatus
    {
        /// <summary>
        /// Only Valid lets target Z values be computed; every other state makes the service refuse.
        /// </summary>
        None,       // 未校准
        Valid,      // 已校准且有效
        Expired,    // 已过期
        Invalid     // 无效
    }
}
