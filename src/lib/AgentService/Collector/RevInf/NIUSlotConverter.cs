/*
 * Maps slot numbers 25 and 26 to sets of accepted spellings and back, turning any failed lookup
 * into a sentinel value instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Welbetor.IA.iPCS.ChronusENG.CIMAgent.Core.RS.AgentService.Collector.RevInf
{
    public class NIUSlotConverter
    {
        private static readonly IDictionary<int, HashSet<string>> num2StrDic = new Dictionary<int, HashSet<string>>
        {
            {25, new HashSet<string>{ "L", "Left", "25" }},
            {26, new HashSet<string>{ "R", "Right", "26" }},
        };

        public static bool IsNIUSlot(int slotNumber)
        {
            return num2StrDic.Keys.Contains(slotNumber);
        }

        public static string Convert2String(int slotNumber)
        {
            try
            {
                // An unknown number makes the indexer throw KeyNotFoundException, which ends here
                // as null; otherwise the first string the set enumerates is returned.
                return num2StrDic[slotNumber].First();
            }
            catch
            {
                return null;
            }
        }

        public static int Convert2Int(string slotStr)
        {
            try
            {
                // The match ignores case, so "left" or "l" gives 25; when nothing matches, First
                // throws and -1 is returned.
                return num2StrDic.Where(x => x.Value.Contains(slotStr, StringComparer.InvariantCultureIgnoreCase)).Select(x => x.Key).First();
            }
            catch
            {
                return -1;
            }
        }

        public static string Convert2RepresentativeString(string slotStr)
        {
            try
            {
                // Normalises any accepted spelling to the first entry of its set, or null when no
                // set contains it.
                return num2StrDic.Values.Where(x => x.Contains(slotStr, StringComparer.InvariantCultureIgnoreCase)).First().First();
            }
            catch
            {
                return null;
            }
        }
    }
}
