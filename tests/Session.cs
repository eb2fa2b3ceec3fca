/*
 * Wraps one adapter session for the tests: a server thread plays a script over loopback TCP while
 * the adapter runs on the calling thread. The handlers record each raised event as a short text in
 * Shown. Screen and message events take their answer from Answers, one per event, so the delegates
 * passed in must match the events in number and order. After Run, Sent extracts the client's lines
 * from the server transcript.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using ELVAZO.NetworkClient.Model;
using ELVAZO.NetworkClient.Model.Actions;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ELVAZO.NetworkClient.Tests
{
    /// <summary>
    /// Eine Sitzung des Adapters gegen den Stand-in-Server (stubs/DucpServer) auf 127.0.0.1.
    /// Die Oberfläche beantwortet jede Anzeige mit der nächsten Antwort aus Answers.
    /// </summary>
    class Session
    {
        public readonly DUCPAdapter.DUCPAdapter Adapter = new DUCPAdapter.DUCPAdapter();
        /// <summary>
        /// Must match the credentials that Run passes to the server.
        /// </summary>
        public readonly SessionData Data = new SessionData { LoginUserId = "anna", LoginPassword = "geheim" };
        /// <summary>
        /// Dequeue throws on an empty queue, so an event beyond the given answers fails the
        /// session.
        /// </summary>
        public readonly Queue<Func<SessionData, ScreenAction>> Answers = new Queue<Func<SessionData, ScreenAction>>();
        public readonly List<string> Shown = new List<string>();
        /// <summary>
        /// Server transcript of the last Run, read by Sent.
        /// </summary>
        private string log;

        public Session(params Func<SessionData, ScreenAction>[] answers)
            : this(false, answers)
        {
        }

        /// <summary>
        /// programUserInterface: die Ereignisse beantwortet der Konsolen-Client (Program)
        /// </summary>
        public Session(bool programUserInterface, params Func<SessionData, ScreenAction>[] answers)
        {
            // LoggedOn is recorded in both modes.
            Adapter.LoggedOn += (s, e) => Shown.Add("LoggedOn");
            if (programUserInterface)
            {
                // The console client answers all events; the answers passed in are ignored and no
                // other handler is attached.
                Program.Subscribe(Adapter);
                return;
            }
            foreach (var answer in answers)
            {
                Answers.Enqueue(answer);
            }
            Adapter.RequestScreenEvent += (s, e) =>
            {
                // A pending message takes precedence over the mask, so message events are
                // recognisable by the MSG prefix.
                Shown.Add(e.SessionData.Message != null ? "MSG " + e.SessionData.Message.Text : "SCR " + e.SessionData.Screens.Last().MaskName);
                e.Action = Answers.Dequeue()(e.SessionData);
            };
            Adapter.ShowStatusEvent += (s, e) => Shown.Add("STA " + e.SessionData.Status);
            Adapter.PolicyReceived += (s, e) => Shown.Add("POL " + e.SessionData.Policy);
            Adapter.ExecuteCommand += (s, e) => Shown.Add("EXE " + e.SessionData.Command);
            Adapter.ClearRememberedLogin += (s, e) => Shown.Add("CRL");
            Adapter.FileDownloadStarted += (s, e) => Shown.Add("DLS " + e.SessionData.DownloadFileName);
            Adapter.FileDownloadRecordReceived += (s, e) => Shown.Add("DLR " + e.SessionData.DownloadRecord);
            Adapter.FileDownloadCompleted += (s, e) => Shown.Add("DLE " + e.FileDownloadParameter);
            Adapter.CreateShellLink += (s, e) => Shown.Add("LNK " + e.FileName);
            // Lists the characters 0x20 to 0x7F whose flag in AvailableCharSet is false.
            Adapter.InvalidCharSetEvent += (s, e) => Shown.Add("CHS " + new string(Enumerable.Range(0x20, 96).Where(c => !e.AvailableCharSet[c]).Select(c => (char)c).ToArray()));
            Adapter.ContainerSizeRequestedEvent += (s, e) => e.ContainerSize = 25;
            // %KEY% becomes the current record's key, or empty outside a record.
            Adapter.ReplaceVars += (s, e) => e.TargetString = e.SourceString.Replace("%KEY%", e.CurrentRecord == null ? "" : e.CurrentRecord.Key);
            Adapter.BinaryFileLoaded += (s, e) => Shown.Add("FIL " + e.FileName + " " + e.Data.Length);
            Adapter.BinaryFileRequested += (s, e) => e.BinaryStream = new MemoryStream(new byte[] { 1, 2, 3 });
        }

        /// <summary>
        /// Führt die Sitzung mit dem Serverskript aus; liefert, was der Server gesendet (">") und empfangen ("<") hat
        /// </summary>
        public string Run(string script, string features = "")
        {
            // Port 0 picks a free port, so sessions never compete for a fixed one.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Data.ConfigClient = new ConfigClient { Name = "test", ServerAddress = "127.0.0.1", Port = ((IPEndPoint)listener.LocalEndpoint).Port };
            StringWriter writer = new StringWriter();
            Thread server = new Thread(() => DucpServer.Program.Run(listener, "anna", "geheim", features, new StringReader(script), writer));
            server.Start();
            try
            {
                // Blocks until the session ends or throws.
                Adapter.RunTerminalServerSession(Data);
            }
            finally
            {
                // In finally so the transcript is captured even when the adapter throws, as on a
                // refused login; the server gets at most 10 s.
                server.Join(10000);
                log = writer.ToString();
            }
            return log;
        }

        /// <summary>
        /// Die Zeilen, die der Client nach der Anmeldung gesendet hat
        /// </summary>
        public string[] Sent
        {
            // Lines starting with "< " are those the server read from the client; the login line
            // is skipped, and the prefix and trailing CR are removed.
            get { return log.Split('\n').Where(l => l.StartsWith("< ") && !l.StartsWith("< LGI")).Select(l => l.Substring(2).TrimEnd('\r')).ToArray(); }
        }
    }
}
