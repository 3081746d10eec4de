/*
 * Running test counters for one site; CollectTested derives TotalFailed and the percentage Yieid
 * from TotalTested and TotalPassed.
 */
using Newtonsoft.Json;


namespace SdkLibrary.Maths.Statistics.BinStatistics
{
    public class DeviceStatistic
    {
        public Site SiteName { get; set; }

        public int TotalTested { get; set; }

        public int TotalPassed { get; set; }

        public int TotalFailed { get; set; }

        public float Yieid { get; set; }
    }
}
