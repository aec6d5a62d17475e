/*
 * Holds the state of one clip render and exposes it as virtual hooks: settings, slot, request and
 * response text, parsed clip data and counts. Rendering, applying data, fetching, splitting piped
 * variables and the three-argument variable replacement are passed to EngineExtensions along with
 * this instance, so those helpers read and write the properties here. The other hooks are inert
 * defaults. Feed fetching and parsing report NoData, the feed check reports DataFetchOK, overrides
 * report false, and the detailed replacement reports success. Derived engines must override
 * Create.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using CALLATIA.Cache.AppSettings.Backend;
using CALLATIA.Structure.Shared.BasicTypes;
using CALLATIA.Structure.Shared.Clips;
using CALLATIA.Structure.Shared.Engines;
using CALLATIA.Structure.Shared.Inheritance;
using CALLATIA.Structure.Shared.Rendering;

namespace CALLATIA.ClipGenerator.Engine
{
	/// <summary>
	/// Engine specific to handling the app handling data feed parsing and clip rendering
	/// </summary>
	public class Engine : IEngine
	{
		public string InterfaceName { get; set; }

		public string ServiceName { get; set; }

		public Encoding OutputEncoding { get; set; }

		public bool IsFromCache { get; set; } = false;

		public IClipRenderTaskConfiguration RenderConfiguration { get; set; } = null;

		public virtual IEngine Create(IClipRenderTaskConfiguration clipRenderConfiguration)
		{
			// Create always throws here, so any engine type that doesn't override it fails at run
			// time when an instance is requested.
			throw new Exception("Engine::Create must be overridden in derived classes");
		}

		public IList<IClipData> ClipDataList { get; set; } = null;
		public int NumResults { get; set; } = 0;
		public int NumOffers { get; set; } = 0;
		public string RequestUrl { get; set; }

		public string Request { get; set; }

		public string Response { get; set; }

		public IVariablesParser VariablesParser { get; set; } = null;

		public IBackendAppSettingsCache AppSettingsCache { get; set; } = null;

		public IClipConfig? ClipConfig { get; set; } = null;

		public IClip<IClipConfig>? Clip { get; set; } = null;

		public IRenderOptions? RenderOptions { get; set; } = null;

		public int SlotNr { get; set; } = 0;

		public string ChannelName { get; set; }

		public int CustomerID { get; set; } = 0;

		/// <summary>
		/// The placeholders take, in order, the request URL, the request and the response. The
		/// property is virtual, so derived engines can supply their own result layout.
		/// </summary>
		public virtual string ResultXmlTmpl { get; } = @"
		<clipResult>
			<requestUrl>{0}</requestUrl>
			<request>{1}</request>
			<response>{2}</response>
		</clipResult>";

		/// <summary>
		/// Until a caller sets it, Context is Editor.
		/// </summary>
		public callContext Context { get; set; } = callContext.Editor;

		public bool SkipGetData { get; set; } = false;

		public int DebugLevel { get; set; } = 0;

		public List<Dictionary<string, object>> ResultDataDump { get; set; } = null;

		public bool IsSlotDataDump { get; set; } = false;

		public string DataDumpSkipMode { get; set; }

		public int DataDumpCount { get; set; } = 0;

		public IDictionary<int, string> DataDumpExpandedVSlots { get; set; } = null;

		/// <summary>
		/// The null-forgiving initializer only silences the nullable warning; Credential is still
		/// null until assigned.
		/// </summary>
		public NetworkCredential Credential { get; set; } = null!;

		/// <inheritdoc />
		public virtual Task<IClipRenderResult> RenderClipAsync(IClipRenderTaskConfiguration clipRenderConfiguration, int slotNr, int dataListItem, IClip<IClipConfig> clip, clipPriority clipPriority, IClipRenderResult multiclipRenderResult, callContext context)
		{
			// Passing this lets the shared extension logic use and update this engine's
			// properties, such as ClipDataList and RenderConfiguration. Overriding here changes
			// behaviour for the derived engine only.
			return EngineExtensions.RenderClipAsync(this, clipRenderConfiguration, slotNr, dataListItem, clip, clipPriority, multiclipRenderResult, context);
		}

		/// <inheritdoc />
		public virtual Task<string> ApplyDataAsync(string content, int slotNr, int dataListItem, callContext context)
		{
			return EngineExtensions.ApplyDataAsync(this, content, slotNr, dataListItem, context);
		}

		/// <inheritdoc />
		public virtual Task<IClipFetchResult> GetDataAsync(clipPriority clipPriority)
		{
			return EngineExtensions.GetDataAsync(this, clipPriority);
		}

		/// <summary>
		/// splitPipedVariables defaults to true, so callers get split alternatives unless they opt
		/// out.
		/// </summary>
		public virtual IEnumerable<VariableAlternative> SplitPipedVariables(string variable, bool splitPipedVariables = true)
		{
			return EngineExtensions.SplitPipedVariables(variable, splitPipedVariables);
		}

		public virtual Task<IOperationResult> ReplaceVariablesAsync(int dataListItem, int slotNr, string content)
		{
			return EngineExtensions.ReplaceVariablesAsync(this, dataListItem, slotNr, content);
		}

		public virtual Task<bool> ApplyClipOverridesAsync(IDynamicClipOverrides clipOverrides)
		{
			return Task.FromResult(false);
		}

		public virtual Task GetSpecificDataSourceConfigAsync()
		{
			return Task.CompletedTask;
		}

		public virtual void InitEngine()
		{
			return;
		}

		public virtual bool MulticlipContainsData(int dataListItem)
		{
			// dataListItem is a zero-based index. With three items in ClipDataList, indexes 0 to 2
			// give true and 3 gives false. A null list always gives false.
			return ClipDataList != null && ClipDataList.Count >= (dataListItem + 1);
		}

		public virtual Task<IClipFetchResult> GetDataFeedAsync(IClipConfig clipConfiguration, clipPriority clipPriority, int getOffersCount)
		{
			// The default fetch never retrieves anything. The NoData status tells callers that
			// this engine supplies no feed unless a derived class overrides this.
			return Task.FromResult((IClipFetchResult)new ClipFetchResult()
			{
				Status = clipStatus.NoData
			});
		}

		public virtual int CheckFeed()
		{
			// The enum value is returned as an int, so the default check always reports a
			// successful fetch.
			return (int)clipStatus.DataFetchOK;
		}

		public virtual Task<clipStatus> ParseDataFeedAsync(int numResults)
		{
			return Task.FromResult(clipStatus.NoData);
		}

		public virtual Task<IOperationResult> ReplaceVariablesAsync(string template, int dataListItem, int clipSlotNr, IEnumerable<VariableAlternative> variableAlternatives, int forcedChannelTypeID, bool encodeIfHtmlHint)
		{
			return Task.FromResult( (IOperationResult) new ReplaceVariablesResult()
			{
				// Only the flag is set on the new ReplaceVariablesResult. Its other members keep
				// their defaults, and the template argument is not read at all.
				IsVariableReplaced = true //Don't modify input by default.
			});
		}
	}
}
