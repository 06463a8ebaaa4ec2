/*
 * Keeps its own lazily seeded exclusion list, separate from Exclusions.RegistryExclusions. A value
 * matches when its lowercase form contains any entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TordaVel.Utils
{
    public static class RegExclusions
    {
        static List<string> def_exclusions;
        public static List<string> Exclusions
        {
            get
            {
                // The list is rebuilt with its default entry whenever it is null or empty.
                if (def_exclusions == null || def_exclusions.Count < 1)
                {
                    def_exclusions = new List<string>();


                    def_exclusions.Add("brmfile");
                }
                return def_exclusions;
            }
        }

        public static bool IsExclusion(string value)
        {
            string lwr_value = value.ToLower();
            foreach (string i in Exclusions) { if (lwr_value == i || lwr_value.Contains(i)) return true; }
            return false;
        }
    }
}
