/*
 * Event argument types through which the session asks the user interface for input or reports
 * results. Each carries the shared SessionData. Those with settable properties expect the handler
 * to fill them before returning, such as Action, ContainerSize, TargetString or BinaryStream,
 * while those with read-only properties only inform.
 */
using System;
using System.IO;
using ELVAZO.NetworkClient.Model;
using ELVAZO.NetworkClient.Model.Actions;

namespace ELVAZO.NetworkClient.Events
{
    public class NetworkClientEventArgs : EventArgs
    {
        public NetworkClientEventArgs(SessionData sessionData)
        {
            this.SessionData = sessionData;
        }

        public SessionData SessionData { get; private set; }
    }

    /// <summary>
    /// Die Oberfläche zeigt die letzte Maske oder die Meldung an und liefert die gewählte Aktion
    /// </summary>
    public class RequestScreenEventArgs : NetworkClientEventArgs
    {
        public RequestScreenEventArgs(SessionData sessionData)
            : base(sessionData)
        {
        }

        public bool CanRetrieveAdditionalData { get; set; }
        /// <summary>
        /// Set by the handler; Program fills it from the message answer when a message is pending,
        /// otherwise from the typed mask command.
        /// </summary>
        public ScreenAction Action { get; set; }
    }

    /// <summary>
    /// AvailableCharSet[zeichen] ist false für jedes Zeichen, das der Server nicht kennt
    /// </summary>
    public class InvalidCharSetEventArgs : NetworkClientEventArgs
    {
        public InvalidCharSetEventArgs(bool[] availableCharSet, SessionData sessionData)
            : base(sessionData)
        {
            this.AvailableCharSet = availableCharSet;
        }

        /// <summary>
        /// Indexed by character code; ToAction checks only codes below the array length, so
        /// characters beyond it pass.
        /// </summary>
        public bool[] AvailableCharSet { get; private set; }
    }

    public class ContainerSizeRequestedEventArgs : NetworkClientEventArgs
    {
        public ContainerSizeRequestedEventArgs(SessionData sessionData)
            : base(sessionData)
        {
        }

        /// <summary>
        /// Program answers with the console window height in lines.
        /// </summary>
        public int ContainerSize { get; set; }
    }

    /// <summary>
    /// Die Oberfläche ersetzt die Variablen in SourceString und liefert TargetString
    /// </summary>
    public class ReplaceVarsEventArgs : NetworkClientEventArgs
    {
        public ReplaceVarsEventArgs(SessionData sessionData)
            : base(sessionData)
        {
        }

        public string SourceString { get; set; }
        public string TargetString { get; set; }
        /// <summary>
        /// Must be set before the event is raised: Program's handler looks up each %NAME%
        /// placeholder among this mask's fields.
        /// </summary>
        public ScreenStructure CurrentScreen { get; set; }
        /// <summary>
        /// Only consulted for the KEY placeholder; when null, KEY is looked up as a field name like
        /// any other.
        /// </summary>
        public ScreenRecord CurrentRecord { get; set; }
    }

    public class FileDownloadCompletedEventArgs : NetworkClientEventArgs
    {
        public FileDownloadCompletedEventArgs(string fileDownloadParameter, SessionData sessionData)
            : base(sessionData)
        {
            this.FileDownloadParameter = fileDownloadParameter;
        }

        /// <summary>
        /// Taken from the first item of the DLE line.
        /// </summary>
        public string FileDownloadParameter { get; private set; }
    }

    public class CreateShellLinkEventArgs : NetworkClientEventArgs
    {
        public CreateShellLinkEventArgs(SessionData sessionData)
            : base(sessionData)
        {
        }

        /// <summary>
        /// Path of the link to create; Program writes a shell script to it.
        /// </summary>
        public string FileName { get; set; }
    }

    public class BinaryFileLoadedEventArgs : NetworkClientEventArgs
    {
        public BinaryFileLoadedEventArgs(string fileName, byte[] data, SessionData sessionData)
            : base(sessionData)
        {
            this.FileName = fileName;
            this.Data = data;
        }

        public string FileName { get; private set; }
        /// <summary>
        /// Raw file content; Program decodes it as an image when the name matches an image on the
        /// current mask, otherwise saves it.
        /// </summary>
        public byte[] Data { get; private set; }
    }

    /// <summary>
    /// Die Oberfläche liefert die angeforderte Datei als BinaryStream (null, wenn es sie nicht gibt)
    /// </summary>
    public class BinaryFileRequestedEventArgs : NetworkClientEventArgs
    {
        public BinaryFileRequestedEventArgs(string fileName, bool convert, SessionData sessionData)
            : base(sessionData)
        {
            this.FileName = fileName;
            this.Convert = convert;
        }

        public string FileName { get; private set; }
        public bool Convert { get; private set; }
        /// <summary>
        /// Program's handler leaves it null when the file does not exist.
        /// </summary>
        public Stream BinaryStream { get; set; }
    }
}
