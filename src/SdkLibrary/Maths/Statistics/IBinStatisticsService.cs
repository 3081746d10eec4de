/*
 * Declares a bin statistics contract. It initialises from bin models, records each result by bin
 * number, reads or resets the statistics, starts, stops and queries per-bin alarms, gets and sets
 * in-use flags, and exposes an AlarmTriggered event carrying BinAlarmEventArgs. The nested
 * namespace holds the alarm modes and the Site values.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace SdkLibrary.Maths.Statistics
{
    public interface IBinStatisticsService
    {
        void Initialize(IEnumerable<BinStatistics.BinStatisticsModel> binModel);

        void AddRecord(int binNo, bool isOk);

        IEnumerable<BinStatistics.BinStatisticsModel> GetStatistics();

        void ResetStatistics();

        void StartAlarm(int binNo);
        void StopAlarm(int binNo);
        bool IsAlarmActive(int binNo);
        bool GetIsUse(int binNo);
        void SetIsUse(int binNo, bool isUse);

        

        event EventHandler<BinStatistics.BinAlarmEventArgs> AlarmTriggered;
    }

    namespace BinStatistics
    {
        public enum BinAlarmModel
        {
            [Description("按计数报警")]
            CountExceeded = 0,
            [Description("按超出百分比报警")]
            PercentageGreaterExceeded = 1,
            [Description("按低于百分比报警")]
            PercentageLessExceeded = 2,
            [Description("按连续落Bin报警")]
            ConsecutiveExceeded = 3
        }

        /// <summary>
        /// CsvStatisticsService.Initialize builds one site row per value listed here.
        /// </summary>
        public enum Site
        {
            Site1,
            Site2,
            Site3,
        }
    }
}
