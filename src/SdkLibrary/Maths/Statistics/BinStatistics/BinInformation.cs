using Newtonsoft.Json;


namespace SdkLibrary.Maths.Statistics.BinStatistics
{
    /// <summary>
    /// Count of one software or hardware bin on one site and its share of all bins of that kind, in percent.
    /// </summary>
    public class BinInformation
    {
        public Site SiteName { get; set; }

        public string SoftwareBinNo { get; set; }

        public string BinType { get; set; }

        public string BinDescription { get; set; }

        public int BinCount { get; set; }

        public float BinningPercentage { get; set; }
    }
}
