/*
 * Tests the clip engine against an ItemsEngine built over a list of items: rendering a clip fills
 * the clip's render result from the fetched items and the JSON settings, and ApplyDataAsync and
 * ReplaceVariablesAsync then fill templates from the data the render left on the engine. Each
 * template test renders first so the engine holds that data. Several cases trace how empty
 * fetches, data dump slots, multiclip states and a failing parse end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using CALLATIA.Structure.Shared.BasicTypes;
using CALLATIA.Structure.Shared.Clips;
using CALLATIA.Structure.Shared.Rendering;
using RenderTemplate;

namespace CALLATIA.ClipGenerator.Engine.Tests
{
    public class EngineTests
    {
        /// <summary>
        /// The clip's Interface 3 and Service 9 pick Shop from interfaceNameById and Offers from
        /// serviceProperties under 3 and then 9, and customerID gives 7; the first test checks all
        /// three.
        /// </summary>
        private const string Settings = @"{ ""customerID"": 7, ""debugLevel"": 1, ""interfaceNameById"": { ""3"": ""Shop"" },
                                           ""serviceProperties"": { ""3"": { ""9"": { ""serviceName"": ""Offers"" } } } }";
        /// <summary>
        /// One slot list whose repeated part between VSLOTSTART and VSLOTEND holds the title, the
        /// slot ID and the [DDT] token tag; the tests fill it with data dump on and off.
        /// </summary>
        private const string DataDumpSlot = "__SLMRK:1__<ul>__VSLOTSTART:1__<li>__TITLE:1__ __SLOT-ID:1__ [DDT]</li>__VSLOTEND:1__</ul>__/SLMRK:1__";

        [Fact]
        public async Task RenderAsyncFetchesAndParsesTheClipsData()
        {
            var engine = Caller.Engine(Caller.Items("A", "B"), Caller.Configuration("__TITLE:1__"), Settings);
            var clip = new Clip { ID = 5, Interface = "3", Service = "9", ClipConfig = new ClipConfig { GetOffersCount = 2 } };

            var result = await Caller.RenderAsync(engine, clip);

            Assert.Equal(clipStatus.OK, clip.RenderResult.Status);
            Assert.Equal(2, clip.RenderResult.NumResults);
            Assert.Equal(engine.ClipDataList, clip.RenderResult.DataList);
            // GetOffersCount 2 with two items gives two results, and the render result's ClipData
            // is expected to be the very object at index 1 of DataList.
            Assert.Same(clip.RenderResult.DataList[1], result.ClipData);
            Assert.Equal(("Shop", "Offers", 7), (engine.InterfaceName, engine.ServiceName, engine.CustomerID));
            // The result XML escapes the URL's & as &amp; and the response's quotes as &quot;,
            // while the Request field keeps the raw URL after the method.
            Assert.Contains("<requestUrl>https://feed.example/items?a=1&amp;b=2</requestUrl>", clip.RenderResult.ResultXml);
            Assert.Contains("<response>[{&quot;TITLE&quot;:&quot;A&quot;}", clip.RenderResult.ResultXml);
            Assert.Equal(("GET https://feed.example/items?a=1&b=2", engine.Response), (clip.RenderResult.Request, clip.RenderResult.Response));
        }

        [Fact]
        public async Task RenderAsyncKeepsWhatTheFetchAnswers()
        {
            // One clip is reused through this test, so each status check reads what the latest
            // render wrote.
            var clip = new Clip();
            await Caller.RenderAsync(Caller.Engine(Caller.Items(), Caller.Configuration("__TITLE:1__")), clip);
            Assert.Equal(clipStatus.NoData, clip.RenderResult.Status);
            Assert.Null(clip.RenderResult.DataList);

            // With data dump on, GetOffersCount is expected to equal the 3 fetched items.
            await Caller.RenderAsync(Caller.Engine(Caller.Items("A", "B", "C"), Caller.Configuration(DataDumpSlot, dataDump: true)), clip);
            Assert.Equal(3, clip.RenderResult.GetOffersCount);

            // A clip already mapped is expected to keep status Undefined and zero results after
            // rendering.
            var mapped = new Clip { MulticlipState = multiclipState.Mapped_OK };
            await Caller.RenderAsync(Caller.Engine(Caller.Items("A"), Caller.Configuration("__TITLE:1__")), mapped);
            Assert.Equal((clipStatus.Undefined, 0), (mapped.RenderResult.Status, mapped.RenderResult.NumResults));

            // A plain Engine that never went through Create is expected to render to NoData.
            var baseEngine = new Engine { RenderConfiguration = Caller.Configuration("__TITLE:1__"), AppSettingsCache = Caller.Parser().AppSettingsCache };
            await Caller.RenderAsync(baseEngine, clip);
            Assert.Equal(clipStatus.NoData, clip.RenderResult.Status);

            // A parse that throws is expected to end in NoData rather than an exception out of
            // RenderAsync.
            await Caller.RenderAsync(Caller.Engine(new UnparsableFeedEngine(), Caller.Configuration("__TITLE:1__")), clip);
            Assert.Equal(clipStatus.NoData, clip.RenderResult.Status);
        }

        /// <summary>
        /// An items engine whose parse step always throws FormatException, to check how rendering
        /// ends for a feed that can't be read.
        /// </summary>
        private class UnparsableFeedEngine : ItemsEngine
        {
            public UnparsableFeedEngine() : base(Caller.Items("A"), "https://feed.example/items") { }

            public override Task<clipStatus> ParseDataFeedAsync(int numResults) => throw new FormatException("The feed is no list of items");
        }

        [Fact]
        public async Task ApplyDataAsyncExpandsADataDumpSlotIntoOneSlotPerResult()
        {
            var configuration = Caller.Configuration(DataDumpSlot, dataDump: true);
            // The three [DDT] values are handed out one per expanded slot in order: x, y, z.
            configuration.TemplateProperties.DistributedDynamicTokenValuesByTokenTag = new Dictionary<string, IList<string>> { ["[DDT]"] = new[] { "x", "y", "z" } };
            // The $0.99 title checks that a $ in a value is kept literally when it is put into the
            // template.
            var engine = Caller.Engine(Caller.Items("A", "B $0.99", "C"), configuration);
            await Caller.RenderAsync(engine, new Clip());

            // Each result becomes its own slot marker numbered 1 to 3 with §DATADUMP|true
            // appended, only the inner li part is kept, and SLOT-ID gives the slot's number.
            Assert.Equal("__SLMRK:1§DATADUMP|true__<li>A 1 x</li>__/SLMRK:1__" +
                         "__SLMRK:2§DATADUMP|true__<li>B $0.99 2 y</li>__/SLMRK:2__" +
                         "__SLMRK:3§DATADUMP|true__<li>C 3 z</li>__/SLMRK:3__",
                         await engine.ApplyDataAsync(DataDumpSlot, 1, 0, callContext.publishing));

            // For a multiclip preview data dump the markers keep their plain form without the
            // §DATADUMP suffix.
            configuration.ChannelProperties.IsMulticlipPreviewDataDump = true;
            Assert.StartsWith("__SLMRK:1__<li>A 1 x</li>__/SLMRK:1____SLMRK:2__", await engine.ApplyDataAsync(DataDumpSlot, 1, 0, callContext.publishing));
        }

        [Fact]
        public async Task ApplyDataAsyncFillsAnOrdinarySlotAndLeavesASlotWithoutData()
        {
            var engine = Caller.Engine(Caller.Items("A", "B", "C"), Caller.Configuration(DataDumpSlot));
            await Caller.RenderAsync(engine, new Clip());
            // Without data dump only the first item's title fills the slot; the markers, SLOT-ID
            // and [DDT] stay as they were.
            Assert.Equal(DataDumpSlot.Replace("__TITLE:1__", "A"), await engine.ApplyDataAsync(DataDumpSlot, 1, 0, callContext.publishing));

            engine = Caller.Engine(Caller.Items(), Caller.Configuration(DataDumpSlot));
            await Caller.RenderAsync(engine, new Clip());
            // No items and no data dump returns the template untouched.
            Assert.Equal(DataDumpSlot, await engine.ApplyDataAsync(DataDumpSlot, 1, 0, callContext.publishing));

            engine = Caller.Engine(Caller.Items(), Caller.Configuration(DataDumpSlot, dataDump: true));
            await Caller.RenderAsync(engine, new Clip());
            // No items with data dump returns an empty string.
            Assert.Equal(string.Empty, await engine.ApplyDataAsync(DataDumpSlot, 1, 0, callContext.publishing));
        }

        [Fact]
        public async Task ReplaceVariablesAsyncFillsTheSlotsVariablesAndImageVariables()
        {
            // TITLE|NAME names alternatives: the item has no TITLE, so NAME fills it, while the
            // slot 2 variable stays as is when slot 1 is filled.
            const string template = "<b>__TITLE|NAME:1__</b> __PRICE:1__ __TITLE|NAME:2__";
            var configuration = Caller.Configuration(template);
            configuration.ChannelProperties.ImageConfiguration = "<img src='__IMAGE:1__'/>";
            configuration.TemplateProperties.ImageVariablesPerSlot = new Dictionary<int, IList<string>> { [1] = new[] { "IMAGE" } };
            var engine = Caller.Engine(new List<DataItem> { new DataItem { ["NAME"] = "Crème & Chips", ["PRICE"] = "5", ["IMAGE"] = "fish.png" } }, configuration);
            // With ISO-8859-1 output the è becomes &egrave; while the & stays literal.
            engine.VariablesParser = Caller.Parser(outputEncoding: Encoding.GetEncoding("iso-8859-1"));
            await Caller.RenderAsync(engine, new Clip());

            Assert.Equal("<b>Cr&egrave;me & Chips</b> 5 __TITLE|NAME:2__", (await engine.ReplaceVariablesAsync(0, 1, template)).Content);
            // The image configuration is rewritten in place on the channel properties with the
            // item's IMAGE value.
            Assert.Equal("<img src='fish.png'/>", configuration.ChannelProperties.ImageConfiguration);
            // With one item fetched, index 1 is expected to leave the template unchanged.
            Assert.Equal(template, (await engine.ReplaceVariablesAsync(1, 1, template)).Content);

            // As LiveContentXML object type the è is no longer turned into an entity.
            configuration.ChannelProperties.ObjectTypeID = (int)objectType.LiveContentXML;
            Assert.StartsWith("<b>Crème & Chips</b>", (await engine.ReplaceVariablesAsync(0, 1, template)).Content);
        }

        [Fact]
        public void SplitPipedVariablesGivesEachAlternativeWithTheFullName()
        {
            // Each alternative of TITLE|NAME keeps the full piped name, and an empty name gives no
            // alternatives.
            var alternatives = EngineExtensions.SplitPipedVariables("TITLE|NAME").ToList();

            Assert.Equal(new[] { "TITLE", "NAME" }, alternatives.Select(a => a.IsolatedVariable));
            Assert.All(alternatives, a => Assert.Equal("TITLE|NAME", a.VariableFull));
            Assert.Empty(EngineExtensions.SplitPipedVariables(""));
        }
    }
}
