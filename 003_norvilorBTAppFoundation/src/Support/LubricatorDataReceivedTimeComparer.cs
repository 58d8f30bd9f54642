/*
 * Treats two DateTime values as equal when year, month and day match, ignoring time of day and
 * Kind; the hash joins the same three parts.
 */
using System;
using System.Collections.Generic;

namespace norvilor.BTApp.Foundation.Support
{
    public class LubricatorDataReceivedTimeComparer : IEqualityComparer<DateTime>
    {
        public bool Equals(DateTime x, DateTime y)
        {
            return x.Year == y.Year && x.Month == y.Month && x.Day == y.Day;
        }

        public int GetHashCode(DateTime obj)
        {
            return string.Format($"{obj.Day}_{obj.Month}_{obj.Year}").GetHashCode();
        }
    }
}
