using System;

namespace Tools.CQ.LI.Models
{
    /// <summary>
    /// 测量结果
    /// </summary>
    public class MeasurementResult
    {
        /// <summary>
        /// 吸嘴或工位ID
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// 马达位置
        /// </summary>
        public double MotorPosition { get; set; }

        /// <summary>
        /// 测量时间
        /// </summary>
        public DateTime Timestamp { get; set; }
    }
}
