/*
 * Tests the variable macros of VariablesParser.Replace. Each template names the variable VAR at
 * index 1 and chains macros after §, with | between arguments, and the expected string is the
 * result under de-DE culture. The settings JSON supplies the language labels, and the Bitly
 * interface ID and the access token that the BITLY format reads. Lists, dates computed from now,
 * alternative marker sets, the count form and output encodings are checked in turn.
 */
using System;
using System.Collections.Generic;
using System.Text;
using CALLATIA.Structure.Shared.BasicTypes;

namespace CALLATIA.ClipGenerator.Engine.Tests
{
    public class MacroTests
    {
        /// <summary>
        /// The test asks for lblYes while the label is stored as lblyes, so the lookup is expected
        /// to ignore case; dataSources nests the token under interface 4, then Bitly twice, then
        /// SpecificProperties, the same shape as DataSourceConfiguration.
        /// </summary>
        private const string Settings = @"{ ""dictLangUserDefined"": { ""de-DE"": { ""lblyes"": ""Ja"" } },
            ""dictLang"": { ""de-DE"": { ""lblDay"": ""Tag"", ""lblDays"": ""Tage"", ""lblHour"": ""Stunde"", ""lblHours"": ""Stunden"" } },
            ""interfaceIdByName"": { ""Bitly"": 4 }, ""dataSources"": { ""4"": { ""Bitly"": { ""Bitly"": { ""SpecificProperties"": { ""accessToken"": ""token"" } } } } } }";

        /// <summary>
        /// Every case uses index 1, the Variable object type and false for the flag that the
        /// encoding test sets to true; the settings can be swapped, as the Bitly test does with an
        /// empty object.
        /// </summary>
        private static string Replace(string template, object value, string settings = Settings)
        {
            return Caller.Parser(settings).Replace("VAR", 1, value, template, false, (int)objectType.Variable);
        }

        [Fact]
        public void ReplaceFillsAVariableThroughItsMacros()
        {
            // REPLACE swaps the whole matching value for 1299, which CURRENCY formats as 1.299,00
            // € in de-DE; RTRIM keeps at most 12 characters ending at a word and RFILL adds the
            // ellipsis.
            Assert.Equal("<b>The quick…</b> 1.299,00 €", Replace("<b>__VAR:1§RTRIM|12|1§RFILL|…__</b> __VAR:1§REPLACE|The quick brown fox|1299§FORMAT|CURRENCY__", "The quick brown fox"));
        }

        /// <summary>
        /// RTRIM|12|0 cuts at exactly 12 characters, The quick br, while 1 steps back to the word
        /// end, The quick; a shorter value gets no fill. REGEX takes pattern, replacement and
        /// options, so i matches the capital A and s alone does not. INT rounds 2,6 to 3,
        /// NUMBER{0:*2} doubles 1234,5 to 2469 and DOUBLE{0:/4} quarters it to 308,625. DECODE|XML
        /// leaves &amp;eacute;, which only DECODE|HTML resolves. MARKERS switches to ##, # and ~,
        /// so the second token runs REGEX on the comma.
        /// </summary>
        [Theory]
        [InlineData("__VAR:1§RTRIM|12|1§RFILL|...__", "The quick brown fox", "The quick...")]
        [InlineData("__VAR:1§RTRIM|12|0§RFILL|...__", "The quick brown fox", "The quick br...")]
        [InlineData("__VAR:1§RTRIM|12|1§RFILL|...__", "The fox", "The fox")]
        [InlineData("__VAR:1§REGEX|^a(.)|X$1|i__", "Abc", "Xbc")]
        [InlineData("__VAR:1§REGEX|^a(.)|X$1|s__", "Abc", "Abc")]
        [InlineData("__VAR:1§REPLACE|EUR|$__", "5 EUR", "5 $")]
        [InlineData("__VAR:1§INSERT|<b>--VAR--</b> --VAR$FORMAT~UPPER--__", "x", "<b>x</b> X")]
        [InlineData("__VAR:1§NUMERUS|one|many|none__", "0", "none")]
        [InlineData("__VAR:1§NUMERUS|one|many|none__", "1", "one")]
        [InlineData("__VAR:1§NUMERUS|one|many|none__", "5", "many")]
        [InlineData("__VAR:1§LANG|lblYes|de-DE__", "yes", "Ja")]
        [InlineData("__VAR:1§FORMAT|UPPER__ __VAR:1§FORMAT|LOWER__ __VAR:1§FORMAT|CLEAN__", "hELLO", "HELLO hello Hello")]
        [InlineData("__VAR:1§FORMAT|JSON__", "{\"a\":1}", "{\n  \"a\": 1\n}")]
        [InlineData("__VAR:1§FORMAT|*__ __VAR:1§FORMAT|INT__", "2,6", "**+ 3")]
        [InlineData("__VAR:1§FORMAT|NUMBER{0:N2}__ __VAR:1§FORMAT|NUMBER{0:*2}__ __VAR:1§FORMAT|DOUBLE{0:/4}__", "1234,5", "1.234,50 2469 308,625")]
        [InlineData("__VAR:1§FORMAT|CURRENCY{0:T2}__", "12,5", "12,50,- €")]
        [InlineData("__VAR:1§FORMAT|DATE{0:yyyy-MM-dd}__", "24.12.2026", "2026-12-24")]
        [InlineData("__VAR:1§COMPARE|this|=|abc|yes|no__ __VAR:1§COMPARE|this|!=|abc|yes|no__", "abc", "yes no")]
        [InlineData("__VAR:1§COMPARE|this|c|BC|yes|no__ __VAR:1§COMPARE|this|!c|bc|yes|no__", "abc", "yes no")]
        [InlineData("__VAR:1§COMPARE|this|<|10|yes|no__ __VAR:1§COMPARE|this|<=|5|yes|no__", "5", "yes yes")]
        [InlineData("__VAR:1§COMPARE|this|>|4,5|yes|no__ __VAR:1§COMPARE|this|>=|5.5|yes|no__", "5", "yes no")]
        [InlineData("__VAR:1§ESCAPE|JS__ __VAR:1§ESCAPE|XML__ __VAR:1§ESCAPE|JSON__", "<\"a\"", "\\u003c\\\"a\\\" &lt;&quot;a&quot; <\\\"a\\\"")]
        [InlineData("__VAR:1§ENCODE|XML__ __VAR:1§ENCODE|URL__ __VAR:1§ENCODE|HTML__ __VAR:1§ENCODE|BASE64__", "a&é", "a&amp;é a%26%C3%A9 a&&eacute; YSbDqQ==")]
        [InlineData("__VAR:1§DECODE|XML__ __VAR:1§DECODE|HTML__", "&lt;&eacute;&gt;", "<&eacute;> <é>")]
        [InlineData("__VAR:1§DECODE|URL__", "a+b%26c", "a b&c")]
        [InlineData("__VAR:1§DECODE|BASE64__", "YSZiPg==", "a&b>")]
        [InlineData("__VAR:1§MARKERS|##|#|~__ ##VAR:1#REGEX~,~;~i##", "a,b", "a,b a;b")]
        public void ReplaceAppliesEachMacro(string template, string value, string expected)
        {
            Assert.Equal(expected, Replace(template, value));
        }

        /// <summary>
        /// TAKE gives a count and a 1-based start, so 2|2 yields b and c and asking 5 from four
        /// yields all four; WRAP with tags ends each item with a newline, while JOIN puts the
        /// separator only between items.
        /// </summary>
        [Theory]
        [InlineData("__VAR:1§TAKE|2|2§WRAP|JOIN|, __", "b, c")]
        [InlineData("__VAR:1§TAKE|2|1§WRAP|<li>|</li>__", "<li>a</li>\n<li>b</li>\n")]
        [InlineData("__VAR:1§TAKE|5|1§WRAP|JOIN|-__", "a-b-c-d")]
        [InlineData("__VAR:1§WRAP|INSERT|[--VAR$FORMAT~UPPER--]__", "[A]\n[B]\n[C]\n[D]\n")]
        public void ReplaceTakesAndWrapsAList(string template, string expected)
        {
            Assert.Equal(expected, Replace(template, new List<string> { "a", "b", "c", "d" }));
        }

        [Fact]
        public void ReplaceCalculatesDatesFromNow()
        {
            // The extra hour keeps the remaining time above three full days while the test runs;
            // the second value, 2 days 5 h 30 min ahead, is expected as 2 Tage 6 Stunden with
            // labels from dictLang.
            var inThreeDays = DateTime.Now.AddDays(3).AddHours(1).ToString("dd.MM.yyyy HH:mm:ss");
            var inTwoDays = DateTime.Now.AddDays(2).AddHours(5).AddMinutes(30).ToString("dd.MM.yyyy HH:mm:ss");
            Assert.Equal("3", Replace("__VAR:1§FORMAT|DATE:CALC:days:to__", inThreeDays));
            Assert.Equal("2 Tage 6 Stunden", Replace("__VAR:1§FORMAT|DATE:CALC:time:to:label:de-DE__", inTwoDays));
        }

        [Fact]
        public void ReplaceCountsTheCountForm()
        {
            // With index -1 the --VAR-- form, with $ before the macro and ~ between its arguments,
            // is filled, here giving ABC.
            Assert.Equal("ABC", Caller.Parser().Replace("VAR", -1, "abc", "--VAR$FORMAT~UPPER--", false, (int)objectType.Variable));
        }

        [Fact]
        public void ReplaceEncodesHtmlForIsoOutputButNotForPopupTeasers()
        {
            // With ISO-8859-1 output and the flag set, é becomes &eacute; for a Variable but stays
            // as is for a PopupTeaser.
            var parser = Caller.Parser(outputEncoding: Encoding.GetEncoding("iso-8859-1"));
            Assert.Equal("&eacute;", parser.Replace("VAR", 1, "é", "__VAR:1__", true, (int)objectType.Variable));
            Assert.Equal("é", parser.Replace("VAR", 1, "é", "__VAR:1__", true, (int)objectType.PopupTeaser));
        }

        [Fact]
        public void ReplaceShortensUrlsThroughBitly()
        {
            // Bitly.shortenUrl gives bit.ly plus seven characters, the same for the same URL, and
            // throws when the token is empty; with empty settings the expected result is the URL
            // itself.
            var shortUrl = Replace("__VAR:1§FORMAT|BITLY__", "https://example.org/a/long/path");
            Assert.Matches("^https://bit.ly/[\\w-]{7}$", shortUrl);
            Assert.Equal(shortUrl, Replace("__VAR:1§FORMAT|BITLY__", "https://example.org/a/long/path"));
            Assert.Equal("https://example.org/x", Replace("__VAR:1§FORMAT|BITLY__", "https://example.org/x", "{}"));
        }
    }
}
