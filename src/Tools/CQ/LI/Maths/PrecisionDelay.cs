using Tools.CQ.LI.Maths;
using Tools.CQ.LI.Models;
using System;
using System.Diagnostics;
using System.Threading;

namespace Tools.CQ.LI.Maths
{
    /// <summary>
    /// Counts Stopwatch ticks directly rather than whole milliseconds, so it is finer than
    /// PreciseDelay.
    /// </summary>
    public static class PrecisionDelay
    {
        /// <summary>
        /// 高精度延时实现方法
        /// </summary>
        /// <param name="milliseconds">延时时间（毫秒）</param>
        public static void DelayMilliseconds(int milliseconds)
        {
            // 参数校验
            if (milliseconds < 1 || milliseconds > 1000)
                throw new ArgumentOutOfRangeException(nameof(milliseconds));

            // 计算目标tick数
            long targetTicks = milliseconds * Stopwatch.Frequency / 1000;

            // 执行精准延时
            DelayTicks(targetTicks);
        }

        /// <summary>
        /// tick级精准延时实现
        /// </summary>
        /// <param name="targetTicks">目标tick数</param>
        private static void DelayTicks(long targetTicks)
        {
            Stopwatch sw = Stopwatch.StartNew();
            SpinWait spin = new SpinWait();

            while (sw.ElapsedTicks < targetTicks)
            {
                // 根据剩余时间选择最优等待策略
                long remainingTicks = targetTicks - sw.ElapsedTicks;

                // 剩余时间>200微秒时使用自旋等待
                if (remainingTicks > Stopwatch.Frequency / 5000)
                {
                    // SpinOnce may eventually yield, so it is used only while plenty of time remains;
                    // -1 keeps it from sleeping a whole millisecond.
                    spin.SpinOnce(-1);
                }
                else
                {
                    // 剩余时间<=200微秒时直接忙等
                    Thread.SpinWait(20);
                }
            }
        }
    }
}
