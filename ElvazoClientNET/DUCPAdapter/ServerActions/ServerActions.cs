/*
 * Marker classes that ParseLine returns to tell the client what the server wants next. Most carry
 * no data because their values travel in SessionData; the few with properties hold values
 * ParseLine reads straight from the line.
 */
namespace ELVAZO.NetworkClient.DUCPAdapter.ServerActions
{
    /// <summary>
    /// Eine Aktion, die der Server vom Client verlangt
    /// </summary>
    abstract class ServerAction
    {
    }

    class RequestScreenServerAction : ServerAction
    {
    }

    class MenuProgramNotSupportedServerAction : ServerAction
    {
    }

    class ConfigLoadedServerAction : ServerAction
    {
    }

    class RequestMessageboxServerAction : ServerAction
    {
    }

    class ShowStatusServerAction : ServerAction
    {
    }

    class CharSetRequestedServerAction : ServerAction
    {
    }

    class CharSetReceivedServerAction : ServerAction
    {
        /// <summary>
        /// Raw text after the CHS tag, tabs included.
        /// </summary>
        public string ServerCharSet { get; set; }
    }

    class CTSRequestedAction : ServerAction
    {
    }

    class ExecuteCommandServerAction : ServerAction
    {
    }

    class ClearRememberedLoginServerAction : ServerAction
    {
    }

    class FileDownloadStartedServerAction : ServerAction
    {
    }

    class FileDownloadRecordReceivedServerAction : ServerAction
    {
    }

    class FileDownloadCompletedServerAction : ServerAction
    {
        public string FileDownloadParameter { get; set; }
    }

    class PolicyReceivedServerAction : ServerAction
    {
    }

    class BinaryFileRequestedAction : ServerAction
    {
        public string FileName { get; set; }
        /// <summary>
        /// True only when the third item of the BFR line is "1".
        /// </summary>
        public bool Convert { get; set; }
    }

    class ShellLinkServerAction : ServerAction
    {
        public string FileName { get; set; }
    }

    class CanvasFieldRequestedAction : ServerAction
    {
        /// <summary>
        /// Zero-based index into the current canvas's Fields, parsed from the CFR line; it is the
        /// same index ComposeCanvasFields takes.
        /// </summary>
        public int Index { get; set; }
    }

    class SessionEndServerAction : ServerAction
    {
    }
}
