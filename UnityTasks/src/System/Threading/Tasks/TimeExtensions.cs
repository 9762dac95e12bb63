/*
 * Extension methods read a bare int, float or double as milliseconds or seconds and return the
 * matching TimeSpan; for example, 500.AsMilliseconds() and 0.5f.AsSeconds() both give half a
 * second.
 */
using System;
using UnityEngine;

namespace System.Threading.Tasks
{
    public static class TimeExtensions
    {
        public static TimeSpan AsMilliseconds(this int delay)
        {
            return TimeSpan.FromMilliseconds(delay);
        }

        public static TimeSpan AsSeconds(this int delay)
        {
            return TimeSpan.FromSeconds(delay);
        }

        /// <summary>
        /// The float is widened to double before conversion, so its binary rounding carries over,
        /// and 0.1f ends up slightly above 0.1.
        /// </summary>
        public static TimeSpan AsMilliseconds(this float delay)
        {
            return TimeSpan.FromMilliseconds(delay);
        }

        public static TimeSpan AsSeconds(this float delay)
        {
            return TimeSpan.FromSeconds(delay);
        }

        public static TimeSpan AsMilliseconds(this double delay)
        {
            return TimeSpan.FromMilliseconds(delay);
        }

        public static TimeSpan AsSeconds(this double delay)
        {
            return TimeSpan.FromSeconds(delay);
        }
    }
}
