using System;


namespace SdkLibrary.Maths.Statistics.BinStatistics
{
    /// <summary>
    /// Carried by IBinStatisticsService.AlarmTriggered; its members come from the implementer.
    /// </summary>
    public class BinAlarmEventArgs : EventArgs
    {
    }
}
