// Stands in for the LiveCharts chart library (namespace LiveCharts): the members the views call.
// It draws nothing; collections and properties only keep what they are given.
using System.Collections;
using System.Collections.Generic;

namespace LiveCharts
{
    public enum UpdaterState
    {
        Running,
        Paused
    }

    public enum LegendLocation
    {
        Right,
        Bottom
    }

    public enum ZoomingOptions
    {
        X
    }

    public enum TooltipSelectionMode
    {
        OnlySender,
        SharedXValues
    }

    /// <summary>
    /// The point a label is asked for.
    /// </summary>
    public class ChartPoint
    {
        public double Y { get; set; }
    }

    /// <summary>
    /// Values of one series, reached without their element type.
    /// </summary>
    public interface IChartValues : IList
    {
        void AddRange(IEnumerable<object> values);
    }

    public class ChartValues<T> : List<T>, IChartValues
    {
        void IChartValues.AddRange(IEnumerable<object> values)
        {
            foreach (object value in values)
            {
                Add((T)value);
            }
        }
    }

    public class SeriesCollection : List<Wpf.Series>
    {
        public SeriesCollection()
        {
        }

        /// <param name="configuration">The mapper that places the values of every series.</param>
        public SeriesCollection(object configuration)
        {
            Configuration = configuration;
        }

        public object Configuration { get; set; }
    }

    public class AxesCollection : List<Wpf.Axis>
    {
    }
}
