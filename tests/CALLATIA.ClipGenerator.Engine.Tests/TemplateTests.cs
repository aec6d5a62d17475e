/*
 * Unit tests for the VariablesParser string transforms, run on plain strings and in-memory Channel
 * objects without a database. Each test feeds a template containing double-underscore markers
 * through one parser method and checks the exact output. The cases cover slot and channel markers,
 * region removal driven by channel aggregation, failed-variable handling, render-date formatting
 * by culture, base app URL joining, slot count and id, output name and path variables, escaping by
 * object type, HTML entity encoding, and variable extraction.
 */
using System;
using System.Collections.Generic;
using System.Text;
using CALLATIA.Structure.Shared.BasicTypes;

namespace CALLATIA.ClipGenerator.Engine.Tests
{
    public class TemplateTests
    {
        /// <summary>
        /// The baseAppUrl has no trailing slash, so the parser must add one;
        /// BaseAppUrlEndsWithOneSlash relies on this.
        /// </summary>
        private readonly VariablesParser parser = Caller.Parser(@"{ ""baseAppUrl"": ""https://apps.example.org/callatia"" }");

        [Fact]
        public void TemplateMarkupIsCleanedUp()
        {
            // The slot markers are stripped and their content is kept.
            Assert.Equal("a b", parser.RemoveSlotMarkers("__SLMRK:1§DATADUMP|true__a__/SLMRK:1__ __SLMRK:2__b__/SLMRK:2__"));
            // CHANNEL tags are removed only when the channel has subchannel slots; otherwise they
            // stay, as the next assertion shows.
            Assert.Equal("a", parser.RemoveChannelTags(new Channel { HasSubchannelSlots = true }, "a__CHANNEL:2__"));
            Assert.Equal("a__CHANNEL:2__", parser.RemoveChannelTags(new Channel(), "a__CHANNEL:2__"));
        }

        /// <summary>
        /// Region 1 and the HTML-comment block are conditional on aggregation. Region 2 is
        /// unconditional, and the REMOVESTART block around H is always removed.
        /// </summary>
        private const string Regions = "A__REGIONSTART:1§REMOVE|ISAGGREGATED|true__B__REGIONEND:1__C<!-- __REMOVESTART§IF|AGGREGATED|true__ -->D<!-- __REMOVEEND__ -->E__REGIONSTART:2__F__REGIONEND:2__G__REMOVESTART__H__REMOVEEND__";

        /// <summary>
        /// Mode 1 drops B and D and strips all markers. A subchannel in mode 0 leaves region 1 and
        /// the comment block untouched but still strips region 2's markers. Mode 0 for a plain
        /// channel keeps B and D. H is gone in every row.
        /// </summary>
        [Theory]
        [InlineData(1, false, "ACEFG")]
        [InlineData(0, true, "A__REGIONSTART:1§REMOVE|ISAGGREGATED|true__B__REGIONEND:1__C<!-- __REMOVESTART§IF|AGGREGATED|true__ -->D<!-- __REMOVEEND__ -->EFG")]
        [InlineData(0, false, "ABCDEFG")]
        public void RegionsAreKeptOrRemovedByTheChannelsAggregation(int childAggregationMode, bool isSubchannel, string expected)
        {
            Assert.Equal(expected, parser.RemoveRegionTags(new Channel { ChildAggregationMode = childAggregationMode, IsSubchannel = isSubchannel }, Regions));
        }

        [Fact]
        public void FailedVariablesAndSlotsAreHandled()
        {
            // "---" is the expected default replacement. catchAndRemove deletes the token, and
            // mode value 2 leaves the text as it is.
            Assert.Equal("a --- b", parser.HandleFailedVariables("a __X:1§FORMAT|UPPER__ b", failedVarsCatchMode.catchAndReplaceWithDefaultValues));
            Assert.Equal("a  b", parser.HandleFailedVariables("a __X:1__ b", failedVarsCatchMode.catchAndRemove));
            Assert.Equal("a __X:1__ b", parser.HandleFailedVariables("a __X:1__ b", (failedVarsCatchMode)2));

            // An ISEMPTY suffix supplies the text used when the variable failed; without it the
            // token is removed.
            Assert.Equal("a none b", parser.ReplaceFailedVariable("X", "X", 1, "", "a __X:1§ISEMPTY|none__ b", false, (int)objectType.Variable));
            Assert.Equal("a  b", parser.ReplaceFailedVariable("X", "X", 1, "", "a __X:1__ b", false, (int)objectType.Variable));
            // Only the token carrying ISEMPTY is replaced; the plain __XY:1__ and __YZ:2__ stay as
            // they are.
            Assert.Equal("__XY:1__ none __YZ:2__", parser.ReplaceFailedVariables("__XY:1__ __XY:1§ISEMPTY|none__ __YZ:2__", null, true));

            // Only slot 2 is expected to be removed, giving ReplacementCount 1, while slots 1 and
            // 3 remain.
            var result = parser.RemoveFailedSlots("__SLMRK:1__a __XY:1__ __/SLMRK:1____SLMRK:2__b __XY:2__ __/SLMRK:2____SLMRK:3__c__/SLMRK:3__");
            Assert.Equal(("__SLMRK:1__a __XY:1__ __/SLMRK:1____SLMRK:3__c__/SLMRK:3__", 1, true), (result.Content, result.ReplacementCount, result.IsSuccess));
        }

        /// <summary>
        /// Without a culture the month name comes out as "Dezember". en-us gives English names. An
        /// unusable culture name falls back to the full default format.
        /// </summary>
        [Theory]
        [InlineData("__RENDERDATE:1__", "10.12.2026 08:05:00")]
        [InlineData("__RENDERDATE:1§FORMAT|{0:dddd, d. MMMM yyyy}|en-us__", "Thursday, 10. December 2026")]
        [InlineData("__RENDERDATE§FORMAT|{0:d. MMMM}__", "10. Dezember")]
        [InlineData("__RENDERDATE§FORMAT|{0:d. MMMM}|ab!cd__", "10.12.2026 08:05:00")]
        public void RenderDateIsFormatted(string template, string expected)
        {
            // A fixed date keeps the expected strings stable.
            Assert.Equal(expected, parser.ReplaceDate(new DateTime(2026, 12, 10, 8, 5, 0), template));
        }

        [Fact]
        public void BaseAppUrlEndsWithOneSlash()
        {
            Assert.Equal("https://apps.example.org/callatia/x", parser.ReplaceBaseAppUrl("__CALLATIA-BASEAPPURL:1__x"));
            // A base URL that already ends in a slash is not given a second one.
            Assert.Equal("https://apps.example.org/x", Caller.Parser(@"{ ""baseAppUrl"": ""https://apps.example.org/"" }").ReplaceBaseAppUrl("__CALLATIA-BASEAPPURL:1__x"));
        }

        [Fact]
        public void SlotCountAndSlotIdAreReplaced()
        {
            // Both the indexed and the bare SLOT-CNT forms are replaced.
            Assert.Equal("3 of 3", parser.ReplaceSlotCount(3, "__SLOT-CNT:1__ of __SLOT-CNT__"));
            // Only tokens whose index matches the slot id 2 are replaced, so __SLOT-ID:3__ stays.
            Assert.Equal("2 __SLOT-ID:3__", parser.ReplaceID("", 2, "__SLOT-ID:2__ __SLOT-ID:3__"));
            // OFFSET|+10 is added to the id, so 2 becomes 12.
            Assert.Equal("12 2", parser.ReplaceID("", 2, "__SLOT-ID:2§OFFSET|+10__ __SLOT-ID:2__"));
        }

        /// <summary>
        /// The CNAME rows decode &amp;amp; and turn spaces and &amp; into single dashes.
        /// ignorelevels=1 drops "root". format=- joins the levels with dashes and drops the outer
        /// slashes. The onchannelchangeonly RANDOM is left alone because HasContentChanged is
        /// false.
        /// </summary>
        [Theory]
        [InlineData("__CNAME__.html", "News-Sports-(Daily).html")]
        [InlineData("__CNAME§lowercase§removebrackets__", "news-sports-daily")]
        [InlineData("__ONAME__ __OPATH__ __PPATH__ __RPATH__", "index.html news/$1-deals news /")]
        [InlineData("__ONAME§removeextension__", "index")]
        [InlineData("__PATH__ __DISTRIBUTIONSETID__", "/root/News/sports/ 7")]
        [InlineData("__PATH§ignorelevels=1§format=/__", "/News/sports/")]
        [InlineData("__PATH§ignorelevels=1__", "/News/sports/")]
        [InlineData("__PATH§lowercase__", "/root/news/sports/")]
        [InlineData("__PATH§format=-__", "root-News-sports")]
        [InlineData("__RANDOM§execute=onchannelchangeonly§format__", "__RANDOM§execute=onchannelchangeonly§format__")]
        public void OutputNameAndPathVariablesAreReplaced(string content, string expected)
        {
            var channel = new Channel
            {
                ChannelName = "News &amp; Sports (Daily)", OutputName = "index.html", OutputPath = "news/$1-deals", ParentChannelOutputPath = "news",
                RootChannelOutputPath = "/", TreePath = "/root/News/sports/", RenderResult = { HasContentChanged = false }
            };
            // The final argument 7 is what __DISTRIBUTIONSETID__ becomes.
            Assert.Equal(expected, parser.ReplaceVariablesInOutputNameAndPath(channel, content, 7));
        }

        [Fact]
        public void TimestampAndRandomAreMadeNow()
        {
            // A null channel is accepted for TIMESTAMP. The bare form gives Unix seconds, checked
            // within a 5-second window.
            Assert.Equal(DateTime.Now.ToString("yyyy"), parser.ReplaceVariablesInOutputNameAndPath(null, "__TIMESTAMP§format=yyyy__", 0));
            Assert.InRange(long.Parse(parser.ReplaceVariablesInOutputNameAndPath(null, "__TIMESTAMP__", 0)), DateTimeOffset.Now.ToUnixTimeSeconds() - 5, DateTimeOffset.Now.ToUnixTimeSeconds());
            // RANDOM§format is expected to give 32 lowercase hex digits.
            Assert.Matches("^[0-9a-f]{32}$", parser.ReplaceVariablesInOutputNameAndPath(new Channel(), "__RANDOM§format__", 0));
        }

        /// <summary>
        /// XML content gets entity escaping and JSON content gets backslash escaping; Variable
        /// content is returned unchanged.
        /// </summary>
        [Theory]
        [InlineData(objectType.LiveContentXML, "&lt;a&amp;&quot;b&gt;")]
        [InlineData(objectType.LiveContentJSON, "<a&\\\"b>")]
        [InlineData(objectType.Variable, "<a&\"b>")]
        public void ContentIsEscapedByObjectType(objectType type, string expected)
        {
            Assert.Equal(expected, parser.EscapeByType("<a&\"b>", (int)type));
        }

        [Fact]
        public void HtmlIsEncodedForIsoOutputKeepingTheVariables()
        {
            var iso = Encoding.GetEncoding("iso-8859-1");
            // With true the variable token stays untouched and only é and ü become entities. UTF-8
            // output is not encoded at all.
            Assert.Equal("&eacute; __X:1§FORMAT|UPPER__ &uuml;", parser.EncodeIfHtml("é __X:1§FORMAT|UPPER__ ü", iso, true));
            Assert.Equal("&eacute; _&uuml;", parser.EncodeIfHtml("é _ü", iso, false));
            Assert.Equal("é", parser.EncodeIfHtml("é", Encoding.UTF8, true));
        }

        [Fact]
        public void VariablesAreExtractedPerSlotAndIsolated()
        {
            var channel = new Channel();
            var variables = new List<string>();
            // Variables are grouped by their index: TITLE:1 goes to slot 1 and NAME|ALT:2 to slot
            // 2. FORMAT suffixes are dropped, and VSLOTSTART does not appear in either list.
            // CHANNEL:3 is added only to the flat list, and it sets both ContainsChannelSlot and
            // channel.HasSubchannelSlots.
            var result = VariablesParser.ExtractVariables("__SLMRK:1__ __TITLE:1§FORMAT|UPPER__ __VSLOTSTART:1__ __NAME|ALT:2__ __CHANNEL:3__ __/SLMRK:1__", channel, -1, variables, null, false);

            Assert.Equal(new[] { "TITLE" }, result.VariablesPerSlot[1]);
            Assert.Equal(new[] { "NAME|ALT" }, result.VariablesPerSlot[2]);
            Assert.Equal(new[] { "TITLE", "NAME|ALT", "CHANNEL" }, variables);
            Assert.True(result.ContainsChannelSlot && channel.HasSubchannelSlots);
            // Pipe-joined names are split and duplicates removed, keeping first-seen order, so the
            // second ALT is dropped.
            Assert.Equal(new[] { "NAME", "ALT", "TITLE" }, parser.IsolateVariables(new[] { "NAME|ALT", "TITLE", "ALT" }));
        }
    }
}
