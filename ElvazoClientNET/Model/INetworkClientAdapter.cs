/*
 * Contract between the console client and a session implementation: the caller attaches handlers
 * to the events and then calls RunTerminalServerSession with prepared SessionData. Program
 * attaches every event through Subscribe and LoggedOn before the call, and treats a
 * LoginFailedException from it as a failed start.
 */
using System;
using ELVAZO.NetworkClient.Events;

namespace ELVAZO.NetworkClient.Model
{
    /// <summary>
    /// Eine Terminalserver-Sitzung, deren Ereignisse die Oberfläche beantwortet
    /// </summary>
    public interface INetworkClientAdapter
    {
        event EventHandler<InvalidCharSetEventArgs> InvalidCharSetEvent;
        event EventHandler<ContainerSizeRequestedEventArgs> ContainerSizeRequestedEvent;
        event EventHandler<RequestScreenEventArgs> RequestScreenEvent;
        event EventHandler<NetworkClientEventArgs> ShowStatusEvent;
        event EventHandler<NetworkClientEventArgs> LoggedOn;
        event EventHandler<NetworkClientEventArgs> ExecuteCommand;
        event EventHandler<NetworkClientEventArgs> ClearRememberedLogin;
        event EventHandler<NetworkClientEventArgs> PolicyReceived;
        event EventHandler<ReplaceVarsEventArgs> ReplaceVars;
        event EventHandler<NetworkClientEventArgs> FileDownloadStarted;
        event EventHandler<NetworkClientEventArgs> FileDownloadRecordReceived;
        event EventHandler<FileDownloadCompletedEventArgs> FileDownloadCompleted;
        event EventHandler<CreateShellLinkEventArgs> CreateShellLink;
        event EventHandler<BinaryFileLoadedEventArgs> BinaryFileLoaded;
        event EventHandler<BinaryFileRequestedEventArgs> BinaryFileRequested;

        /// <summary>
        /// Program calls it once, with ConfigClient and login data already set.
        /// </summary>
        void RunTerminalServerSession(SessionData sessionData);
    }
}
