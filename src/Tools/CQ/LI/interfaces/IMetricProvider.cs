/*
 * The shape InfluxV2UploadService turns into one line: a measurement name, tag pairs and typed
 * field values.
 */
using System.Collections.Generic;

namespace Tools.CQ.LI.interfaces
{
    public interface IMetricProvider
    {
        string Measurement { get; }
        IDictionary<string, string> Tags { get; }
        IDictionary<string, object> Fields { get; }
    }
}
