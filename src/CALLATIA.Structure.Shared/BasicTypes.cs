/*
 * Shared enums and operation results used across the clip engine and its callers.
 */
namespace CALLATIA.Structure.Shared.BasicTypes
{
    public enum callContext { Editor, publishing }

    public enum clipPriority { }

    public enum clipStatus { Undefined, OK, NoData, DataFetchOK }

    public enum multiclipState { Undefined, Mapped_OK }

    /// <summary>
    /// Members number from 0, so LiveContentXML is 4, the value RenderTaskConfiguration.IsXml
    /// compares with.
    /// </summary>
    public enum objectType { Variable, PopupTeaser, LiveContentPage, AJAXTeaser, LiveContentXML, LiveContentJSON }

    public enum failedVarsCatchMode { catchAndReplaceWithDefaultValues, catchAndRemove }

    public interface IOperationResult
    {
        string Content { get; set; }
        bool IsSuccess { get; set; }
    }

    public class OperationResult : IOperationResult
    {
        public string Content { get; set; }
        public bool IsSuccess { get; set; }
    }

    /// <summary>
    /// Adds whether a variable was replaced to the content and success flag.
    /// </summary>
    public class ReplaceVariablesResult : OperationResult
    {
        public bool IsVariableReplaced { get; set; }
    }
}
