/*
 * Keeps per-site test counts and per-site software and hardware bin counts, rewrites them to a
 * JSON file after every change, and exports them as CSV. Initialize, or a LoadFromJson that finds
 * a file, must run first; until then the three lists are null and the Collect and ClearData calls
 * throw. CollectTested updates one site's counters. CollectSoftwareBin and CollectHardwareBin both
 * go through CollectBin, which counts into one list and recomputes that list's percentages.
 * Loading accepts any path, but saving always goes to the fixed relative file in _filePath.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;


namespace SdkLibrary.Maths.Statistics.BinStatistics
{
    /// <summary>
    /// CSV 导出服务（所有系统的数据格式统一）
    /// </summary>
    public class CsvStatisticsService 
    {
       /// <summary>
       /// Relative path, so the JSON file lands in the process's current directory. The field
       /// itself is not written, because Json.NET takes only public members and members marked
       /// JsonProperty.
       /// </summary>
       private string _filePath= "CsvStatisticsServiceData.json";
        [JsonProperty]
        List<DeviceStatistic> DeviceStatistics { get; set; }
        [JsonProperty]
        List<BinInformation> SoftwareBinInformation { get; set; }
        [JsonProperty]
        List<BinInformation> HardwareBinInformation { get; set; }




        #region 公共方法

        public void Initialize()
        {
            // Creates one zeroed row per Site value, so every site already has a row before
            // CollectTested looks it up.
            DeviceStatistics=   Enum.GetValues(typeof(Site)).Cast<Site>().Select(site => new DeviceStatistic
            {
                SiteName = site,
                TotalTested = 0,
                TotalPassed = 0,
                TotalFailed = 0,
                Yieid = 0.0f
            }).ToList();

            SoftwareBinInformation = new List<BinInformation>();
            HardwareBinInformation = new List<BinInformation>();

        }
        public void CollectTested(Site siteName, int tested = 1, int passed = 1)
        {
            var device = DeviceStatistics.FirstOrDefault(d => d.SiteName == siteName);
            if(device != null)
            {
                device.TotalTested += tested;
                device.TotalPassed += passed;
                // Failed and yield come from the running totals, not from this call's arguments.
                // Example: calls with (1,1), (1,1), (1,0) give tested 3, passed 2, failed 1 and
                // yield 2/3*100 ≈ 66.67. While TotalTested is still 0, the float division gives
                // NaN.
                device.TotalFailed = device.TotalTested - device.TotalPassed;
                device.Yieid = (float)device.TotalPassed / device.TotalTested * 100.0f;
                SaveToJson(_filePath);
            }
        }
        public void CollectSoftwareBin(Site siteName)
        {
            CollectBin(SoftwareBinInformation, siteName);
        }
        public void CollectHardwareBin(Site siteName)
        {
            CollectBin(HardwareBinInformation, siteName);
        }

        /// <summary>
        /// 从JSON文件加载数据
        /// </summary>
        public void LoadFromJson(string filePath)
        {
            // A missing file leaves the data as it is.
            if (File.Exists(filePath))
            {
                // Replace, so the loaded lists take the place of the current ones instead of
                // being appended to them.
                JsonConvert.PopulateObject(File.ReadAllText(filePath), this,
                    new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace });
            }
        }

        
        /// <summary>
        /// 清空当前数据
        /// </summary>
        public void ClearData()
        {
            // The site rows are cleared as well, so CollectTested ignores every site until
            // Initialize refills them. The emptied state is saved at once.
            DeviceStatistics.Clear();
            SoftwareBinInformation.Clear();
            HardwareBinInformation.Clear();
            SaveToJson(_filePath);
        }

        /// <summary>
        /// 将BinBoard所有数据导出到CSV文件路径
        /// </summary>
        /// <param name="filePath">CSV文件完整路径</param>
        public void OutCsvFile(string filePath)
        {
            // Two tables in one file: the sites, then the software and hardware bins.
            var csv = new StringBuilder();
            // The Yield column is written with the invariant culture, so its decimal separator is
            // a dot and cannot split a CSV column.
            csv.AppendLine("Site,TotalTested,TotalPassed,TotalFailed,Yield");
            foreach (var device in DeviceStatistics)
            {
                csv.AppendLine(string.Join(",", device.SiteName, device.TotalTested, device.TotalPassed, device.TotalFailed,
                    device.Yieid.ToString(CultureInfo.InvariantCulture)));
            }
            csv.AppendLine();
            csv.AppendLine("Bin,Site,BinNo,BinType,BinDescription,BinCount,BinningPercentage");
            // The first column tags each row Software or Hardware, because both lists share one
            // header.
            foreach (var (kind, bins) in new[] { ("Software", SoftwareBinInformation), ("Hardware", HardwareBinInformation) })
            {
                foreach (var bin in bins)
                {
                    csv.AppendLine(string.Join(",", kind, bin.SiteName, bin.SoftwareBinNo, bin.BinType, bin.BinDescription, bin.BinCount,
                        bin.BinningPercentage.ToString(CultureInfo.InvariantCulture)));
                }
            }
            // Overwrites any existing file. Encoding.UTF8 puts a byte order mark at the start.
            File.WriteAllText(filePath, csv.ToString(), Encoding.UTF8);
        }
        #endregion

        #region  私有方法     

        /// <summary>
        /// Counts one bin into the software or the hardware list.
        /// </summary>
        private void CollectBin(List<BinInformation> binInformation, Site siteName)
        {
            // Every call counts the same fixed bin number, type and description with a count of 1,
            // so each list holds at most one row per site.
            var binNo = "Bin[1]";
            var binType = "P PASS";
            var binDescription = "描述信息";
            var binCount = 1;

            // A row is identified by site, bin number and type together; the description is not
            // part of the key.
            var bin = binInformation.FirstOrDefault(b => b.SiteName == siteName && b.SoftwareBinNo == binNo && b.BinType == binType);
            if (bin != null)
            {
                bin.BinCount += binCount;
                // Percentages are recomputed over all bins of the list after every change, so each
                // share depends on that list's total.
                UpdateBinningPercentage(binInformation);
            }
            else
            {
                binInformation.Add(new BinInformation
                {
                    SiteName = siteName,
                    SoftwareBinNo = binNo,
                    BinType = binType,
                    BinDescription = binDescription,
                    BinCount = binCount,
                    BinningPercentage = 0.0f
                });
                UpdateBinningPercentage(binInformation);
            }
            SaveToJson(_filePath);
        }

        private void SaveToJson(string filePath)
        {
            // Serializes the three JSON-marked lists and overwrites the file, so every counted
            // item costs one full file write.
            File.WriteAllText(filePath, JsonConvert.SerializeObject(this, Formatting.Indented));
        }

        private void UpdateBinningPercentage(List<BinInformation> binInformation)
        {
            var totalBinCount = binInformation.Sum(b => b.BinCount);
            foreach (var bin in binInformation)
            {
                // Shares are taken over the whole list, all sites together. Example: Site1 at 3
                // and Site2 at 1 give 75 and 25. The zero check covers a list whose counts sum to
                // 0.
                bin.BinningPercentage = totalBinCount > 0 ? (float)bin.BinCount / totalBinCount * 100.0f : 0.0f;
            }
        }
        #endregion
    }
}
