using Newtonsoft.Json;


namespace SdkLibrary.Maths.Statistics.BinStatistics
{
    /// <summary>
    /// One bin as IBinStatisticsService takes and returns it; its members come from the implementer.
    /// </summary>
    public class BinStatisticsModel
    {
    }
}
