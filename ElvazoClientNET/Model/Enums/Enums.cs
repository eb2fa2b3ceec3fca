/*
 * Enumerations shared by the protocol parser, the actions and the console client; ParseLine and
 * ParseLogin turn server text into MessageType, MessageButtons and ServerFeature values.
 */
namespace ELVAZO.NetworkClient.Model.Enums
{
    public enum MessageType
    {
        Information,
        Warning,
        Error
    }

    public enum MessageButtons
    {
        Ok,
        OkCancel,
        YesNo,
        YesNoCancel
    }

    public enum MessageAnswer
    {
        Ok,
        Cancel,
        Yes,
        No
    }

    public enum ServerFeature
    {
        FeaturePresentation
    }

    public enum ContainerActionType
    {
        Next,
        Previous
    }

    /// <summary>
    /// Markierung des gewählten Datensatzes
    /// </summary>
    public enum RecordMarking
    {
        None = 0,
        Marked = 1
    }
}
