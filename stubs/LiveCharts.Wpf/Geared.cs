// Stands in for the LiveCharts chart library (namespace LiveCharts.Geared): the members the views
// call. It draws nothing, so the quality asked for changes nothing.
using System;
using LiveCharts.Wpf;

namespace LiveCharts.Geared
{
    public enum Quality
    {
        Low
    }

    public class GearedValues<T> : ChartValues<T>
    {
        public GearedValues<T> WithQuality(Quality quality)
        {
            return this;
        }
    }

    public class GLineSeries : LineSeries
    {
        public bool DataLabels { get; set; }
        public Func<ChartPoint, string> LabelPoint { get; set; }
    }
}
