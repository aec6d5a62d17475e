namespace CALLATIA.Structure.Shared.Inheritance
{
    /// <summary>The dynamic overrides of a clip; the engine that applies them knows their kind.</summary>
    public interface IDynamicClipOverrides
    {
    }
}
