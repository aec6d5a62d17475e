/*
 * Turns one matched virtual slot into one copy per result, numbered from 1 up to the result limit.
 * In each copy the slot's variable numbers are rewritten, its ID is replaced, its distributed
 * token values are filled in and, if asked, slot markers are put around it. MatchFound fits the
 * MatchEvaluator signature and returns the match unchanged, so running it through
 * VslotMatchRegex.Replace leaves the text as it was and fills DictVSlots as a side effect. A later
 * match overwrites the copies of an earlier one.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using CALLATIA.Structure.Shared.Rendering;

namespace CALLATIA.ClipGenerator.Engine
{
    /// <summary>
    /// Expands the virtual slot (__VSLOTSTART:n__ … __VSLOTEND:n__) of a data dump slot into one slot per result.
    /// </summary>
    public class VirtualSlotExpander
    {
        public enum SlotMarkerState { NoSlotMarkers, SlotMarkers }

        private readonly Int32 resultLimit;
        private readonly SlotMarkerState slotMarkerState;
        private readonly string slotMarkerOption;
        private readonly IDictionary<string, IList<string>> distributedTokenValuesByTokenTag;
        private readonly IVariablesParser variablesParser;

        public VirtualSlotExpander(Int32 resultLimit, Int32 dataDumpFieldCount, SlotMarkerState slotMarkerState, string slotMarkerOption, IDictionary<string, IList<string>> distributedTokenValuesByTokenTag, IVariablesParser variablesParser)
        {
            this.resultLimit = resultLimit;
            this.slotMarkerState = slotMarkerState;
            this.slotMarkerOption = slotMarkerOption;
            this.distributedTokenValuesByTokenTag = distributedTokenValuesByTokenTag;
            this.variablesParser = variablesParser;
        }

        /// <summary>
        /// The backreference makes the closing number repeat the opening one, and Singleline lets
        /// the body span lines.
        /// </summary>
        public Regex VslotMatchRegex { get; } = new Regex(@"__VSLOTSTART:(\d+)__(.*?)__VSLOTEND:\1__", RegexOptions.Singleline);

        /// <summary>The expanded virtual slots by their slot number, 1 for the first result.</summary>
        public IDictionary<Int32, string> DictVSlots { get; } = new Dictionary<Int32, string>();

        /// <summary>Stores one copy of the matched virtual slot per result, numbered from 1, and leaves the match as it is.</summary>
        public string MatchFound(Match match)
        {
            for (Int32 slotNr = 1; slotNr <= resultLimit; slotNr++)
            {
                // With virtual slot 3 and slotNr 2, __title:3 becomes __title:2, while __title:31
                // is left alone because no digit may follow the number.
                string vslot = Regex.Replace(match.Groups[2].Value, @"(__[^_][a-zA-Z0-9_\-\|]*?):" + match.Groups[1].Value + @"(?!\d)", "${1}:" + slotNr);
                vslot = variablesParser.ReplaceID(string.Empty, slotNr, vslot);
                foreach (var token in distributedTokenValuesByTokenTag)
                {
                    // A token with fewer values than the slot number keeps its tag: with two
                    // values, copy 3 still holds the tag.
                    if (token.Value.Count >= slotNr)
                    {
                        vslot = vslot.Replace(token.Key, token.Value[slotNr - 1]);
                    }
                }
                if (slotMarkerState == SlotMarkerState.SlotMarkers)
                {
                    vslot = "__SLMRK:" + slotNr + (string.IsNullOrEmpty(slotMarkerOption) ? string.Empty : "§" + slotMarkerOption) + "__" + vslot + "__/SLMRK:" + slotNr + "__";
                }
                DictVSlots[slotNr] = vslot;
            }
            return match.Value;
        }
    }
}
