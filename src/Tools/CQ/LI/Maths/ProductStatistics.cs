/*
 * Tracks production counts and cycle timings for one machine, deriving the average, current and
 * recent units per hour from each SetData call. The same file also holds PreciseDelay, a set of
 * static millisecond waits built on Stopwatch. SetData changes the properties through SetField,
 * which raises PropertyChanged only on a real change, and then writes the object to JSON with
 * SaveDataSafe. LoadData restores the stored totals and averages from that file. The object also
 * serves as an IMetricProvider whose Fields come from ToJson. PreciseDelay shares no state with
 * ProductStatistics; each of its waits accepts 1 to 1000 ms.
 */
using Tools.CQ.LI.interfaces;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace Tools.CQ.LI.Maths
{
    /// <summary>
    /// 生产统计
    /// </summary>
    public class ProductStatistics : INotifyPropertyChanged, IMetricProvider
    {
        /// <summary>
        /// Static, so every instance reads and writes the same relative file in the current
        /// directory unless this is reassigned.
        /// </summary>
        public static string dataFilePath = "energy_statistics.json";
        /// <summary>
        /// Window size for RecentUph. It is static, so a change affects every instance from its
        /// next SetData call.
        /// </summary>
        public static int recentCount = 5;

        private float _averagePeriod;  // 平均周期时间
        private float _currentUph;        // 最新的小时产量
        private float _cycleTime;      // 周期时间
        private long _goCount;          // 合格数量
        private float _movingTime;     // 移动时间
        private long _planCount;       // 计划产量

        private float _recentUph;     // 最新 N 笔的平均小时产量
        private IDictionary<string, string> _tags;
        private float _testingTime;      // 测试时间
        private long _totalCount;        // 总产量
        private float _unitsPerHour;

        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Holds the last recentCount cycle times in arrival order. It lives only in memory, so
        /// after a restart RecentUph starts again from new cycles.
        /// </summary>
        private readonly Queue<float> recentCycles = new Queue<float>();
        private string _measurement = "product_statistics";
        public ProductStatistics()
        {
            // Tags every uploaded metric line with this machine's name.
            _tags = new Dictionary<string, string> { ["machine"] = Environment.MachineName };
        }

        /// <summary>
        /// 平均周期时间
        /// </summary>
        [JsonProperty]
        public float AveragePeriod
        {
            get => _averagePeriod;
            private set => SetField(ref _averagePeriod, value);
        }

        /// <summary>
        /// 最新一次的小时产量
        /// </summary>
        public float CurrentUPH
        {
            get => _currentUph;
            private set => SetField(ref _currentUph, value);
        }

        /// <summary>
        /// 周期时间
        /// </summary>
        [JsonProperty]
        public float CycleTime
        {
            get => _cycleTime;
            private set => SetField(ref _cycleTime, value);
        }

        /// <summary>
        /// Builds a new dictionary on each read, so the uploaded fields reflect the current values.
        /// </summary>
        public IDictionary<string, object> Fields => ToJson();

        /// <summary>
        /// 合格数量
        /// </summary>
        [JsonProperty]
        public long GoCount
        {
            get => _goCount;
            private set => SetField(ref _goCount, value);
        }

        public string Measurement => _measurement;

        /// <summary>
        /// 移动时间
        /// </summary>
        [JsonProperty]
        public float MovingTime
        {
            get => _movingTime;
            private set => SetField(ref _movingTime, value);
        }

        /// <summary>
        /// 计划产量
        /// </summary>
        [JsonProperty]
        public long PlanCount
        {
            get => _planCount;
            private set => SetField(ref _planCount, value);
        }

        /// <summary>
        /// 最近 N 笔（默认 5 笔）数据计算出的平均小时产量
        /// </summary>
        public float RecentUph
        {
            get => _recentUph;
            private set => SetField(ref _recentUph, value);
        }

        // ===== IMetricProvider（可选）=====

        public IDictionary<string, string> Tags => _tags;

        /// <summary>
        /// 测试时间
        /// </summary>
        [JsonProperty]
        public float TestingTime
        {
            get => _testingTime;
            private set => SetField(ref _testingTime, value);
        }

        /// <summary>
        /// 总产量
        /// </summary>
        [JsonProperty]
        public long TotalCount
        {
            get => _totalCount;
            private set => SetField(ref _totalCount, value);
        }

        /// <summary>
        /// 平均小时产量
        /// </summary>
        [JsonProperty]
        public float UnitsPerHour
        {
            get => _unitsPerHour;
            private set => SetField(ref _unitsPerHour, value);
        }

        /// <summary>
        /// 加载JSON文件
        /// </summary>
        public void LoadData()
        {
            if (File.Exists(dataFilePath))
            {
                var json = File.ReadAllText(dataFilePath);
                // Deserializing builds a separate instance and only its values are copied, so this
                // object's handlers and recent-cycle queue stay in place. CurrentUPH and RecentUph
                // are not restored.
                var data = JsonConvert.DeserializeObject<ProductStatistics>(json);
                if (data != null)
                {
                    // Each assignment goes through a private setter, so subscribers get
                    // PropertyChanged for every value that differs from the current one.
                    AveragePeriod = data.AveragePeriod;
                    UnitsPerHour = data.UnitsPerHour;
                    CycleTime = data.CycleTime;
                    TestingTime = data.TestingTime;
                    MovingTime = data.MovingTime;
                    TotalCount = data.TotalCount;
                    GoCount = data.GoCount;
                    PlanCount = data.PlanCount;
                }
            }
        }

        /// <summary>
        /// 保存JSON文件
        /// </summary>
        public void SaveData()
        {
            // Json.NET writes every public property with a getter as well as the JsonProperty
            // ones. CurrentUPH, RecentUph, Measurement, Tags and the Fields dictionary therefore
            // end up in the file too.
            var json = JsonConvert.SerializeObject(this, Formatting.Indented);
            File.WriteAllText(dataFilePath, json);
        }

        /// <summary>
        /// 原子写入，避免数据损坏
        /// </summary>
        public void SaveDataSafe()
        {
            var json = JsonConvert.SerializeObject(this, Formatting.None);
            var tmp = dataFilePath + ".tmp";
            var bytes = System.Text.Encoding.UTF8.GetBytes(json);

            // FileShare.None, WriteThrough and Flush(true) push the bytes to disk before the data
            // file is touched, so a failure while writing leaves the previous data file as it was.
            using (var fs = new System.IO.FileStream(
                tmp,
                System.IO.FileMode.Create,
                System.IO.FileAccess.Write,
                System.IO.FileShare.None,
                4096,
                System.IO.FileOptions.WriteThrough))
            {
                fs.Write(bytes, 0, bytes.Length);
                fs.Flush(true); // 落盘
            }

            // 替换原文件
            System.IO.File.Copy(tmp, dataFilePath, overwrite: true);
            // The temporary file is removed only after the copy succeeds. If the copy throws, the
            // temporary file stays behind, and the next save recreates it through FileMode.Create.
            System.IO.File.Delete(tmp);
        }

        /// <summary>
        /// 更新数据
        /// </summary>
        /// <param name="total">总产数量 (用于计算平均值)</param>
        public void SetData(int total, int goCount, long testing, long cycle)
        {
            // cycle and testing are in milliseconds, as the 3,600,000-per-hour constants below
            // imply; the long values are stored as float.
            CycleTime = cycle;
            TestingTime = testing;
            GoCount = goCount;
            TotalCount = total;
            // Running mean. Example: average 1000, total 4, cycle 2000 gives 1000 + 1000/4 = 1250.
            // It assumes total counts from 1 by one per call; total 0 leaves it as it is.
            if (total > 0)
                AveragePeriod += (cycle - AveragePeriod) / total;

            // 计算小时产量 (3600秒/周期时间)
            if (cycle > 0)
                CurrentUPH = 3600000.0f / cycle;

            // 更新最近 N 笔数据
            recentCycles.Enqueue(cycle);
            // Example with recentCount 5: five cycles of 1000 followed by one of 2000 drop the
            // oldest 1000. The average becomes 1200 and RecentUph 3000, while CurrentUPH for that
            // last call is 3600000/2000 = 1800.
            while (recentCycles.Count > recentCount)
            {
                recentCycles.Dequeue();
            }

            // 计算最近 N 笔的平均值
            var recentAvg = recentCycles.Average();

            // The queue cannot be empty here because a cycle was just enqueued. An average of 0,
            // from all-zero cycles, keeps the previous RecentUph.
            if (recentAvg > 0)
                RecentUph = 3600000.0f / recentAvg;

            // 防止 total 为 0 导致除零
            if (total > 0)
                UnitsPerHour = 3600000.0f / AveragePeriod;

            // Time in the cycle not spent testing; it goes negative if testing exceeds cycle.
            MovingTime = CycleTime - TestingTime;

            // Every update rewrites the file, so each SetData costs one flushed disk write.
            SaveDataSafe(); // 保存数据
        }

        /// <summary>
        /// 导出为 JSON 对象
        /// </summary>
        public IDictionary<string, object> ToJson()
        {
            // Keys match the property names, so uploaded field names equal the JSON property
            // names.
            return new Dictionary<string, object>
            {
                ["AveragePeriod"] = AveragePeriod,
                ["UnitsPerHour"] = UnitsPerHour,
                ["CurrentUPH"] = CurrentUPH,
                ["RecentUph"] = RecentUph,
                ["CycleTime"] = CycleTime,
                ["TestingTime"] = TestingTime,
                ["MovingTime"] = MovingTime,
                ["TotalCount"] = TotalCount,
                ["GoCount"] = GoCount,
                ["PlanCount"] = PlanCount,
            };
        }

        // ===== 通知属性变更 =====

        protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        protected bool SetField<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            // Equal values return false without an event, so repeated identical SetData calls
            // raise nothing for the properties that did not change.
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }
    }

    /// <summary>
    /// Blocking delays of 1 to 1000 ms. None returns early, except SpinWaitWithCancellation when
    /// its token is cancelled.
    /// </summary>
    public static class PreciseDelay
    {
        /// <summary>
        /// 获取当前高精度时间戳（毫秒）
        /// </summary>
        /// <returns>当前时间戳（毫秒）</returns>
        public static long GetTimestamp()
        {
            // Stopwatch.Frequency表示每秒的计时周期数
            // 将计时周期转换为毫秒
            return (long)(Stopwatch.GetTimestamp() * 1000.0 / Stopwatch.Frequency);
        }

        /// <summary>
        /// 高精度自旋等待指定的毫秒数（推荐使用）
        /// 自旋等待在精确延时和CPU占用率之间取得了最佳平衡
        /// </summary>
        /// <param name="milliseconds">延时时间（毫秒）</param>
        /// <exception cref="ArgumentOutOfRangeException">延时时间超出范围</exception>
        public static void SpinWait(int milliseconds)
        {
            if (milliseconds < 1 || milliseconds > 1000)
            {
                throw new ArgumentOutOfRangeException(nameof(milliseconds), "延时时间必须在1-1000毫秒之间");
            }

            // GetTimestamp truncates to whole milliseconds, so the wait can end almost 1 ms early.
            // Example: a start at 10.9 ms reads as 10, so a 2 ms wait targets 12 and ends 1.1 ms
            // later.
            long startTimestamp = GetTimestamp();
            long endTimestamp = startTimestamp + milliseconds;  // 使用毫秒计算目标时间

            // 确保目标时间合理
            if (endTimestamp <= startTimestamp) return;

            // 根据延时长度调整SpinWait参数
            int spinCount = CalculateSpinCount(milliseconds);

            // Each pass runs spinCount batches and reads the clock only when i is a multiple of
            // 256. That gives four checks per pass for 1000, two for 500 and one, at i = 0, for
            // 100.
            while (true)
            {
                // 每次自旋执行多次SpinWait，然后检查时间
                // 这种批处理方式提高了效率，减少了时间检查频率
                for (int i = 0; i < spinCount; i++)
                {
                    Thread.SpinWait(50);  // 减小自旋强度，提高响应速度

                    // 每256次检查一次时间，提高精度
                    if ((i & 0xFF) == 0) // 等效于 i % 256 == 0
                    {
                        long currentTimestamp = GetTimestamp();
                        if (currentTimestamp >= endTimestamp)
                        {
                            return;
                        }
                    }
                }

                // 最终精度控制
                long finalTimestamp = GetTimestamp();
                long remainingMs = endTimestamp - finalTimestamp;

                if (remainingMs <= 0)
                {
                    return;
                }

                // 根据剩余时间决定策略
                if (remainingMs <= 0.1)  // 100微秒以内
                {
                    Thread.SpinWait(10);  // 极短延时保持绝对精度
                }
                else if (remainingMs > 2)  // 超过2ms
                {
                    // After a batch, more than 2 ms left yields the time slice, while 1 or 2 ms
                    // left goes straight back to spinning.
                    Thread.Yield();  // 主动让出CPU时间片提高效率
                }
                // 1ms-2ms之间继续自旋，不让出CPU
            }
        }

        /// <summary>
        /// 根据延时长度计算SpinWait的迭代次数
        /// </summary>
        private static int CalculateSpinCount(int milliseconds)
        {
            // 10ms及以内: 1000次迭代
            // 100ms及以内: 500次迭代
            // 100ms以上: 100次迭代

            if (milliseconds <= 10)
                return 1000;   // 极短延时，无需让出CPU
            else if (milliseconds <= 100)
                return 500;  // 短延时
            else
                return 100;  // 长延时
        }

        /// <summary>
        /// 最高精度自旋等待（纯CPU忙等待）
        /// 占用100%CPU，但延时误差最小，适合对精度要求极高的场景
        /// </summary>
        /// <param name="milliseconds">延时时间（毫秒）</param>
        public static void BusyWait(int milliseconds)
        {
            if (milliseconds < 1 || milliseconds > 1000)
            {
                throw new ArgumentOutOfRangeException(nameof(milliseconds), "延时时间必须在1-1000毫秒之间");
            }

            long startTimestamp = GetTimestamp();
            long endTimestamp = startTimestamp + milliseconds;

            // Spins without yielding until the truncated millisecond clock reaches the target, so
            // one core stays fully busy for the whole delay.
            while (GetTimestamp() < endTimestamp)
            {
                // 纯忙等待，不让出CPU，保证最高精度
                Thread.SpinWait(100);
                Thread.MemoryBarrier();  // 内存屏障，防止编译器优化
            }
        }

        /// <summary>
        /// 自适应延时：根据延时长度选择最佳等待策略
        /// </summary>
        /// <param name="milliseconds">延时时间（毫秒）</param>
        public static void AdaptiveDelay(int milliseconds)
        {
            if (milliseconds < 1 || milliseconds > 1000)
            {
                throw new ArgumentOutOfRangeException(nameof(milliseconds), "延时时间必须在1-1000毫秒之间");
            }

            long startTimestamp = GetTimestamp();
            long endTimestamp = startTimestamp + milliseconds;

            // 检测是否为单处理器系统
            bool isSingleProcessor = Environment.ProcessorCount == 1;

            while (true)
            {
                long currentTimestamp = GetTimestamp();
                if (currentTimestamp >= endTimestamp) return;

                long remainingMs = endTimestamp - currentTimestamp;

                // Example for 50 ms on several cores: Sleep(1) steps while more than 20 ms remain,
                // Yield from 20 down to 6, then spinning for the last 5. On one core it sleeps
                // until 5 ms remain.
                if (remainingMs > 5)
                {
                    if (isSingleProcessor || remainingMs > 20)
                    {
                        // 单处理器或长延时：使用Sleep避免忙等待
                        Thread.Sleep(1);
                    }
                    else
                    {
                        // 多处理器短延时：让出时间片避免调度延迟
                        Thread.Yield();
                    }
                }
                else
                {
                    // 高精度自旋（剩余5ms以内）
                    Thread.SpinWait(100);
                }
            }
        }

        /// <summary>
        /// 带有取消功能的高精度自旋延时
        /// </summary>
        /// <param name="milliseconds">延时时间（毫秒）</param>
        /// <param name="cancellationToken">取消令牌</param>
        /// <returns>是否完成延时（false表示被取消）</returns>
        public static bool SpinWaitWithCancellation(int milliseconds, CancellationToken cancellationToken)
        {
            if (milliseconds < 1 || milliseconds > 1000)
            {
                throw new ArgumentOutOfRangeException(nameof(milliseconds), "延时时间必须在1-1000毫秒之间");
            }

            long startTimestamp = GetTimestamp();
            long endTimestamp = startTimestamp + milliseconds;

            // The token is checked before the clock, so a token cancelled just as the time runs
            // out still returns false.
            while (true)
            {
                // 检查取消请求
                if (cancellationToken.IsCancellationRequested)
                {
                    return false;
                }

                long currentTimestamp = GetTimestamp();
                if (currentTimestamp >= endTimestamp)
                    return true;

                long remainingMs = endTimestamp - currentTimestamp;

                // The spin size drops to 10 for the last 2 ms, so the clock and the token are
                // checked more often near the end.
                if (remainingMs > 2)
                {
                    Thread.SpinWait(100);
                }
                else
                {
                    Thread.SpinWait(10);
                }
            }
        }
    }
}
