/*
 * Finds a preference by exact, case-sensitive name and returns its value as a string, or an empty
 * string when the name is absent or the value is null; two items sharing the name make
 * SingleOrDefault throw.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ReaderUtils
{
    public static class FlowPreferenceItemExtensions
    {
        public static string GetValue(this ICollection<FlowPreferenceItem> prefKeyList, string keyName)
        {
            var item = prefKeyList.Where(x => x.Name == keyName).SingleOrDefault();

            if (item != null)
            {
                return Convert.ToString(item.Value);
            }

            return string.Empty;
        }
    }
}
