// Stands in for the LiveCharts chart library (namespace LiveCharts.Configurations): the mappers
// the views call. It draws nothing; a mapper only keeps its functions.
using System;

namespace LiveCharts.Configurations
{
    public static class Mappers
    {
        public static CartesianMapper<T> Xy<T>()
        {
            return new CartesianMapper<T>();
        }
    }

    /// <summary>
    /// Gives each value of type T its X and Y; the int is the value's index in its series.
    /// </summary>
    public class CartesianMapper<T>
    {
        internal Func<T, int, double> x;
        internal Func<T, int, double> y;

        public CartesianMapper<T> X(Func<T, double> x)
        {
            return X((value, index) => x(value));
        }

        public CartesianMapper<T> X(Func<T, int, double> x)
        {
            this.x = x;
            return this;
        }

        public CartesianMapper<T> Y(Func<T, double> y)
        {
            return Y((value, index) => y(value));
        }

        public CartesianMapper<T> Y(Func<T, int, double> y)
        {
            this.y = y;
            return this;
        }
    }
}
