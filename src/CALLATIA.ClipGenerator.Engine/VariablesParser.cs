/*
 * Fills placeholder tokens in rendered template text. Replace builds a regex for one variable
 * occurrence (marker, name, optional slot number, optional macro chain, marker), runs each macro
 * of the chain through HandleMacro on the substituted value, and writes the results back one
 * occurrence at a time; a leading MARKERS macro switches the delimiters and recurses. The other
 * public methods each resolve one token family: slot and channel markers, regions, render date,
 * base URL, slot ids and counts, output name and path variables, and object references, which may
 * query the database and a shared reference cache. ExtractVariables collects variable names per
 * slot, and ReplaceFailedVariables uses them. Settings come from AppSettingsCache, partly by
 * blocking on its async lookups.
 */
using CALLATIA.Cache.AppSettings.Backend;
using CALLATIA.Structure.Shared.BasicTypes;
using CALLATIA.Structure.Shared.Channels;
using CALLATIA.Structure.Shared.Rendering;
using CALLATIA.Structure.Shared.Cache;
using Newtonsoft.Json;
using Serilog;
using syntax;
using syntax.DbFx;
using syntax.DbFx.Dapper;
using syntax.Net.Web;
using syntax.StringFxExtensions;
using System;
using System.Collections.Generic;
using System.Text;
using System.Linq;
using System.Reflection;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Net;
using System.Security;
using HtmlAgilityPack;
using System.Threading.Tasks;
using System.Security.Cryptography;
using CALLATIA.Cache.AppSettings;
using System.Data.Common;

namespace CALLATIA.ClipGenerator.Engine
{
    /// <summary>
    /// Keeps no per-call state in fields; everything a call needs comes from its parameters and the
    /// three properties below. ExtractVariables is static and needs no instance.
    /// </summary>
    public sealed class VariablesParser : IVariablesParser, IBackendAppSettingsCacheConsumer
    {
        /* Properties */
        public IBackendAppSettingsCache AppSettingsCache { get; set; }
        /// <summary>
        /// Culture handed to every macro as ci. CURRENCY formatting parses and formats with it, and
        /// LANG falls back to its Name when the language option is not five characters long. Date
        /// and number formats use the culture named in the FORMAT option instead.
        /// </summary>
        public CultureInfo ConversionCultureInfo { get; set; }
        /// <summary>
        /// Encoding used for BASE64 encode and decode and in EncodeIfHtml, where only ISO-8859-1
        /// output triggers entity encoding. ReplaceObjectReferencesAsync also reads it for the
        /// BASE64 form of the channel name.
        /// </summary>
        public Encoding OutputEncoding { get; set; }


        /* Constructors: */
        private VariablesParser() { }
        /// <summary>
        /// Only constructor open to callers. The private parameterless one above keeps instances
        /// from being created without these values, though the cache can still be swapped later
        /// through its public property.
        /// </summary>
        public VariablesParser(Encoding outputEncoding, CultureInfo cultureInfo, IBackendAppSettingsCache appSettingsCache)
        {
            AppSettingsCache = appSettingsCache;
            OutputEncoding = outputEncoding;
            // A null culture becomes de-DE, so ConversionCultureInfo is never null after
            // construction. Encoding and cache are stored as passed, with no null check.
            ConversionCultureInfo = cultureInfo ?? new CultureInfo("de-DE");
        }


        /* Methods: */
        public string Replace(string variable, Int32 cnt, object replaceObj, string content, bool htmlEncode, int slotObjectTypeID)
        {
            // Passes null for all three markers. The core overload then chooses its default
            // markers and keeps MARKERS macro support switched on.
            return Replace(variable, cnt, replaceObj, content, htmlEncode, OutputEncoding, ConversionCultureInfo, slotObjectTypeID, null, null, null);
        }
        /// <summary>
        /// Only an exact string or List&lt;string&gt; is recognised. Any other object, including
        /// null, leaves both an empty string and an empty list, so macros run on empty text and the
        /// token is replaced by their result.
        /// </summary>
        private string Replace(string variable, Int32 cnt, object replaceObj, string content, bool htmlEncode, Encoding outputEncoding, CultureInfo ci, int slotObjectTypeID, String variablesMarker, String macroMarker, String macroOptionMarker)
        {
            // Determine Replacestring and convert if necessary:
            string replaceString = string.Empty;
            List<string> replacestringList = new List<string>();
            if (replaceObj is string)
                replaceString = (string)replaceObj;
            else if (replaceObj is List<string>)
                replacestringList = (List<string>)replaceObj;

            return Replace(variable, cnt, replaceString, replacestringList, content, htmlEncode, outputEncoding, ci, slotObjectTypeID, variablesMarker, macroMarker, macroOptionMarker);
        }
        /// <summary>
        /// Core of variable substitution, where cnt decides the token form. With cnt 3 and variable
        /// TITLE the pattern targets __TITLE:3…__, with § before each macro and | between options.
        /// With cnt -1 it targets --TITLE…--, with $ and ~ and no slot suffix, the form used inside
        /// WRAP and INSERT templates. Each match gets its own copy of the value and list, and its
        /// macro chain is applied in written order. The result then replaces the first remaining
        /// occurrence.
        /// </summary>
        private string Replace(string variable, Int32 cnt, string replaceString, List<string> replacestringList, string content, bool htmlEncode, System.Text.Encoding outputEncoding, CultureInfo ci, int slotObjectTypeID, String variablesMarker, String macroMarker = null, String macroOptionMarker = null)
        {
            // True for the loose template form (cnt -1 or lower). It drops the ':cnt' suffix from
            // the pattern and selects the --, $ and ~ default markers.
            var count = cnt <= -1;

            // disable marker support for many backend code areas:
            var disableMarkerSupport = !String.IsNullOrEmpty(macroMarker) || !String.IsNullOrEmpty(macroOptionMarker) || !String.IsNullOrEmpty(variablesMarker);

            // Marker Defaults:
            variablesMarker = String.IsNullOrEmpty(variablesMarker) ? count ? "--" : "__" : variablesMarker;
            // In the shown callers, markers arrive non-empty only from the MARKERS branch below.
            // When any is set, disableMarkerSupport (computed above) leaves the MARKERS group out
            // of the pattern and skips its handling, so the recursive calls cannot recurse again
            // on the same macro.
            macroMarker = String.IsNullOrEmpty(macroMarker) ? count ? "$" : "§" : macroMarker;
            macroOptionMarker = String.IsNullOrEmpty(macroOptionMarker) ? count ? "~" : "|" : macroOptionMarker;

            // Html Encode:
            if (htmlEncode && slotObjectTypeID != (int)objectType.PopupTeaser)
            {
                // The value is encoded once, before any macro runs, except for popup teaser slots.
                // keepVariables false means no token inside the value is protected, and
                // EncodeIfHtml returns the text unchanged unless the output encoding is
                // ISO-8859-1.
                replaceString = EncodeIfHtml(replaceString, outputEncoding, false);
            }

            // regex the variable with arbitrary number of macros like TRIM:
            string regMacroTmpl = @"\{0}?(RTRIM\{1}\d+\{1}\d+)?" +
                                  @"\{0}?(REPLACE\{1}.+?\{1}.*?)?" +
                                  @"\{0}?(REGEX\{1}.+?\{1}.*?\{1}.+?)?" +
                                  @"\{0}?(TAKE\{1}.+?\{1}.+?)?" +
                                  @"\{0}?(WRAP\{1}.+?\{1}.+?)?" +
                                  @"\{0}?(INSERT\{1}.+?)?" +
                                  @"\{0}?(NUMERUS\{1}.+?\{1}.+?\{1}.+?)?" +
                                  @"\{0}?(LANG\{1}.+?\{1}.*?)?" +
                                  @"\{0}?(RFILL\{1}.+?)?" +
                                  @"\{0}?(FORMAT\{1}.+?(?:\{1}.+?)?)?" +
                                  @"\{0}?(ESCAPE\{1}.+?)?" +
                                  @"\{0}?(COMPARE\{1}.*?\{1}[<!c=>]+\{1}.*?\{1}.*?\{1}.*?)?" +
                                  @"\{0}?(\w{{2}}CODE\{1}.+?)?" +
                                  @"\{0}?(ISEMPTY\{1}.+?)?";
            // {0} becomes the macro marker and {1} the option marker, each behind a backslash so
            // characters such as $ or | stay literal. Doubled braces survive string.Format as the
            // quantifiers {2} and {0,2}. Every macro group is optional, and the whole chain,
            // including an optional leading MARKERS part, lands in one capture group. regMacroTmpl
            // itself stays unformatted so nested templates can format it with $ and ~.
            string regMacroString = string.Format("(" + (disableMarkerSupport ? string.Empty : "\\{0}?(MARKERS\\|.{{0,2}}\\|.\\|.+)?") + regMacroTmpl + ")", macroMarker, macroOptionMarker);

            // escape the option delimiter within variable names:
            string escapedVariableName = variable.Replace("|", "\\|");
            // Only '|' is escaped in the name, so combined names such as A|B match literally, and
            // the variable markers are inserted unescaped. Group 1 holds name plus chain and group
            // 2 the chain alone. Example: content __TITLE:3§FORMAT|UPPER__ for variable TITLE and
            // cnt 3 gives group 2 '§FORMAT|UPPER'.
            string regVariableMacroString = variablesMarker + "(" + escapedVariableName + (count ? string.Empty : @":" + Convert.ToString(cnt)) + regMacroString + ")" + variablesMarker;
            // IgnoreCase lets lower-case variable and macro names match; Singleline lets option
            // texts span line breaks.
            Regex regMacro = new Regex(regVariableMacroString, RegexOptions.Singleline | RegexOptions.IgnoreCase);

            // An exception from any macro (bad number, invalid JSON, missing option) ends the
            // loop. It is logged below and the content as rewritten so far is returned, so later
            // occurrences stay unreplaced.
            try
            {
                // Process matches:
                foreach (Match m in regMacro.Matches(content))
                {
                    // Each occurrence starts from the original value and a fresh copy of the list.
                    // A TAKE that shortens the list for one occurrence therefore does not affect
                    // the next.
                    string replacement = replaceString;
                    List<string> replaceList = (replacestringList == null ? new List<string>() : new List<string>(replacestringList));
                    var isTrimPerformed = false;
                    var macroString = m.Groups[2].Value;
                    // Splitting on the one-character macro marker yields one entry per macro and
                    // drops the empty piece before the leading marker. For example,
                    // '§RTRIM|20|1§RFILL|...' gives 'RTRIM|20|1' and 'RFILL|...'. Macro and option
                    // texts therefore cannot contain the macro marker.
                    var macroAry = macroString.Split(Convert.ToChar(macroMarker), StringSplitOptions.RemoveEmptyEntries);

                    // Macros are applied left to right, each receiving the previous result and the
                    // trim flag. This is how RFILL learns whether an earlier RTRIM shortened the
                    // text.
                    for (var p = 0; p < macroAry.Length; p++)
                    {
                        if (!string.IsNullOrEmpty(macroAry[p]))
                        {
                            // Retrieve possible Marker Configuration:
                            if (p == 0 && !disableMarkerSupport)
                            {
                                // MARKERS is honoured only as the first macro. Its options are up
                                // to two characters for the variable marker and exactly one each
                                // for the macro and option markers, all separated by the current
                                // option marker.
                                Regex regMarker = new Regex(String.Format(@"{0}\{1}(.{{0,2}})\{1}(.)\{1}(.)", "MARKERS", macroOptionMarker));
                                Match markerMatch = regMarker.Match(macroAry[p]);
                                if (markerMatch.Success)
                                {
                                    // remove macro from variable and re-render everything:
                                    content = new Regex("(" + escapedVariableName + (count ? string.Empty : ":" + Convert.ToString(cnt)) + ")" + @"\" + macroMarker + String.Format(@"{0}\{1}(.{{0,2}})\{1}(.)\{1}(.)", "MARKERS", macroOptionMarker)).Replace(content, "$1");
                                    var oldVariablesMarker = variablesMarker;
                                    var oldMacroMarker = macroMarker;
                                    var oldMacroOptionMarker = macroOptionMarker;
                                    variablesMarker = markerMatch.Groups[1].Value;
                                    macroMarker = markerMatch.Groups[2].Value;
                                    macroOptionMarker = markerMatch.Groups[3].Value;
                                    // First pass, using the markers named in the MARKERS options,
                                    // replaces tokens written in those delimiters. Because the
                                    // markers are now non-empty, marker support is off inside this
                                    // call.
                                    content = Replace(variable, cnt, replaceString, replaceList, content, htmlEncode, outputEncoding, ci, slotObjectTypeID, variablesMarker, macroMarker, macroOptionMarker);
                                    variablesMarker = oldVariablesMarker;
                                    macroMarker = oldMacroMarker;
                                    macroOptionMarker = oldMacroOptionMarker;
                                    // Second pass, using the original markers, handles occurrences
                                    // still in default form. Its result is returned directly, so
                                    // the outer loop does not continue on the stale match list.
                                    return Replace(variable, cnt, replaceString, replaceList, content, htmlEncode, outputEncoding, ci, slotObjectTypeID, variablesMarker, macroMarker, macroOptionMarker);
                                }
                            }

                            // Macroargs here ($TRIM|XXX|123):
                            var macroParams = macroAry[p].Split(Convert.ToChar(macroOptionMarker));
                            // Options are split on the option marker, so 'RTRIM|20|1' becomes
                            // RTRIM, 20 and 1, and an option text cannot contain that marker. The
                            // list copy is passed by reference, so TAKE's changes are seen by
                            // later macros of this chain.
                            var macroResult = HandleMacro(macroParams, regMacroTmpl, outputEncoding, ci, slotObjectTypeID, replaceList, isTrimPerformed, replacement);
                            replacement = macroResult.Content;
                            isTrimPerformed = macroResult.IsTrimPerformed;
                        }
                    }
                    // escape var replacements and replace $string on first occurrence:
                    string escapedReplacement = syntax.StringFx.RegexEscapeReplacement(replacement);
                    // The match list was taken from the content before the loop, and occurrences
                    // are replaced in document order. Each pass therefore puts its result on the
                    // first occurrence still present, which is the one this match describes.
                    content = regMacro.Replace(content, escapedReplacement, 1);
                }
            }
            catch (Exception ex)
            {
                // Logs class and method names through reflection; the exception is not rethrown.
                Log.Error(ex, "Error in {Class}::{Method}: {ExMesg}", System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Name, System.Reflection.MethodBase.GetCurrentMethod().Name, ex.Message);
            }
            return content;
        }


        /// <summary>
        /// Applies one macro to the current value. The result starts as the incoming value and trim
        /// flag; a case changes only replaceString (or, for TAKE, the list), and the final value is
        /// copied into Content. Macro names without a case here, such as ISEMPTY, leave the value
        /// untouched; ISEMPTY is read by ReplaceFailedVariable instead.
        /// </summary>
        private MacroHandlerResult HandleMacro(string[] macroParams, string regMacroTmpl, Encoding outputEncoding, CultureInfo ci, int slotObjectTypeID, List<string> replacestringList, bool trimPerformed, string replaceString)
        {
            MacroHandlerResult res = new()
            {
                IsTrimPerformed = trimPerformed,
                Content = replaceString
            };

            // Upper-casing makes macro names case-insensitive, matching the IgnoreCase pattern.
            // The caller passes only non-empty entries, so the first part is never empty.
            switch (macroParams[0].ToUpper())
            {
                /* $TRIM */
                case "RTRIM":
                    {
                        // RTRIM|max|soft. Text no longer than max is only stripped of trailing
                        // spaces. A non-numeric max throws and ends processing in Replace's catch.
                        if (macroParams.Length > 0 && !String.IsNullOrEmpty(macroParams[1]))
                        {
                            var trim = Convert.ToInt32(macroParams[1]);

                            // soft trim last word:
                            if (macroParams.Length > 1 && !String.IsNullOrEmpty(macroParams[2]) && replaceString.Length > trim)
                            {
                                if (Convert.ToInt32(macroParams[2]) == 1)
                                {
                                    // Soft trim looks one character past the limit. For 'Hello big
                                    // world' and RTRIM|9|1, the first ten characters 'Hello big '
                                    // end in a space and trim to 'Hello big'. For 'Hello wonderful
                                    // world' and RTRIM|10|1, 'Hello wonde' does not end in a
                                    // space. The text is then cut to ten characters, 'Hello wond',
                                    // and the regex drops the partial last word, leaving 'Hello'.
                                    replaceString = replaceString.Substring(0, trim + 1);
                                    if (Regex.IsMatch(replaceString, @"\s$"))
                                    {
                                        replaceString = replaceString.TrimEnd(' ');
                                    }
                                    else
                                    {
                                        replaceString = replaceString.Substring(0, trim);
                                        replaceString = Regex.Replace(replaceString, @"(.+)\s+.*$", "$1", RegexOptions.None);
                                    }
                                }
                                else
                                {
                                    // Any soft value other than 1 cuts hard: 'Hello wonderful
                                    // world' with RTRIM|10|0 becomes 'Hello wond'.
                                    replaceString = replaceString.Substring(0, trim);
                                }
                                // flag string to be trimmed!
                                res.IsTrimPerformed = true;
                            }
                            // remove trailing whitespaces
                            replaceString = replaceString.TrimEnd(' ');
                        }
                        break;
                    }

                /* $REGEX */
                case "REGEX":
                    {
                        // REGEX|pattern|replacement|modifiers uses .NET regex syntax, so $1 in the
                        // replacement refers to a group. A literal \n in pattern or replacement
                        // becomes Environment.NewLine. Modifiers i, s, m and r map to IgnoreCase,
                        // Singleline, Multiline and RightToLeft; any other letter adds nothing.
                        // Example: value 'a1b22' with REGEX|(\d+)|<$1>|i gives 'a<1>b<22>'. A
                        // pattern cannot contain the option marker.
                        RegexOptions opt = RegexOptions.None;
                        var regSrc = macroParams[1].Replace("\\n", Environment.NewLine);
                        var regDst = macroParams[2].Replace("\\n", Environment.NewLine);
                        if (macroParams.Length > 2)
                        {
                            var modifiers = macroParams[3].ToCharArray();
                            for (int q = 0; q < modifiers.Length; q++)
                            {
                                switch (modifiers[q])
                                {
                                    case 'i':
                                        opt |= RegexOptions.IgnoreCase;
                                        break;
                                    case 's':
                                        opt |= RegexOptions.Singleline;
                                        break;
                                    case 'm':
                                        opt |= RegexOptions.Multiline;
                                        break;
                                    case 'r':
                                        opt |= RegexOptions.RightToLeft;
                                        break;
                                    default:
                                        opt |= RegexOptions.None;
                                        break;
                                }
                            }
                        }
                        replaceString = Regex.Replace(replaceString, regSrc, regDst, opt);
                        break;
                    }

                /* $LANG */
                case "LANG":
                    {
                        // LANG|label|language. Label keys are lower-cased. A language option that
                        // is not five characters falls back to the conversion culture's name, and
                        // any five-character code starting with 'en' becomes en-GB, so 'en-US'
                        // reads the en-GB table. The value is replaced only when the user-defined
                        // dictionary has both that language and that label; otherwise it passes
                        // through unchanged.
                        var label = macroParams[1].ToLower();
                        string lang = macroParams[2];
                        if (lang.Length != 5)
                        {
                            lang = ci.Name;
                        }
                        else if (lang.StartsWith(@"en"))
                        {
                            lang = @"en-GB";
                        }
                        // Blocks on the asynchronous cache lookup, since HandleMacro is
                        // synchronous.
                        var dictLangUserDefined = AppSettingsCache.GetDictionaryAsync<string, string, string>("dictLangUserDefined").GetAwaiter().GetResult();
                        if (dictLangUserDefined.ContainsKey(lang) && dictLangUserDefined[lang].ContainsKey(label))
                        {
                            replaceString = dictLangUserDefined[lang][label];
                        }

                        break;
                    }

                /* $TAKE */
                case "TAKE":
                    {
                        // TAKE|count|start, with a 1-based start. With five list items, TAKE|2|4
                        // skips 3 and keeps items 4 and 5. TAKE|3|4 would need six items, so the
                        // list stays whole. The value string is not changed, so TAKE only matters
                        // to a later WRAP in the same chain.
                        var cntTake = Convert.ToInt32(macroParams[1]);
                        var skip = Convert.ToInt32(macroParams[2]) - 1;
                        // Clamps the zero-based skip into 0 … Count-1; a start of 0 or below reads
                        // as the first item.
                        skip = skip < 0 ? 0 : skip > replacestringList.Count - 1 ? replacestringList.Count - 1 : skip;
                        if (skip + cntTake > replacestringList.Count)
                            break;
                        var taken = replacestringList.Skip(skip).Take(cntTake).ToList();
                        replacestringList.Clear();
                        replacestringList.AddRange(taken);
                        break;
                    }

                /* $WRAP */
                case "WRAP":
                    {
                        // WRAP|a|b turns the list into text. JOIN joins the items with b, INSERT
                        // renders template b once per item, and any other a produces one line per
                        // item as a+item+b. Example: items x and y with WRAP|<li>|</li> give
                        // '<li>x</li>' and '<li>y</li>', each followed by Environment.NewLine,
                        // including the last.
                        var a = macroParams[1];
                        var b = macroParams[2];
                        if (a.ToUpper() == "JOIN")
                        {
                            replaceString = string.Join(b, replacestringList);
                        }
                        else if (a.ToUpper() == "INSERT")
                        {
                            StringBuilder sb = new StringBuilder();
                            string tpl = b;
                            // The pattern looks for a --VAR-- token in the template, optionally
                            // with $macros using ~ options. Without one, the value is left
                            // unchanged.
                            string regMacroString2 = String.Format(regMacroTmpl, @"$", @"~"); //Don't use macroMarker and macroOtionMarker here!
                            string regVariableMacroString2 = "(" + "--VAR" + regMacroString2 + "--" + ")";
                            MatchCollection mc2 = Regex.Matches(tpl, regVariableMacroString2, RegexOptions.IgnoreCase);
                            if (mc2.Count > 0)
                            {
                                if (mc2[0].Success)
                                {
                                    if (mc2[0].Groups[1].Success)
                                    {
                                        foreach (var item in replacestringList)
                                        {
                                            // Each item is rendered through the loose form (cnt
                                            // -1) of Replace with HTML encoding off, so
                                            // '--VAR$FORMAT~UPPER--' upper-cases every item.
                                            sb.AppendLine(Replace("VAR", -1, item, tpl, false, outputEncoding, ci, slotObjectTypeID, null, null, null));
                                        }
                                        replaceString = sb.ToString();
                                    }
                                }
                            }
                        }
                        else
                        {
                            StringBuilder sb = new StringBuilder();
                            foreach (var item in replacestringList)
                            {
                                sb.AppendLine(a + item + b);
                            }
                            replaceString = sb.ToString();
                        }
                        break;
                    }
                case "INSERT":
                    {
                        // INSERT|template puts the single value into a template: value 'x' with
                        // INSERT|<b>--VAR--</b> gives '<b>x</b>'. Without a --VAR-- token in the
                        // template, the value stays as it was.
                        var tpl = macroParams[1];
                        string regMacroString2 = String.Format(regMacroTmpl, @"$", @"~"); //Don't use macroMarker and macroOtionMarker here!
                        string regVariableMacroString2 = "(" + "--VAR" + regMacroString2 + "--" + ")";
                        MatchCollection mc2 = Regex.Matches(tpl, regVariableMacroString2, RegexOptions.IgnoreCase);
                        foreach (Match m in mc2)
                        {
                            if (m.Success)
                            {
                                if (m.Groups[1].Success)
                                {
                                    replaceString = Replace("VAR", -1, replaceString, tpl, false, outputEncoding, ci, slotObjectTypeID, null, null, null);
                                    break; // one Replace fills every --VAR-- of the template
                                }
                            }
                        }
                        break;
                    }

                /* $NUMERUS */
                case "NUMERUS":
                    {
                        try
                        {
                            // NUMERUS|singular|plural|none picks a word from the value read as an
                            // integer. Empty text and negatives count as 0, so '' gives none, '1'
                            // singular and '5' plural. A value that is not an integer, such as
                            // '2.5', or missing options throw inside the try and leave the value
                            // unchanged.
                            var number = string.IsNullOrEmpty(replaceString) ? 0 : Convert.ToInt32(replaceString);
                            if (number < 0)
                                number = 0;
                            var singular = macroParams[1];
                            var plural = macroParams[2];
                            var none = macroParams[3];
                            switch (number)
                            {
                                case 0:
                                    replaceString = none;
                                    break;
                                case 1:
                                    replaceString = singular;
                                    break;
                                default:
                                    replaceString = plural;
                                    break;
                            }
                        }
                        catch
                        {
                        }
                        break;
                    }

                /* $FORMAT */
                case "FORMAT":
                    {
                        // FORMAT|format|culture does nothing on an empty value or an empty format.
                        if (string.IsNullOrEmpty(replaceString))
                            break;

                        string defaultCulture = "de-DE";
                        var format = macroParams.Length > 1 ? macroParams[1] : string.Empty;
                        // A five-character culture option has its region upper-cased, so 'en-us'
                        // becomes 'en-US'; any other length gives de-DE. This culture is used to
                        // parse and output DATE and number formats, while CURRENCY uses ci.
                        var cultureInfo = new CultureInfo(macroParams.Length > 2 ? macroParams[2].Length == 5 ? macroParams[2].Substring(0, 3) + macroParams[2].Substring(3, 2).ToUpper() : defaultCulture : defaultCulture);
                        if (format == string.Empty)
                            break;

                        // UPPER and LOWER use the current thread culture, not the option culture.
                        switch (format.ToUpper())
                        {
                            case "UPPER":
                                replaceString = replaceString.ToUpper();
                                break;

                            case "LOWER":
                                replaceString = replaceString.ToLower();
                                break;

                            case "CLEAN":
                                replaceString = syntax.StringFx.ToFirstletterUppercase(replaceString);
                                break;

                            case "JSON":
                                // Parses the value as JSON and writes it back indented. Text that
                                // is not JSON throws, which ends processing in Replace's catch.
                                replaceString = JsonConvert.SerializeObject(JsonConvert.DeserializeObject(replaceString), Formatting.Indented);
                                break;

                            case "BITLY":
                                try
                                {
                                    // Shortens the value as a URL through the interface configured
                                    // in the settings. A missing interface entry throws here and
                                    // is logged by the outer catch; a failure of the shortening
                                    // call itself is logged by the inner catch. In both cases the
                                    // value remains the original URL.
                                    var interfaceIdByName = AppSettingsCache.GetDictionaryAsync<string, int>("interfaceIdByName").GetAwaiter().GetResult();
                                    if (!interfaceIdByName.ContainsKey("Bitly"))
                                    {
                                        throw new Exception($"Interface not configured for Customer {AppSettingsCache.Get<string>("customerName")}");
                                    }
                                    var dataSources = AppSettingsCache.GetDictionaryAsync<string, string, string, CALLATIA.Structure.Shared.Data.DataSourceConfiguration>("dataSources").GetAwaiter().GetResult();
                                    // The access token is read from the data source configuration,
                                    // keyed by the interface id as a string. A missing key throws
                                    // KeyNotFoundException into the outer catch.
                                    var accessToken = dataSources[Convert.ToString(interfaceIdByName["Bitly"])]["Bitly"]["Bitly"].SpecificProperties["accessToken"];
                                    try
                                    {
                                        replaceString = Bitly.shortenUrl(replaceString, accessToken);
                                    }
                                    catch (Exception ex)
                                    {
                                        Log.Error(ex, "Error in {Class}::{Method}: Error in Bitly URL shortening: {ExMesg}", System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Name, System.Reflection.MethodBase.GetCurrentMethod().Name, ex.Message);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Log.Error(ex, "Error in {Class}::{Method}: Error: Globals.dataSourceConfig[\"Bitly\"][\"Bitly\"] -> \"accessToken\" not found: {ExMesg}", System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Name, System.Reflection.MethodBase.GetCurrentMethod().Name, ex.Message);
                                }
                                break;

                            case "*":
                                try
                                {
                                    // Turns a rating into stars, parsed with the option culture
                                    // (de-DE by default, comma as decimal separator). '3,6' rounds
                                    // to 4 stars and, because 3.6 is below 4, the last one becomes
                                    // '+', giving '***+'. '3,4' rounds to 3 and stays '***'.
                                    // Math.Round rounds halves to even, so '2,5' gives '**'. Zero
                                    // or negative values give empty text, and unparsable ones
                                    // leave the value unchanged.
                                    var stars = String.Empty;
                                    double doubleValue = Convert.ToDouble(replaceString, cultureInfo);
                                    int repeats = (int)Math.Round(doubleValue);
                                    for (int i = repeats; i >= 1; i--)
                                    {
                                        stars += "*";
                                    }

                                    if(doubleValue < repeats)
                                    {
                                        stars = Regex.Replace(stars, "\\*$", "+");
                                    }

                                    replaceString = stars;
                                }
                                catch
                                {
                                }
                                break;

                            default:
                                // CURRENCY formats use ci rather than the option culture, both to
                                // parse the amount and to format it with 'c'. The part before the
                                // last '{' is dropped, so 'CURRENCY{0:T2}' becomes '{0:T2}'. T2
                                // appends the decimal separator and '-' after each run of digits,
                                // commas or dots, so 12 under de-DE turns '12,00 €' into '12,00,-
                                // €'. T1, other numbers and no T part give plain currency text.
                                if (Regex.IsMatch(format, "^(CURRENCY)", RegexOptions.IgnoreCase))
                                {
                                    try
                                    {
                                        double amount = Convert.ToDouble(replaceString, ci);
                                        format = Regex.Replace(format, "^.*\\{", "{");
                                        Match m = Regex.Match(format, "^{0:T(\\d+)");
                                        if (m.Success)
                                        {
                                            switch (m.Groups[1].Value)
                                            {
                                                case "1":
                                                    replaceString = amount.ToString("c", ci.NumberFormat);
                                                    break;
                                                case "2": // doubles the decimal point character!:
                                                    replaceString = amount.ToString("c", ci.NumberFormat);
                                                    replaceString = Regex.Replace(replaceString, @"([\d+\,\.]+)", "$1" + ci.NumberFormat.CurrencyDecimalSeparator + "-");
                                                    break;
                                                default:
                                                    replaceString = amount.ToString("c", ci.NumberFormat);
                                                    break;
                                            }
                                        }
                                        else
                                        {
                                            replaceString = amount.ToString("c", ci.NumberFormat);
                                        }
                                    }
                                    catch
                                    {
                                    }
                                    break;
                                }
                                else if (Regex.IsMatch(format, "^(NUMBER|DATE|INT|DOUBLE)", RegexOptions.IgnoreCase))
                                {
                                    try
                                    {
                                        // The value is read as a date. Exactly ten digits are
                                        // taken as Unix seconds, and one or two digits as the
                                        // current time, so such values can drive the CALC weeks
                                        // form. Anything else is parsed with the option culture.
                                        if (Regex.IsMatch(format, "^DATE", RegexOptions.IgnoreCase))
                                        {
                                            DateTime date;
                                            // can be often of the form 1430389200 -> timestamps does not parse here, so switch to this approach here in strict manner:
                                            if (replaceString.Length == 10 && Regex.IsMatch(replaceString, @"^\d{10}$"))
                                            {
                                                date = DateFx.GetDateFromUnixTime(Double.Parse(replaceString, CultureInfo.InvariantCulture));
                                            }
                                            else if (replaceString.Length < 3 && Regex.IsMatch(replaceString, @"^\d{1,2}$")) // <-- added 1 digit support to handle values like HH in context of $FORMAT!
                                            {
                                                date = DateTime.Now;
                                            }
                                            else
                                            {
                                                date = Convert.ToDateTime(replaceString, cultureInfo);
                                            }

                                            // CALC:unit:mode[:label:language], after ':' or '#'.
                                            // Mode 'to' measures from now to the date; anything
                                            // else measures from the date to now, and negative
                                            // results are clamped to 0. Example: a date 3.5 days
                                            // ahead gives '3' with CALC:days:to, and floor(84)+1 =
                                            // '85' with CALC:hours:to. delta is set only for days
                                            // and hours, so other units print 0 unless the label
                                            // form is used.
                                            Match calcMatch = Regex.Match(format, @"[:#]?CALC:(\w+):(\w+):?(\w+)?:?([-\w]+)?", RegexOptions.IgnoreCase);
                                            if (calcMatch.Success)
                                            {
                                                string timeValue = calcMatch.Groups[1].Value.ToLower();
                                                string calcMode = calcMatch.Groups[2].Value.ToLower();
                                                int delta = 0;
                                                int dDays = 0;
                                                int dHours = 0;
                                                TimeSpan diff = (calcMode == "to" ? date - DateTime.Now : DateTime.Now - date);
                                                switch (timeValue)
                                                {
                                                    // For weeks the day count is the value itself, not
                                                    // the date difference. A two-digit value such as
                                                    // '14' was parsed as now above and gives 14 days
                                                    // here.
                                                    case "weeks":
                                                        if (!String.IsNullOrEmpty(replaceString))
                                                        {
                                                            dDays = Convert.ToInt32(replaceString);
                                                        }
                                                        else
                                                        {
                                                            dDays = 0;
                                                        }
                                                        break;
                                                    case "days":
                                                    case "d":
                                                        delta = (int)Math.Floor(diff.TotalDays);
                                                        break;
                                                    case "hours":
                                                    case "h":
                                                        delta = (int)Math.Floor(diff.TotalHours) + (calcMode == "to" ? 1 : 0);
                                                        break;
                                                    default:
                                                        dDays = (int)Math.Floor(diff.TotalDays);
                                                        dHours = diff.Hours + (calcMode == "to" ? 1 : 0);
                                                        break;
                                                }
                                                if (dDays < 0) dDays = 0;
                                                if (dHours < 0) dHours = 0;
                                                if (delta < 0) delta = 0;
                                                if (calcMatch.Groups[3].Success)
                                                {
                                                    if (calcMatch.Groups[3].Value.ToLower() == "label" && calcMatch.Groups[4].Success)
                                                    {
                                                        // The label form translates units through dictLang
                                                        // for the given language. An unknown language throws
                                                        // KeyNotFoundException, which the surrounding catch
                                                        // swallows, leaving the value unchanged. Missing
                                                        // label keys come back from Translate as 'n.a.:
                                                        // [key]'.
                                                        IDictionary<string, Dictionary<string, string>> dictLang = AppSettingsCache.GetDictionaryAsync<string, string, string>("dictLang").GetAwaiter().GetResult();
                                                        string lang = calcMatch.Groups[4].Value;
                                                        if (timeValue == "weeks")
                                                        {
                                                            if (dDays % 7 == 0)
                                                            {
                                                                // '14' gives '2 ' plus lblWeeks and '7' gives '1 '
                                                                // plus lblWeek. '10' is not a whole number of weeks,
                                                                // so it gives '10 ' plus lblDays.
                                                                replaceString = (dDays / 7).ToString() + " " + Translate(dictLang[lang], "lblWeek" + (dDays == 7 ? "" : "s"));
                                                            }
                                                            else
                                                            {
                                                                replaceString = replaceString + " " + Translate(dictLang[lang], "lblDay" + (dDays == 1 ? "" : "s"));
                                                            }
                                                        }
                                                        else
                                                        {
                                                            // Other units print hours, preceded by days when
                                                            // there is at least one day. A date 2 days and 5.5
                                                            // hours ahead with mode 'to' gives dDays 2 and
                                                            // dHours 6, so '2 <lblDays> 6 <lblHours>'. Under one
                                                            // day only the hour part appears.
                                                            replaceString = String.Format((dDays > 0 ? "{2} {3} " : "") + "{0} {1}", dHours.ToString(), Translate(dictLang[lang], "lblHour" + (dHours == 1 ? "" : "s")), dDays.ToString(), Translate(dictLang[lang], "lblDay" + (dDays == 1 ? "" : "s")));
                                                        }
                                                    }
                                                }
                                                else
                                                {
                                                    replaceString = delta.ToString();
                                                }
                                            }
                                            else
                                            {
                                                // Without CALC, the prefix up to the last '{' is
                                                // dropped and the date is formatted with the option
                                                // culture. For example, 'DATE{0:dd.MM.yyyy}' yields
                                                // day, month and year separated by dots.
                                                format = Regex.Replace(format, "^.*\\{", "{");
                                                replaceString = String.Format(cultureInfo, format, date);
                                            }
                                        }
                                        else
                                        {
                                            // Numbers are parsed with the option culture, so under
                                            // de-DE '1,5' is 1.5. INT rounds up: '2,1' gives '3'
                                            // and '-2,5' gives '-2'. Its output uses
                                            // Convert.ToString without a culture.
                                            double number = Convert.ToDouble(replaceString, cultureInfo);
                                            if (Regex.IsMatch(format, "^INT", RegexOptions.IgnoreCase))
                                            {
                                                replaceString = Convert.ToString((int)Math.Ceiling(number));
                                            }
                                            else
                                            {
                                                format = Regex.Replace(format, "^.*\\{", "{");
                                                // An arithmetic format such as '{0:*100}', with
                                                // operator *, /, + or - and a whole number, applies
                                                // that operation: '0,25' with NUMBER{0:*100} gives
                                                // '25', and division by 0 gives '0'. Any other
                                                // format goes to String.Format, e.g. NUMBER{0:N2}
                                                // turns 1234,5 into '1.234,50' under de-DE.
                                                Match operationMatch = Regex.Match(format, @"^{0:([*/+-])(\d+)");
                                                if (operationMatch.Success)
                                                {
                                                    double coefficient = Convert.ToDouble(operationMatch.Groups[2].Value, operationMatch.Groups[2].Value.Contains(".") ? new CultureInfo("en-US") : new CultureInfo("de-DE"));
                                                    string operation = operationMatch.Groups[1].Value;
                                                    switch (operation)
                                                    {
                                                        case "*":
                                                            replaceString = Convert.ToString(number * coefficient, cultureInfo);
                                                            break;

                                                        case "/":
                                                            replaceString = coefficient != 0 ? Convert.ToString(number / coefficient, cultureInfo) : "0";
                                                            break;

                                                        case "+":
                                                            replaceString = Convert.ToString(number + coefficient, cultureInfo);
                                                            break;

                                                        case "-":
                                                            replaceString = Convert.ToString(number - coefficient, cultureInfo);
                                                            break;
                                                    }
                                                }
                                                else
                                                {
                                                    replaceString = String.Format(cultureInfo, format, number);
                                                }
                                            }
                                        }
                                    }
                                    catch
                                    {
                                    }
                                    break;
                                }
                                break;
                        }
                        break;
                    }
                /* $RFILL */
                case "RFILL":
                    {
                        // RFILL|text appends text only when an earlier RTRIM in the chain actually
                        // shortened the value. 'Hello wonderful world' with §RTRIM|10|1§RFILL|...
                        // gives 'Hello...', while a value under the limit gets nothing.
                        if (res.IsTrimPerformed)
                        {
                            replaceString += macroParams[1];
                        }
                        break;
                    }
                /* $COMPARE */
                case "COMPARE":
                    {
                        // COMPARE|value|op|other|then|else, where 'this' in the value or
                        // comparison slot stands for the current value. Example: value '12' with
                        // COMPARE|this|>|10|high|low gives 'high'. Operators other than those
                        // handled below leave the value unchanged.
                        var value = macroParams[1];
                        var comparison = macroParams[2];
                        var comparisonValue = macroParams[3];
                        var ifResult = macroParams[4];
                        var elseResult = macroParams[5];
                        string regMacroString2 = String.Format(regMacroTmpl, @"$", @"~"); //Don't use macroMarker and macroOtionMarker here!
                        // Matches an inner --NAME-- token with an optional ':0'.
                        // ReplaceInnerVariable only logs such tokens and returns the text as
                        // given, so option texts are compared literally.
                        string regVariableMacroString2 = "(" + "--" + @"([^-][A-Z0-9_\-]+)" + @"(?:\:0)?" + regMacroString2 + "--" + ")";

                        value = value == "this" ? replaceString : value;
                        value = ReplaceInnerVariable(value, regVariableMacroString2, outputEncoding, ci, slotObjectTypeID);
                        comparisonValue = ReplaceInnerVariable(comparisonValue == "this" ? replaceString : comparisonValue, regVariableMacroString2, outputEncoding, ci, slotObjectTypeID);
                        ifResult = ReplaceInnerVariable(ifResult, regVariableMacroString2, outputEncoding, ci, slotObjectTypeID);
                        elseResult = ReplaceInnerVariable(elseResult, regVariableMacroString2, outputEncoding, ci, slotObjectTypeID);

                        switch (comparison)
                        {
                            case "=":
                                // With '=', an empty comparison value is set to the value itself,
                                // so the then-branch is always chosen; COMPARE|this|=||a|b
                                // therefore yields 'a'.
                                if (comparisonValue == string.Empty)
                                {
                                    comparisonValue = value;
                                }
                                if (value == comparisonValue)
                                {
                                    replaceString = ifResult;
                                }
                                else
                                {
                                    replaceString = elseResult;
                                }
                                break;

                            case "!=":
                                if (value != comparisonValue)
                                {
                                    replaceString = ifResult;
                                }
                                else
                                {
                                    replaceString = elseResult;
                                }
                                break;

                            case "c":
                                // 'c' and '!c' test case-insensitively whether the value contains
                                // the comparison text, after passing that text through
                                // StringFx.RegexEscapeFilter in its search mode.
                                if (Regex.IsMatch(value, StringFx.RegexEscapeFilter(comparisonValue, "search", false), RegexOptions.IgnoreCase | RegexOptions.Singleline))
                                {
                                    replaceString = ifResult;
                                }
                                else
                                {
                                    replaceString = elseResult;
                                }
                                break;

                            case "!c":
                                if (!Regex.IsMatch(value, StringFx.RegexEscapeFilter(comparisonValue, "search", false), RegexOptions.IgnoreCase | RegexOptions.Singleline))
                                {
                                    replaceString = ifResult;
                                }
                                else
                                {
                                    replaceString = elseResult;
                                }
                                break;

                            default:
                                if (Regex.IsMatch(comparison, @"[><]"))
                                {
                                    // Each side picks its own parse culture: text containing '.'
                                    // is read as en-US and anything else as de-DE, so '12,5' and
                                    // '12.5' both mean 12.5. Non-numeric text throws and ends
                                    // processing in Replace's catch.
                                    var cultureInfo = value.Contains(".") ? new CultureInfo("en-US") : new CultureInfo("de-DE");
                                    double numValue1Dbl = Convert.ToDouble(value, cultureInfo);
                                    double numValue2Dbl = Convert.ToDouble(comparisonValue, comparisonValue.Contains(".") ? new CultureInfo("en-US") : new CultureInfo("de-DE"));
                                    switch (comparison)
                                    {
                                        case "<":
                                            if (numValue1Dbl < numValue2Dbl)
                                            {
                                                replaceString = ifResult;
                                            }
                                            else
                                            {
                                                replaceString = elseResult;
                                            }
                                            break;

                                        case "<=":
                                            if (numValue1Dbl <= numValue2Dbl)
                                            {
                                                replaceString = ifResult;
                                            }
                                            else
                                            {
                                                replaceString = elseResult;
                                            }
                                            break;

                                        case ">":
                                            if (numValue1Dbl > numValue2Dbl)
                                            {
                                                replaceString = ifResult;
                                            }
                                            else
                                            {
                                                replaceString = elseResult;
                                            }
                                            break;

                                        case ">=":
                                            if (numValue1Dbl >= numValue2Dbl)
                                            {
                                                replaceString = ifResult;
                                            }
                                            else
                                            {
                                                replaceString = elseResult;
                                            }
                                            break;
                                    }
                                }
                                break;
                        }
                        break;
                    }

                /* $ESCAPE */
                case "ESCAPE":
                    {
                        // ESCAPE accepts JS, XML or JSON; other kinds leave the value as it is.
                        var format = macroParams[1];
                        switch (format.ToUpper())
                        {
                            case "JS":
                                replaceString = StringFx.JsEscape(replaceString);
                                break;

                            case "XML":
                                replaceString = SecurityElement.Escape(replaceString);
                                break;

                            case "JSON":
                                // JsonConvert.ToString returns a quoted JSON string literal.
                                // Cutting off the first and last character removes those quotes,
                                // leaving only the escaped content, such as a backslash before
                                // each inner double quote.
                                var r = JsonConvert.ToString(replaceString);
                                replaceString = r.Substring(1, r.Length - 2);
                                break;
                        }
                        break;
                    }

                /* $ENCODE */
                case "ENCODE":
                    {
                        // The macro pattern accepts any two word characters before CODE, which
                        // covers both ENCODE and DECODE. XML and HTML escape or entitize, and URL
                        // form-encodes, turning spaces into '+'. BASE64 encodes the bytes of the
                        // value in the output encoding. Unknown kinds change nothing.
                        switch (macroParams[1].ToUpper())
                        {
                            case "XML":
                                replaceString = SecurityElement.Escape(replaceString);
                                break;

                            case "URL":
                                replaceString = WebUtility.UrlEncode(replaceString);
                                break;

                            case "HTML":
                                replaceString = HtmlEntity.Entitize(replaceString);
                                break;

                            case "BASE64":
                                replaceString = System.Convert.ToBase64String(outputEncoding.GetBytes(replaceString));
                                break;
                        }
                        break;
                    }
                case "DECODE":
                    {
                        // Reverses ENCODE. BASE64 decodes to bytes and reads them in the output
                        // encoding, so both directions must use the same encoding to round-trip,
                        // and invalid Base64 throws into Replace's catch.
                        switch (macroParams[1].ToUpper())
                        {
                            case "XML":
                                replaceString = XmlFx.XmlUnescape(replaceString);
                                break;

                            case "URL":
                                replaceString = WebUtility.UrlDecode(replaceString);
                                break;

                            case "HTML":
                                replaceString = WebUtility.HtmlDecode(replaceString);
                                break;

                            case "BASE64":
                                replaceString = ConversionFx.ByteArrayToString(System.Convert.FromBase64String(replaceString), outputEncoding);
                                break;
                        }
                        break;
                    }
                /* $REPLACE */
                case "REPLACE":
                    {
                        // REPLACE|search|replacement rewrites every match in the value, with
                        // Singleline set. Search and replacement first pass through
                        // StringFx.RegexEscapeFilter in its search and replace modes. The
                        // replacement may be empty, and inner --NAME-- tokens are only logged by
                        // ReplaceInnerVariable.
                        var search = macroParams[1];

                        string regMacroString2 = String.Format(regMacroTmpl, @"$", @"~"); //Don't use macroMarker and macroOtionMarker here!
                        string regVariableMacroString2 = @"(--([^-][A-Z0-9_\-]+)(?:\:0)?" + regMacroString2 + "--" + ")";
                        search = ReplaceInnerVariable(search, regVariableMacroString2, outputEncoding, ci, slotObjectTypeID);
                        var searchString = StringFx.RegexEscapeFilter(search, "search", false);
                        var replace = StringFx.RegexEscapeFilter(macroParams[2], "replace", false);
                        replace = ReplaceInnerVariable(replace, regVariableMacroString2, outputEncoding, ci, slotObjectTypeID);
                        replaceString = Regex.Replace(replaceString, searchString, replace, RegexOptions.Singleline);
                        break;
                    }
            }
            // TAKE changes only the list, so its value passes through unchanged here.
            res.Content = replaceString;
            return res;
        }

        /// <summary>
        /// Looks only at the first match of the inner-variable pattern and, when one is found, logs
        /// a warning naming the variable and pattern. In every case the input text is returned
        /// unchanged.
        /// </summary>
        private string ReplaceInnerVariable(string val, string innerVarReg, Encoding outputEncoding, CultureInfo ci, int slotObjectTypeID)
        {
            MatchCollection mc = Regex.Matches(val, innerVarReg, RegexOptions.IgnoreCase);   // --VAR--
            if (mc.Count > 0)
            {
                Match m = mc[0];
                if (m.Success && m.Groups[1].Success)
                {
                    var innerVariable = m.Groups[2].Value;
                    Log.Warning("{Class}::{Method}: Replacement of inner variables not supported any more. Failed for variable {Variable} in regex /{Regex}/. Implement more flexible approach than {Ref}", MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, innerVariable, innerVarReg, "GenerateVariablesToValuesMapping");
                }
            }

            return val;
        }

        public string RemoveSlotMarkers(string templateContent)
        {
            // Removes opening and closing slot markers but keeps what lies between them:
            // '__SLMRK:3§x__text__/SLMRK:3__' becomes 'text'. .*? stops at the first following
            // '__'.
            return Regex.Replace(templateContent, "__\\/?SLMRK:\\d+.*?__", String.Empty, RegexOptions.Singleline);
        }

        public string RemoveChannelTags(IChannel channel, string templateContent)
        {
            // HasSubchannelSlots is set by ExtractVariables when it meets a CHANNEL variable;
            // without it, channel tags stay in place. The tag tail after the number may not
            // contain '_'.
            if (channel.HasSubchannelSlots)
            {
                return Regex.Replace(templateContent, @"__CHANNEL:\d+(?:[^_]+)?__", String.Empty, RegexOptions.Singleline);
            }
            return templateContent;
        }

        public string RemoveRegionTags(IChannel channel, string templateContent)
        {
            // ChildAggregationMode above zero counts as aggregated and drives the
            // REMOVE|ISAGGREGATED and IF|AGGREGATED conditions below.
            bool isChannelAggregated = channel.ChildAggregationMode > 0;
            // Matches a start tag, its content and the next end tag, each tag optionally inside an
            // HTML comment, e.g. '<!-- __REGIONSTART:1§REMOVE|ISAGGREGATED|true__ -->body<!--
            // __REGIONEND:1__ -->'. Group 1 is REGION or REMOVE, group 2 the options and group 3
            // the body. The body is lazy, so a start tag pairs with the first end tag after it,
            // whatever that end tag's type.
            return Regex.Replace(templateContent, "(?:<!-- *)?__(REMOVE|REGION)START(?:\\:\\d+)?§?([^_]*)__(?: *-->)?(.*?)(?:<!-- *)?__(?:REMOVE|REGION)END(?::\\d+)?__(?: *-->)?",
                match =>
                {
                    var matchResult = match.Value;
                    // Fetch Region/Remove Info:
                    string regionType = match.Groups[1].ToString().ToUpper();
                    string regionInfo = match.Groups[2].ToString();
                    string regionContent = match.Groups[3].ToString();

                    // REGION:
                    if (regionType == "REGION")
                    {
                        // A REGION without options just unwraps to its body.
                        if (String.IsNullOrEmpty(regionInfo))
                        {
                            return regionContent;
                        }

                        // Option groups are split on '§' and options on '|'. Every branch returns,
                        // so only the first group decides.
                        var regionGroupAry = regionInfo.Split(new char[] { '§' }, StringSplitOptions.RemoveEmptyEntries);
                        for (var r = 0; r < regionGroupAry.Length; r++)
                        {
                            string[] regionParams = regionGroupAry[r].Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
                            if (regionParams.Length == 0)
                            {
                                return regionContent;
                            }
                            switch (regionParams[0].ToUpper())
                            {
                                case "REMOVE":
                                    // REMOVE|ISAGGREGATED|true drops the region for aggregated
                                    // channels, keeps it with its tags on subchannels, and
                                    // otherwise unwraps the body. The value is compared to 'true'
                                    // case-insensitively. Any other REMOVE form drops the region
                                    // entirely.
                                    if (regionParams.Length > 2 && regionParams[1].ToUpper() == "ISAGGREGATED")
                                    {
                                        if (regionParams[2].ToLower() == "true" && isChannelAggregated)
                                        {
                                            return string.Empty;
                                        }
                                        else if (channel.IsSubchannel)
                                        {
                                            return match.Value;
                                        }
                                        else
                                        {
                                            return regionContent;
                                        }
                                    }
                                    else
                                    {
                                        return string.Empty;
                                    }
                                default:
                                    // Any first keyword other than REMOVE unwraps the body.
                                    return regionContent;
                            }
                        }
                    }
                    else
                    {
                        // REMOVESTART blocks are dropped by default; only 'IF|AGGREGATED|value'
                        // can keep anything. If StringToBoolean reads the value as true and the
                        // channel is aggregated, the block is dropped. Otherwise a subchannel
                        // keeps it with tags and other channels keep its body. Any other action,
                        // other condition or fewer than two options drop it.
                        matchResult = string.Empty;
                        if (!String.IsNullOrEmpty(regionInfo))
                        {
                            var regionParams = regionInfo.Split(new string[] { "|" }, StringSplitOptions.RemoveEmptyEntries);
                            if (regionParams.Length > 1)
                            {
                                var action = regionParams[0].ToUpper();
                                var condition = regionParams[1].ToUpper();
                                var conditionValue = regionParams.Length > 2 ? regionParams[2] : string.Empty;
                                if (action == "IF")
                                {
                                    if (condition == "AGGREGATED")
                                    {
                                        if (ConversionFx.StringToBoolean(conditionValue) && isChannelAggregated)
                                        {
                                            matchResult = string.Empty;
                                        }
                                        else if (channel.IsSubchannel)
                                        {
                                            matchResult = match.Value;
                                            // Keep Regions as they are inherited, we do not want to destroy the content for
                                            // every - even those channels where it is to remain! - channel in the tree!:
                                        }
                                        else
                                        {
                                            matchResult = regionContent;
                                        }
                                    }
                                }
                                else
                                {
                                    matchResult = string.Empty;
                                }
                            }
                        }
                    }

                    return matchResult;
                }, RegexOptions.IgnoreCase | RegexOptions.Singleline);
        }

        public string HandleFailedVariables(string content, failedVarsCatchMode catchFailedVarsMode)
        {
            // Only the two catch modes act; any other mode returns the content as is. Every
            // remaining '__…__' token without an underscore inside becomes '---' or disappears, so
            // '__TITLE:2§FORMAT|UPPER__' turns into '---' under catchAndReplaceWithDefaultValues.
            if (new failedVarsCatchMode[] { failedVarsCatchMode.catchAndReplaceWithDefaultValues, failedVarsCatchMode.catchAndRemove }.Contains(catchFailedVarsMode))
            {
                return Regex.Replace(content, "__(?:[^_]+)?__", catchFailedVarsMode == failedVarsCatchMode.catchAndReplaceWithDefaultValues ? "---" : "", RegexOptions.Singleline);
            }
            return content;
        }

        public RemoveFailedSlotsResult RemoveFailedSlots(string template)
        {
            RemoveFailedSlotsResult result = new();
            var matchCount = 0;
            // Removes whole slot blocks whose opening and closing markers carry the same number
            // (backreference \1) and that still contain an unreplaced '__NAME:n…__' variable. Slot
            // numbers 2 to 9 and any two- or three-digit number qualify, so single-digit slots 0
            // and 1 are never removed.
            result.Content = Regex.Replace(template, @"__SLMRK:([2-9]|\d{2,3}).*?__.*?__[^_][a-zA-Z0-9_\-]+:\d+.*?__/SLMRK:\1__",
                match =>
                {
                    ++matchCount;
                    return string.Empty;
                }, RegexOptions.Singleline);
            result.ReplacementCount = matchCount;
            // IsSuccess reports that at least one block was removed, not that the call worked.
            result.IsSuccess = (matchCount > 0);
            return result;
        }

        public string ReplaceDate(DateTime date, string template)
        {
            // Matches '__RENDERDATE__' with an optional ':n' and an optional FORMAT|format|culture
            // part behind § or $. Example: '__RENDERDATE§FORMAT|{0:yyyy-MM-dd}|en-us__' formats
            // with en-US.
            Regex reg = new Regex(@"__RENDERDATE(?:\:\d+)?(?:[\§\$]?FORMAT\|(.+?)(\|[^_]+?)?)?__", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            string defaultFormat = "{0:dd.MM.yyyy HH:mm:ss}";
            string defaultCulture = @"de-DE";
            var delimiters = new char[] { '|' };
            try
            {
                MatchCollection mc = reg.Matches(template);
                for (int i = 0; i < mc.Count; i++)
                {
                    string replacestring = string.Empty;
                    string format = mc[i].Groups[1].Value;
                    // Anything before the last '{' in the format is dropped. With no format, the
                    // day.month.year hours:minutes:seconds default applies.
                    format = String.IsNullOrEmpty(format) ? defaultFormat : Regex.Replace(format, "^.*\\{", "{");
                    string culture = mc[i].Groups[2].Value;
                    culture = culture.TrimStart(delimiters);
                    // Same culture normalisation as the FORMAT macro: five characters get an
                    // upper-cased region, and any other length falls back to de-DE.
                    culture = culture.Length == 5 ? culture.Substring(0, 3) + culture.Substring(3, 2).ToUpper() : defaultCulture;
                    // A format or culture that fails falls back to the default format under de-DE,
                    // so one bad token does not stop the others.
                    try
                    {
                        replacestring = String.Format(new CultureInfo(culture), format, date);
                    }
                    catch
                    {
                        replacestring = String.Format(new CultureInfo(defaultCulture), defaultFormat, date);
                    }
                    // Replaces the first remaining token. The matches come from the template
                    // before any change and are handled in order, so each result lands on its own
                    // token.
                    template = reg.Replace(template, replacestring, 1);
                }
                return template;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error in {Class}::{Method}: {ExMesg}", System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Name, System.Reflection.MethodBase.GetCurrentMethod().Name, ex.Message);
                return template;
            }
        }

        public string ReplaceBaseAppUrl(string template)
        {
            try
            {
                var baseAppUrl = AppSettingsCache.Get<string>("baseAppUrl");
                // The pattern requires a ':number' suffix after the token name. A base URL without
                // a trailing '/' gets one, so paths written right after the token are joined with
                // a slash. A missing setting throws, which is logged and leaves the template
                // unchanged.
                return Regex.Replace(template, @"__CALLATIA-BASEAPPURL(?:\:\d+)__", baseAppUrl.EndsWith("/") ? baseAppUrl : baseAppUrl + "/", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error in {Class}::{Method}: {ExMesg}", System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Name, System.Reflection.MethodBase.GetCurrentMethod().Name, ex.Message);
                return template;
            }
        }


        /// <summary>
        /// Replaces __REF«object»§«targetSelector»§«targetProperty»«modifier»__ for objectIDs
        /// and object outputPaths and outputNames.
        /// </summary>
        /// <param name="template">Template Text</param>
        /// <returns>Replaced Template Text</returns>
        public async Task<string> ReplaceObjectReferencesAsync(IChannel channel, 
                                                                  callContext context, 
                                                                  string template, 
                                                                  IDataSourceRegistry<DbDataSource> dataSourceRegistry)
        {
            // Group 2 holds the target type (only CHANNEL), 3 the selector (ID or PROPERTY), 4 the
            // selector value, 5 the property name and 6 the modifier. Example:
            // '…REF§OBJ|CHANNEL§ID|42§output-url|relative__' yields channel, id, 42, output-url
            // and relative.
            var regPattern = @"__CALLATIA-REF(?:\:\d+)?(?:[\§\$](OBJ)\|(CHANNEL)[\§\$](ID|PROPERTY)\|([\dA-Z]+?)(?:[\§\$]([\w-]+?)(?:\|(\w+))?)?)?__";
            Regex reg = new Regex(regPattern, RegexOptions.IgnoreCase | RegexOptions.Singleline);
            string sqlGetOutputMetaCmd = null;
            // The schema comes from the data source registry and is placed into the SQL text of
            // the lookup below.
            string dbSchema = dataSourceRegistry.GetDbSchema();
            try
            {
                MatchCollection matchesList = reg.Matches(template);
                for (int i = 0; i < matchesList.Count; i++)
                {
                    string targetType = matchesList[i].Groups[2].Value.ToLower();
                    string targetSelector = matchesList[i].Groups[3].Value.ToLower();
                    string targetSelectorValue = matchesList[i].Groups[4].Value;
                    string targetPropertyName = String.Empty;
                    string targetPropertyModifier = String.Empty;
                    if (matchesList[i].Groups[5].Success)
                    {
                        targetPropertyName = matchesList[i].Groups[5].Value.ToLower();
                        if (matchesList[i].Groups[6].Success)
                        {
                            targetPropertyModifier = matchesList[i].Groups[6].Value.ToLower();
                        }
                        // A property name of 'property' takes the modifier as the real name, so
                        // '§property|cname' reads as cname.
                        if (targetPropertyName == "property")
                        {
                            targetPropertyName = targetPropertyModifier;
                        }
                    }
                    // ID references resolve the referenced object's output name, path or URL.
                    // 'cname' instead returns the name of the channel being rendered.
                    if (targetSelector == "id")
                    {
                        string replacement = String.Empty;
                        string outputPath = String.Empty;
                        string outputName = String.Empty;
                        switch (targetPropertyName)
                        {
                            case "cname":
                                {
                                    replacement = channel.ChannelName;
                                    break;
                                }
                            default:
                                {
                                    Dictionary<string, string> cache;
                                    // While publishing, the reference cache is not read, so output
                                    // metadata comes from the database. Other contexts use cached
                                    // entries keyed by the selector value when present.
                                    if (context == callContext.publishing)
                                    {
                                        cache = null;
                                    }
                                    else
                                    {
                                        cache = ObjectReferenceRepository.Cache.Get(targetSelectorValue);
                                    }

                                    if (cache != null)
                                    {
                                        outputPath = cache["outputPath"];
                                        outputName = cache["outputName"];
                                    }
                                    else
                                    {
                                        // Type and selector come from the pattern, limited to
                                        // CHANNEL and ID and lower-cased, and are quoted as
                                        // identifiers. The selector value is bound as the
                                        // parameter @targetSelectorValue. If several rows match
                                        // the last one wins; no row leaves both values empty.
                                        sqlGetOutputMetaCmd = $@"
					                    SELECT
						                    ""outputPath"",
						                    ""outputName""
					                    FROM
						                    {dbSchema}.""{targetType}"" TBL
					                    WHERE
						                    ""{targetSelector}"" = @targetSelectorValue
                                ";

                                        var rows = await SqlCmd.QueryAsDictionaryListAsync<string, string>(dataSourceRegistry, null, sqlGetOutputMetaCmd, new { targetSelectorValue });
                                        foreach (var row in rows)
                                        {
                                            outputPath = row["outputPath"];
                                            outputName = row["outputName"];
                                        }
                                        // The result, empty values included, is handed to
                                        // SetIfNotPresent under the selector value.
                                        ObjectReferenceRepository.Cache.SetIfNotPresent(targetSelectorValue,
                                                new Dictionary<string, string>() { { "outputPath", outputPath }, { "outputName", outputName } });
                                    }

                                    // Unknown or absent property names leave the replacement
                                    // empty, so the token is removed.
                                    switch (targetPropertyName)
                                    {
                                        case "output-name":
                                            {
                                                replacement = outputName;
                                                break;
                                            }
                                        case "output-path":
                                            {
                                                replacement = outputPath;
                                                break;
                                            }
                                        case "output-url":
                                            {
                                                // 'relative' gives path and name combined without a
                                                // base URL; otherwise the base URL comes from a
                                                // distribution target.
                                                if (targetPropertyModifier == "relative")
                                                {
                                                    replacement = WebFx.UrlPathCombine(outputPath, outputName);
                                                }
                                                else
                                                {
                                                    /*
                                                     * The simplest approach seems us to resolve URL by DistributionTargetID:
                                                     */
                                                    var distributionTargetId = -1;
                                                    // The channel's own target wins; otherwise its first
                                                    // distribution set, then its first inherited set, is
                                                    // mapped to a target id. An unmapped set id throws
                                                    // KeyNotFoundException, which the method-level catch
                                                    // logs, stopping the remaining references. With no
                                                    // target found, the replacement stays empty.
                                                    if (channel.DistributionTargetID > 0)
                                                    {
                                                        distributionTargetId = channel.DistributionTargetID;
                                                    }
                                                    else
                                                    {
                                                        if (channel.DistributionSets.Count > 0)
                                                        {
                                                            // Dispatch
                                                            distributionTargetId = AppSettingsCache.GetDictionaryAsync<int, int>("distributionTargetIdByDistributionSetId")
                                                                                                        .GetAwaiter().GetResult()[channel.DistributionSets[0]];
                                                        }
                                                        else if (channel.Inheritance.DistributionSets.Count > 0)
                                                        {
                                                            // Inheritance
                                                            distributionTargetId = AppSettingsCache.GetDictionaryAsync<int, int>("distributionTargetIdByDistributionSetId")
                                                                                                        .GetAwaiter().GetResult()[channel.Inheritance.DistributionSets[0]];
                                                        }
                                                    }

                                                    if (distributionTargetId > 0)
                                                    {
                                                        var distributionTargetConfig = AppSettingsCache.GetDictionaryAsync<int, Dictionary<string, string>>("distributionTargets")
                                                                                                        .GetAwaiter().GetResult();
                                                        // The target's webBaseUrl is used when that target
                                                        // is configured, else the defaultWebBaseUrl setting;
                                                        // both pass through StringFx.Coalesce.
                                                        var baseUrl = StringFx.Coalesce(distributionTargetConfig.ContainsKey(distributionTargetId) ? distributionTargetConfig[distributionTargetId]["webBaseUrl"] : null,
                                                                                    AppSettingsCache.Get<string>("defaultWebBaseUrl"));
                                                        replacement = WebFx.UrlPathCombine(baseUrl, outputPath, outputName);
                                                    }
                                                }
                                                break;
                                            }
                                    }
                                    break;
                                }
                        }

                        // string.Replace swaps every copy of the same token text at once, so a
                        // later identical match finds nothing left to replace.
                        template = template.Replace(matchesList[i].Value, replacement);
                    }
                    else if (targetSelectorValue == "CNAME")
                    {
                        // Reached for PROPERTY selectors; this check is case-sensitive, so the
                        // value must be upper-case CNAME. The channel name is then optionally
                        // encoded by '§encode|kind': XML, URL, HTML, or BASE64, whose result is
                        // also XML-escaped. Other kinds, or no encode option, keep the plain name.
                        string replacement = channel.ChannelName;

                        switch (targetPropertyName == "encode" ? targetPropertyModifier.ToUpper() : String.Empty)
                        {
                            case "XML":
                                replacement = SecurityElement.Escape(replacement);
                                break;

                            case "URL":
                                replacement = WebUtility.UrlEncode(replacement);
                                break;

                            case "HTML":
                                replacement = HtmlEntity.Entitize(replacement);
                                break;

                            case "BASE64":
                                replacement = SecurityElement.Escape(System.Convert.ToBase64String(OutputEncoding.GetBytes(replacement)));
                                break;
                        }

                        template = template.Replace(matchesList[i].Value, replacement);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error in {Class}::{Method}: {ExMesg}", System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Name, System.Reflection.MethodBase.GetCurrentMethod().Name, ex.Message);
            }
            return template;
        }

        public string ReplaceSlotCount(int cntSlots, string template)
        {
            // Replaces every SLOT-CNT token, with or without ':n', by the slot count.
            Regex reg = new Regex(@"__SLOT-CNT(\:\d+)?__", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            return reg.Replace(template, Convert.ToString(cntSlots));
        }

        public string ReplaceFailedVariables(string content, IDictionary<int, IList<string>> variablesPerSlot, bool extractvariablesFromContentIfNoneProvided = false)
        {
            // With no map and the flag set, variables are collected from the content itself across
            // all slot numbers. A null map without the flag reaches the foreach and throws
            // NullReferenceException.
            if(variablesPerSlot == null && extractvariablesFromContentIfNoneProvided)
            {
                variablesPerSlot = new Dictionary<int, IList<string>>();
                ExtractVariables(content, null, -1, new List<string> { }, variablesPerSlot, false);
            }
            foreach (var slotVariables in variablesPerSlot)
            {
                var slotNr = slotVariables.Key;
                foreach (var variable in slotVariables.Value)
                {
                    // removeUnmatchedVariables is false, so only tokens carrying an ISEMPTY
                    // fallback change; all others stay in place.
                    content = ReplaceFailedVariable(variable, String.Empty, slotNr, String.Empty, content, false, (int)objectType.Variable, false);
                }
            }
            return content;
        }

        public string ReplaceFailedVariable(string variableFull, string variableIsolated, Int32 clipSlotNr, string replacestring, string content, bool encode, Int32 slotObjectTypeID, bool removeUnmatchedVariables = true)
        {
            // Matches only default-form tokens: '__NAME:slot__' with an optional §-led macro
            // chain. '|' in combined names is escaped, and the other characters of the name are
            // used as regex text.
            Regex reg = new Regex(String.Format("__{0}:{1}(\\§.+?)?__", variableFull.Replace("|", "\\|"), clipSlotNr), RegexOptions.IgnoreCase | RegexOptions.Singleline);
            MatchCollection mc = reg.Matches(content);
            if (mc.Count > 0)
            {
                foreach (Match m in mc)
                {
                    Regex notEmptyReg = new Regex(@"\§ISEMPTY\|([^\§\|]*)", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                    Match fallback = notEmptyReg.Match(m.Groups[1].ToString());
                    if (fallback.Success)
                    {
                        // An ISEMPTY|fallback anywhere in the chain replaces the whole token by
                        // the fallback, which ends at the next § or |, so
                        // '__TITLE:2§FORMAT|UPPER§ISEMPTY|n/a__' becomes 'n/a'. string.Replace
                        // changes every identical copy of the token.
                        content = content.Replace(m.Value, fallback.Groups[1].ToString());
                    }
                    else if (removeUnmatchedVariables)
                    {
                        // Without a fallback, Replace runs with an empty value, so the macros
                        // still apply. NUMERUS yields its none-form and COMPARE may yield text,
                        // rather than the token simply vanishing.
                        content = Replace(variableFull, clipSlotNr, string.Empty, content, false, slotObjectTypeID);
                    }
                }
            }
            // Only remove when explicitly requested!
            else if (removeUnmatchedVariables)
            {
                content = Replace(variableFull, clipSlotNr, string.Empty, content, false, slotObjectTypeID);
            }

            return content;
        }

        public List<string> IsolateVariables(IList<string> variablesFull)
        {
            List<string> variables = new List<string>();
            // Splits combined names on '|' and keeps each part once, in first-seen order: ['A|B',
            // 'B|C'] gives A, B, C. Null or empty input gives an empty list.
            if (variablesFull != null && variablesFull.Any())
            {
                foreach (var variableFull in variablesFull)
                {
                    var isolatedVariables = variableFull.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (var isolatedVariable in isolatedVariables)
                    {
                        if (!variables.Contains(isolatedVariable))
                            variables.Add(isolatedVariable);
                    }
                }
            }
            return variables;
        }

        public string ReplaceID(string searchstring, Int32 slotNr, string content)
        {
            // Null or empty content is returned as is; only null is logged.
            if(String.IsNullOrEmpty(content))
            {
                if(content == null) Log.Warning("{Class}::{Method}: Content is null", System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Name, System.Reflection.MethodBase.GetCurrentMethod().Name);
                return content;
            }
            // Targets '__SLOT-ID:n__' for this slot, optionally with OFFSET|k behind § or $.
            Regex reg = new Regex("__SLOT-ID\\:" + slotNr.ToString() + @"(?:[\§\$]?OFFSET\|(.+?))?__", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            try
            {
                MatchCollection mc = reg.Matches(content);
                for (int i = 0; i < mc.Count; i++)
                {
                    var id = slotNr;
                    if (mc[i].Groups[1].Success)
                    {
                        try
                        {
                            // A leading '+' is stripped and '-1' parses as negative, so for slot 3
                            // the offsets '+2' and '-1' give 5 and 2. An unparsable offset is
                            // ignored and the plain slot number is written.
                            var offset = Convert.ToInt32(mc[i].Groups[1].ToString().Trim().TrimStart(new[] { '+' }));
                            id = id + offset;
                        }
                        catch
                        {
                        }
                    }
                    // Each pass replaces the first remaining token, in match order, because the
                    // match list predates the changes.
                    content = reg.Replace(content, Convert.ToString(id), 1);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error in {Class}::{Method}: {ExMesg}", System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Name, System.Reflection.MethodBase.GetCurrentMethod().Name, ex.Message);
            }
            return content;
        }

        public string ReplaceVariablesInOutputNameAndPath(IChannel channel, string content, Int32 distributionSetID)
        {
            // Taken once, so every TIMESTAMP token of this call uses the same moment.
            var now = DateTime.Now;

            if (!string.IsNullOrEmpty(content))
            {
                // Tokens are '__NAME__' or '__NAME§opt§opt…__' with no underscore inside; group 1
                // is the name, group 2 the options.
                MatchCollection matches = Regex.Matches(content, "__([^_]+?)(?:\\§([^_]+?))?__");
                foreach (Match match in matches)
                {
                    string replacestring = string.Empty;
                    bool htmlReplace = true;
                    var variable = match.Groups[1].Success ? match.Groups[1].Value.ToUpper() : String.Empty;
                    Dictionary<string, string> options = new();
                    if (match.Groups[2].Success)
                    {
                        var parts = match.Groups[2].Value.Split(new char[] { '§' }, StringSplitOptions.RemoveEmptyEntries);
                        for (var h = 0; h < parts.Length; h++)
                        {
                            var part = parts[h];
                            // Options are 'key', 'key=value' or 'key|value'. Keys are lower-cased,
                            // the value is kept only when exactly two pieces result, and the first
                            // occurrence of a key wins. Example: '§format=-§lowercase' gives
                            // format '-' and lowercase ''.
                            var pieces = part.Split(new char[] { '=', '|' }, StringSplitOptions.RemoveEmptyEntries);
                            if (pieces.Length == 0)
                                continue;
                            var key = pieces[0].ToLower();
                            var value = pieces.Length == 2 ? pieces[1] : string.Empty;
                            if (!options.ContainsKey(key))
                                options.Add(key, value);
                        }
                    }
                    switch (variable)
                    {
                        // TIMESTAMP writes DateTime.Now in the format option under the current
                        // culture, or otherwise a Unix timestamp from DateFx.
                        case "TIMESTAMP":
                            var executed = false;
                            foreach (var key in options.Keys)
                            {
                                switch (key)
                                {
                                    case "execute":
                                        // execute=onchannelchangeonly with unchanged channel
                                        // content leaves this token untouched in the output,
                                        // although the value is still computed.
                                        if (options[key].ToLower() == "onchannelchangeonly" && channel != null && !channel.RenderResult.HasContentChanged)
                                        {
                                            htmlReplace = false;
                                            continue;
                                        }
                                        continue;

                                    case "format":
                                        replacestring = now.ToString(options[key]);
                                        executed = true;
                                        continue;

                                    default:
                                        continue;
                                }
                            }
                            if (executed)
                            {
                                break;
                            }
                            replacestring = DateFx.GetUnixTimestamp(now);
                            break;

                        // RANDOM produces 32 lower-case hex characters from 16 random bytes, but
                        // only when a format option is present, whatever its value. Without one,
                        // the token is replaced by empty text.
                        case "RANDOM":
                            foreach (var key in options.Keys)
                            {
                                switch (key)
                                {
                                    case "execute":
                                        if (options[key].ToLower() == "onchannelchangeonly" && channel != null && !channel.RenderResult.HasContentChanged)
                                        {
                                            htmlReplace = false;
                                            continue;
                                        }
                                        continue;

                                    case "format":
                                        replacestring = BitConverter.ToString(RandomNumberGenerator.GetBytes(16)).Replace("-", "").ToLower();
                                        continue;

                                    default:
                                        continue;
                                }
                            }
                            break;

                        // These names need a channel; with none, the value stays empty and the
                        // token is removed.
                        case "ONAME":
                        case "OPATH":
                        case "RPATH":
                        case "PPATH":
                        case "CNAME":
                            if (channel == null)
                                break;

                            bool lowercase = false;
                            bool removeBrackets = false;
                            bool removeExtension = false;
                            foreach (var key in options.Keys)
                            {
                                switch (key)
                                {
                                    case "execute":
                                        if (options[key].ToLower() == "onchannelchangeonly" && !channel.RenderResult.HasContentChanged)
                                        {
                                            htmlReplace = false;
                                            continue;
                                        }
                                        continue;

                                    case "lowercase":
                                        lowercase = true;
                                        continue;

                                    case "removebrackets":
                                        removeBrackets = true;
                                        continue;

                                    case "removeextension":
                                        removeExtension = true;
                                        replacestring = Regex.Replace(replacestring, "(\\.[\\w\\d]+$)", string.Empty, RegexOptions.None);
                                        continue;

                                    default:
                                        continue;
                                }
                            }
                            switch (variable)
                            {
                                case "CNAME":
                                    // CNAME decodes HTML entities in the channel name, replaces
                                    // file-name special characters (honouring lowercase and
                                    // removebrackets) and removes diacritics.
                                    replacestring = StringFx.RemoveDiacritics(StringFx.ReplaceHtmlFilenameSpecialChars(WebUtility.HtmlDecode(channel.ChannelName), lowercase, removeBrackets));
                                    break;

                                case "ONAME":
                                    if (string.IsNullOrEmpty(channel.OutputName))
                                    {
                                        replacestring = StringFx.RemoveDiacritics(StringFx.ReplaceHtmlFilenameSpecialChars(WebUtility.HtmlDecode(channel.ChannelName), lowercase, removeBrackets));
                                        break;
                                    }
                                    // removeextension strips a trailing '.ext' from the output
                                    // name, so 'page.html' becomes 'page'. Without an output name,
                                    // the sanitised channel name is used instead.
                                    replacestring = (!removeExtension) ? channel.OutputName : Regex.Replace(channel.OutputName, "(\\.[\\w\\d]+$)", string.Empty, RegexOptions.None);
                                    break;

                                case "RPATH":
                                    replacestring = channel.RootChannelOutputPath;
                                    break;

                                case "PPATH":
                                    if (string.IsNullOrEmpty(channel.ParentChannelOutputPath))
                                    {
                                        replacestring = channel.RootChannelOutputPath;
                                        break;
                                    }
                                    replacestring = channel.ParentChannelOutputPath;
                                    break;

                                case "OPATH":
                                    // OPATH falls back to the parent path, then to the root path.
                                    // PPATH above uses the same fallback without the channel's own
                                    // path.
                                    if (string.IsNullOrEmpty(channel.OutputPath))
                                    {
                                        if (string.IsNullOrEmpty(channel.ParentChannelOutputPath))
                                        {
                                            replacestring = channel.RootChannelOutputPath;
                                            break;
                                        }
                                        replacestring = channel.ParentChannelOutputPath;
                                        break;
                                    }
                                    replacestring = channel.OutputPath;
                                    break;
                            }
                            break;

                        case "PATH":
                            if (channel == null)
                                break;

                            var handled = false;
                            foreach (var key in options.Keys)
                            {
                                switch (key)
                                {
                                    case "execute":
                                        if (options[key].ToLower() == "onchannelchangeonly" && !channel.RenderResult.HasContentChanged)
                                        {
                                            htmlReplace = false;
                                            continue;
                                        }
                                        continue;

                                    case "ignorelevels":
                                        // ignorelevels=n drops the first n path segments while
                                        // keeping a leading '/', so '/a/b/c' with ignorelevels=1
                                        // gives '/b/c'. A non-numeric n throws, which is not
                                        // caught in this method.
                                        replacestring = Regex.Replace(channel.TreePath, @"^(\/?)" + String.Concat(Enumerable.Repeat(@"[^\/]+?\/", Convert.ToInt32(options["ignorelevels"]))) + "(.*)$", "$1$2");
                                        handled = true;
                                        continue;

                                    case "format":
                                        replacestring = (replacestring == string.Empty) ? channel.TreePath : replacestring;
                                        // format trims slashes at both ends, then replaces the
                                        // remaining slashes with its value, working on the
                                        // ignorelevels result if one exists: '/b/c' with format=-
                                        // gives 'b-c'. format=/ keeps slashes and ends as they
                                        // are.
                                        replacestring = ((options["format"] != "/") ? Regex.Replace(replacestring.Trim('\\', '/'), "[\\/]", options["format"]) : Regex.Replace(replacestring, "[\\/]", "/"));
                                        handled = true;
                                        continue;

                                    case "lowercase":
                                        // lowercase lower-cases the result so far, or the plain
                                        // tree path if no path option ran before it.
                                        replacestring = (handled ? replacestring : channel.TreePath).ToLower();
                                        handled = true;
                                        continue;

                                    default:
                                        continue;
                                }
                            }
                            // With no path option, the channel's tree path is used unchanged.
                            if (!handled)
                            {
                                replacestring = channel.TreePath;
                            }
                            break;
                        // Writes the distribution set id passed in. Any name not listed in this
                        // switch leaves the value empty, so its token is removed.
                        case "DISTRIBUTIONSETID":
                            replacestring = distributionSetID.ToString();
                            break;
                    }
                    if (htmlReplace)
                    {
                        // The pattern matches every token of this name, whatever its options,
                        // case-insensitively. The first token of a name therefore decides the
                        // value for all of them, and later matches of the same name find nothing
                        // left.
                        content = Regex.Replace(content, "__" + variable + "([^_]*?)__", StringFx.RegexEscapeReplacement(replacestring), RegexOptions.IgnoreCase);
                    }
                }
            }
            return content;
        }

        public string EscapeByType(string content, int channelObjectTypeID)
        {
            // Casts the id to objectType. Pages, AJAX teasers and XML live content are
            // XML-escaped, JSON live content is JSON-escaped, and any other type is returned
            // unchanged.
            objectType type = (objectType)channelObjectTypeID;
            switch (type)
            {
                case objectType.LiveContentPage:
                case objectType.AJAXTeaser:
                case objectType.LiveContentXML:
                    return SecurityElement.Escape(content);

                case objectType.LiveContentJSON:
                    return StringFx.JsonEscape(content);

                default:
                    return content;
            }
        }

        public string EncodeIfHtml(string content, Encoding outputEncoding, bool keepVariables)
        {
            // Entity encoding happens only when outputEncoding compares equal, by ==, to the
            // instance returned by Encoding.GetEncoding for ISO-8859-1. Any other encoding returns
            // the text untouched.
            if (outputEncoding == Encoding.GetEncoding("iso-8859-1"))
            {
                if (keepVariables)
                {
                    // With keepVariables, the text before and after each '__NAME…__' token is
                    // encoded while the token itself is copied verbatim, so later passes can still
                    // find it.
                    Regex reg = new Regex(@"(.*?)(__[^_]+?(?:\§.+?)?__)([^_]*)", RegexOptions.Singleline);
                    var cnt = 0;
                    var replaceResult = reg.Replace(content, m => {
                        ++cnt;
                        var replaceResultSegmentBuilder = new StringBuilder();
                        if (m.Groups[1].Success)
                        {
                            // Decoding before entitizing prevents double encoding: '&amp;' decodes
                            // to '&' and is written back as '&amp;' rather than '&amp;amp;'.
                            replaceResultSegmentBuilder.Append(HtmlEntity.Entitize(WebUtility.HtmlDecode(m.Groups[1].Value)));
                        }
                        if (m.Groups[2].Success)
                        {
                            replaceResultSegmentBuilder.Append(m.Groups[2].Value);
                        }
                        if (m.Groups[3].Success)
                        {
                            replaceResultSegmentBuilder.Append(HtmlEntity.Entitize(WebUtility.HtmlDecode(m.Groups[3].Value)));
                        }
                        return replaceResultSegmentBuilder.ToString();
                    });
                    
                    // If no token matched, the whole text is encoded in one go.
                    if (cnt > 0)
                    {
                        return replaceResult;
                    }
                    else
                    {
                        return HtmlEntity.Entitize(WebUtility.HtmlDecode(content));
                    }
                }
                else
                {
                    return HtmlEntity.Entitize(WebUtility.HtmlDecode(content));
                }
            }
            return content;
        }

        public static IVariablesExtractionResult ExtractVariables(string content, IChannel channel, Int32 forcedSlotNr, IList<string> variables, IDictionary<int, IList<string>> variablesPerSlot, bool redefineVariables)
        {
            // The ??= also assigns the parameter, so the result and the code below share one
            // dictionary, either the caller's or a new one.
            VariablesExtractionResult result = new()
            {
                VariablesPerSlot = variablesPerSlot ??= new Dictionary<int, IList<string>>()
            };


            if (String.IsNullOrEmpty(content)) return result;
            // Empty content returns the empty result. Without redefineVariables, a non-empty list
            // means variables were already collected; with it, a null list returns early because
            // there is nothing to fill. Past these checks the list must not be null, since names
            // are added to it.
            if (redefineVariables == false && variables != null && variables.Any()) return result;
            if (redefineVariables && variables == null) return result;

            // Matches '__NAME:slot…__', where the name starts with a non-underscore and may
            // contain letters, digits, '_', '-' and '|'. A forced slot number restricts the slot
            // part. Example: '__TITLE:2§RTRIM|10|1__' gives TITLE in slot 2.
            Regex reg = new Regex("__([^_][a-zA-Z0-9_\\-\\|]+?):(" + (forcedSlotNr > -1 ? forcedSlotNr.ToString() : @"\d+") + ")(.*?)__", RegexOptions.Singleline);
            var match = reg.Match(content);
            try
            {
                // Alle Vorkommen der Variablen
                if (!match.Success && forcedSlotNr > -1)
                {
                    // A forced slot with no variable still gets an empty entry. Add throws if the
                    // slot key already exists, and the catch below logs and rethrows.
                    variablesPerSlot.Add(forcedSlotNr, new List<string>());
                }
                while (match.Success)
                {
                    var fullName = match.Groups[1].ToString();
                    // Closing markers (names starting with '/'), names ending in SLMRK and the
                    // structural start and end markers are skipped rather than collected.
                    if (fullName.StringStartsWith(new string[] { "/" }, StringComparison.OrdinalIgnoreCase) ||
                        fullName.StringEndsWith(new string[] { "SLMRK" }, StringComparison.OrdinalIgnoreCase) ||
                       fullName.StringEquals(new string[] { "MULTITEMPLATEPART", "SLOTSTART", "SLOTEND", "VSLOTSTART", "VSLOTEND", "REGIONSTART", "REGIONEND" }, StringComparison.OrdinalIgnoreCase))
                    {
                        match = match.NextMatch();
                    }
                    else
                    {
                        if (fullName.Equals("CHANNEL", StringComparison.OrdinalIgnoreCase))
                        {
                            // A CHANNEL variable marks the channel as having subchannel slots,
                            // which RemoveChannelTags relies on. ContainsChannelSlot is set only
                            // when this call flips that flag.
                            if (channel is not null && channel.HasSubchannelSlots == false)
                            {
                                result.ContainsChannelSlot = true;
                                channel.HasSubchannelSlots = true;
                            }
                        }
                        Int32 slot = forcedSlotNr > -1 ? forcedSlotNr : Convert.ToInt32(match.Groups[2].ToString());
                        // The EVAR- prefix is removed, so EVAR-TITLE and TITLE count as the same
                        // name. Each name is stored once in the list and once per slot.
                        var variableName = fullName.Replace("EVAR-", "");
                        if (!variables.Contains(variableName))
                        {
                            variables.Add(variableName);
                        }
                        variablesPerSlot.TryGetValue(slot, out var slotVariables);
                        if (null == slotVariables)
                        {
                            variablesPerSlot.TryAdd(slot, new List<string> { variableName });
                        }
                        else
                        {
                            if (!slotVariables.Contains(variableName))
                            {
                                slotVariables.Add(variableName);
                            }
                        }
                        match = match.NextMatch();
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception is logged with channel name and id and then rethrown to the
                // caller.
                Log.Error(ex, "Error in {Class}::{Method} while extracting CALLATIA variables in Channel {Channel} ({ChannelID})", System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Name, System.Reflection.MethodBase.GetCurrentMethod().Name, channel.ChannelName, channel.ID);
                throw;
            }
            return result;
        }


        /* Helpers: */
        private string Translate(Dictionary<string, string> dictLang, string val, bool returnNullOnEmpty = false)
        {
            // Returns the label text for key val. A missing key gives 'n.a.: [val]', and any
            // exception, such as from a null dictionary, gives 'n.a.: [---]'; with
            // returnNullOnEmpty, both cases return null.
            try
            {
                if (!dictLang.ContainsKey(val))
                {
                    return returnNullOnEmpty ? null : "n.a.: [" + val + "]";
                }
                return dictLang[val];
            }
            catch (Exception)
            {
                return returnNullOnEmpty ? null : "n.a.: [---]";
            }
        }


        /* Nested Types: */
        public sealed class MacroHandlerResult
        {
            public bool IsSuccess = false;
            /// <summary>
            /// Carries RTRIM's outcome from one macro to the next within a chain; Content holds the
            /// macro's output value.
            /// </summary>
            public bool IsTrimPerformed = false;
            public string Content = null;
        }
    }
}
