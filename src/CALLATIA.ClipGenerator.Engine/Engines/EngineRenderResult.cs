/*
 * Holds what RenderAsync returns: the clip's render result and the requested slot's data item, or
 * null.
 */
using CALLATIA.Structure.Shared.Clips;
using CALLATIA.Structure.Shared.Engines;

namespace CALLATIA.ClipGenerator.Engine
    {
    public class EngineRenderResult : IEngineRenderResult
        {
        public IClipRenderResult ClipRenderResult { get; set; }
        public IClipData ClipData { get; set; }
        }
    }
