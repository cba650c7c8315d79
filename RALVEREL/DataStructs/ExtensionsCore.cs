/*
 * Extension helpers: ForEach over any sequence, tests and chaining over SensorResultType where
 * only OK counts as success, and a shorthand to raise PropertyChanged.
 */
using System;
using System.Collections.Generic;
using RALVEREL.Sensor;

namespace RALVEREL.DataStructs
{
    public static class ExtensionsCore
    {
        public static void ForEach<T>(this IEnumerable<T> en, Action<T> action)
        {
            foreach (T item in en)
            {
                action(item);
            }
        }

        public static bool isOK(this SensorResultType result)
        {
            return  result == SensorResultType.OK;
        }

        public static bool isError(this SensorResultType result)
        {
            return result != SensorResultType.OK;
        }

        /// <summary>
        /// Returns the same result, so calls chain, e.g. r.whenOK(a).whenError(b).
        /// </summary>
        public static SensorResultType whenOK(this SensorResultType result, System.Action foo)
        {
            if (result == SensorResultType.OK)
            {
                foo();
            }

            return result;

        }

        public static SensorResultType whenError(this SensorResultType result, Action<SensorResultType> foo)
        {
            if (result != SensorResultType.OK)
            {
                foo(result);
            }

            return result;
        }

        public static T Select<T>(this SensorResultType result, Func<SensorResultType, T> foo)
        {
            return foo(result);
        }

        /// <summary>
        /// The handler is invoked directly, so it must not be null.
        /// </summary>
        public static void Fire(this System.ComponentModel.PropertyChangedEventHandler handler, object sender, string name)
        {
            handler(sender, new System.ComponentModel.PropertyChangedEventArgs(name));
        }


    }
}
