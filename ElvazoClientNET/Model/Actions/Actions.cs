/*
 * User choices handed back through RequestScreenEventArgs.Action. Program's ToAction creates each
 * concrete class here from a typed command, except MessageAction, which AnswerMessage builds; the
 * field-based actions share ScreenField through ScreenFieldAction.
 */
using System.Drawing;
using ELVAZO.NetworkClient.Model.Enums;

namespace ELVAZO.NetworkClient.Model.Actions
{
    /// <summary>
    /// Was der Benutzer auf einer Maske oder Meldung gewählt hat
    /// </summary>
    public abstract class ScreenAction
    {
    }

    /// <summary>
    /// Eine Aktion, die sich auf ein Feld bezieht
    /// </summary>
    public abstract class ScreenFieldAction : ScreenAction
    {
        public ScreenField ScreenField { get; set; }
    }

    public class ExitAction : ScreenAction
    {
        public bool SystemIsShuttingdown { get; set; }
    }

    public class EnterAction : ScreenAction
    {
    }

    public class ContainerAction : ScreenAction
    {
        public ContainerActionType ActionType { get; set; }
    }

    public class FunctionAction : ScreenAction
    {
        public ScreenFunction ChosenFunction { get; set; }
    }

    public class RecordAction : ScreenAction
    {
        public ScreenRecord ChosenRecord { get; set; }
        public ScreenFunction ChosenPopup { get; set; }
        /// <summary>
        /// Program leaves it at None.
        /// </summary>
        public RecordMarking Markierung { get; set; }
        /// <summary>
        /// Program always sets 1, since a console command picks a single record.
        /// </summary>
        public int RecordCount { get; set; }
    }

    public class SearchAction : ScreenFieldAction
    {
    }

    public class LookupAction : ScreenFieldAction
    {
    }

    public class DirectEditAction : ScreenFieldAction
    {
    }

    public class FieldHelpAction : ScreenFieldAction
    {
    }

    public class MessageAction : ScreenAction
    {
        public MessageAnswer Answer { get; set; }
    }

    public class LoadBinaryFileAction : ScreenAction
    {
        public string FileName { get; set; }
    }

    public class ImageHelpAction : ScreenAction
    {
        public ScreenImage ScreenImage { get; set; }
        /// <summary>
        /// Program passes the loaded image's pixel size, or Size.Empty when no image data has been
        /// loaded, together with Skalierung 1.
        /// </summary>
        public Size DisplaySize { get; set; }
        public double Skalierung { get; set; }
    }

    public class ExecuteCommandAction : ScreenAction
    {
        public string Command { get; set; }
    }

    public class ShowDesignerElementSettingsPageAction : ScreenAction
    {
        /// <summary>
        /// Zero-based position in the canvas's Fields list, as printed by PrintScreen.
        /// </summary>
        public int ScreenCanvasFieldIndex { get; set; }
    }

    public class CanvasHelpAction : ScreenAction
    {
        public ScreenCanvas ScreenCanvas { get; set; }
    }
}
