/*
 * Renders one template from an items file and writes the result to standard output, returning 1 on
 * a usage error and 0 otherwise. The template's variables per slot are extracted into the
 * configuration before rendering. The engine then renders and fills slot 1 from the first data
 * item. The parser's remaining passes run on the text in a fixed order, ending with
 * failed-variable handling.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using CALLATIA.Cache.AppSettings.Backend;
using CALLATIA.ClipGenerator.Engine;
using CALLATIA.Structure.Shared.BasicTypes;
using CALLATIA.Structure.Shared.Engines;
using Newtonsoft.Json;
using RenderTemplate;

// Plays the clip generator: renders the clip of a template's slot 1 from an items file and prints the filled template.
if (args.Length < 2)
{
    Console.Error.WriteLine("usage: RenderTemplate <template> <items.json> [--datadump]");
    return 1;
}
// settings.json is read from beside the executable, not from the working directory.
var settings = new JsonBackendAppSettingsCache(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "settings.json")));
var parser = new VariablesParser(Encoding.UTF8, new CultureInfo("de-DE"), settings);
string template = File.ReadAllText(args[0]);
var items = JsonConvert.DeserializeObject<List<DataItem>>(File.ReadAllText(args[1]));

var configuration = new RenderTaskConfiguration();
configuration.ChannelProperties.Name = Path.GetFileNameWithoutExtension(args[0]);
// Any argument equal to --datadump turns the data dump on, wherever it stands among the arguments.
configuration.SlotProperties.Properties.DataDump = args.Contains("--datadump");
configuration.TemplateProperties.VariablesPerSlot = VariablesParser.ExtractVariables(template, null, -1, new List<string>(), null, false).VariablesPerSlot;

var clip = new Clip { ID = 1 };
IEngine engine = new ItemsEngine(items, new Uri(Path.GetFullPath(args[1])).AbsoluteUri) { VariablesParser = parser, AppSettingsCache = settings }.Create(configuration);
await engine.RenderAsync(configuration, 1, 0, default, null, callContext.publishing, clip);

string content = await engine.ApplyDataAsync(template, 1, 0, callContext.publishing);
content = parser.ReplaceID(string.Empty, 1, content);
// Relies on rendering having set the clip's render result; the slot count is that result's number
// of results.
content = parser.ReplaceSlotCount(clip.RenderResult.NumResults, content);
content = parser.ReplaceDate(DateTime.Now, content);
content = parser.ReplaceBaseAppUrl(content);
content = parser.RemoveSlotMarkers(content);
content = parser.HandleFailedVariables(content, failedVarsCatchMode.catchAndRemove);
Console.WriteLine(content);
return 0;
