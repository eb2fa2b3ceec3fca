using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using ELVAZO.NetworkClient.Exceptions;
using ELVAZO.NetworkClient.Model;
using System.Net.Sockets;
using System.IO;
using ELVAZO.NetworkClient.Model.Actions;
using ELVAZO.NetworkClient.Events;
using ELVAZO.NetworkClient.DUCPAdapter.ServerActions;
using System.Reflection;
using ELVAZO.NetworkClient.Model.Enums;
using System.Drawing;
using System.ComponentModel;
using System.Resources;
using System.Runtime.InteropServices;


namespace ELVAZO.NetworkClient.DUCPAdapter
{

    /// <summary>
    /// Adapter that runs one terminal-server session over a single TCP connection: it logs on, then
    /// reads carriage-return-terminated lines or length-prefixed binary blocks, turns each parsed
    /// server action into UI events, and writes the resulting answer lines back. A background
    /// watchdog thread watches the socket only while the UI is handling an action, because during
    /// that time the session thread is not blocked in a read and cannot see a dropped connection
    /// itself.
    /// </summary>
    public class DUCPAdapter : INetworkClientAdapter
    {

        #region Fields

        /// <summary>
        /// One logger per class, keyed by the declaring type. The "TIME ..." keys written through
        /// logger.Key mark the phases of each request and answer round trip.
        /// </summary>
        private static readonly IElvazoClientLog logger = ElvazoClientLogger.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Signature of a one-shot handler for the next answer from the server. It receives either
        /// a text line (with data null) or a binary payload (with the line null), plus the
        /// customData stored with it. It returns the server action to process next, or null to just
        /// keep reading.
        /// </summary>
        private delegate ServerAction AnswerCallbackDelegate(SessionData sessionData, object customData, string simpleLine, byte[] data);

        /// <summary>
        /// Answers queued ahead of time per server-action type, in first-in first-out order.
        /// DoServerAction sends the oldest queued list automatically the next time an action of
        /// that exact type arrives, instead of showing a screen.
        /// </summary>
        private Dictionary<Type, Queue<List<ServerAnswer>>> storedServerAnswers = new Dictionary<Type, Queue<List<ServerAnswer>>>();

        #region Antwortmodus

        /// <summary>
        /// Decides how the main loop treats incoming bytes. ScreenAnswer sends lines to
        /// ProtocolParser, SimpleLine hands the next line to answerCallback, and Binary reads a
        /// length line followed by raw bytes. Each callback mode is reset to ScreenAnswer after one
        /// use.
        /// </summary>
        private AnswerMode answerMode = AnswerMode.ScreenAnswer;

        /// <summary>
        /// In Binary mode, -1 means the length prefix has not been read yet. It is replaced by the
        /// parsed byte count once the first carriage return arrives.
        /// </summary>
        private long estimatedSize = -1;

        /// <summary>
        /// Handler invoked by the main loop for the next SimpleLine or Binary answer. It is set
        /// only through ChangeAnswerMode.
        /// </summary>
        private AnswerCallbackDelegate answerCallback = null;

        /// <summary>
        /// Opaque context passed back to answerCallback: the ScreenField for field help, or the
        /// file name for a binary load.
        /// </summary>
        private object customData = null;

        /// <summary>
        /// Copy of the most recent action handed to DoServerAction. The answer callbacks return it
        /// so that the same screen is processed and shown again after a help text or file has been
        /// handled.
        /// </summary>
        private ServerAction lastServerAction = null;

        #endregion 

        #endregion

        #region Events

        /// <summary>
        /// Raised with a 256-entry availability table after the server has sent back its character
        /// set.
        /// </summary>
        public event EventHandler<InvalidCharSetEventArgs> InvalidCharSetEvent;

        /// <summary>
        /// Raised when the server asks for a container size. The handler must fill in
        /// ContainerSize, which is sent back as at least three digits.
        /// </summary>
        public event EventHandler<ContainerSizeRequestedEventArgs> ContainerSizeRequestedEvent;

        /// <summary>
        /// The main UI hook. Handlers display the session's screens or message and report the
        /// user's choice through the Action property of the event args.
        /// </summary>
        public event EventHandler<RequestScreenEventArgs> RequestScreenEvent;

        public event EventHandler<NetworkClientEventArgs> ShowStatusEvent;

        public event EventHandler<NetworkClientEventArgs> LoggedOn;

        public event EventHandler<NetworkClientEventArgs> ExecuteCommand;

        public event EventHandler<NetworkClientEventArgs> ClearRememberedLogin;

        public event EventHandler<NetworkClientEventArgs> PolicyReceived;

        /// <summary>
        /// Raised to expand variables in an external application's command line. The handler must
        /// set TargetString, which is then used unconditionally.
        /// </summary>
        public event EventHandler<ReplaceVarsEventArgs> ReplaceVars;

        public event EventHandler<NetworkClientEventArgs> FileDownloadStarted;

        public event EventHandler<NetworkClientEventArgs> FileDownloadRecordReceived;

        public event EventHandler<FileDownloadCompletedEventArgs> FileDownloadCompleted;

        public event EventHandler<CreateShellLinkEventArgs> CreateShellLink;

        public event EventHandler<BinaryFileLoadedEventArgs> BinaryFileLoaded;

        /// <summary>
        /// Raised when the server requests a local file. The handler may supply a BinaryStream,
        /// which is then sent raw right after its answer line.
        /// </summary>
        public event EventHandler<BinaryFileRequestedEventArgs> BinaryFileRequested;    

        /// <summary>
        /// Der Background Thread für die Überwachung
        /// </summary>
        private Thread ducpThread = null;

        /// <summary>
        /// Zum stoppen des Watchdogs
        /// </summary>
        private ManualResetEventSlim watchdogStopper = new ManualResetEventSlim(false);

        /// <summary>
        /// Die Instanz von TcpClient
        /// </summary>
        private TcpClient tcpSocket = null;

        /// <summary>
        /// Setzt die Überwachung durch den Watchdog aus
        /// </summary>
        private bool suspendWatchDog = true;

        /// <summary>
        /// Fehlerzähler des Watchdogs
        /// </summary>
        private int watchDogErrorCount = 0;
        #endregion

        #region RunTerminalServerSession (Main loop)

        /// <summary>
        /// Blocking session loop, meant to run on its own thread until the server ends the session
        /// or the connection fails. Connection loss, whether from a read or from the watchdog, is
        /// reported to the user through RequestScreenEvent and then the method returns. Any other
        /// exception is rethrown after the watchdog has been stopped.
        /// </summary>
        public void RunTerminalServerSession(SessionData sessionData)
        {
            //wichtige Variablen
            NetworkStream nwStream = null;
            // Writes every request to the server. Its NewLine is set to a carriage return so that
            // WriteLine uses the same delimiter the reader splits on.
            StreamWriter sw = null;
            // Parser state that persists across lines. Its ElementStack lets
            // ProtocolParser.ParseLine build nested screen elements over several lines.
            ProtocolParserData data = null;
            // Collects the bytes of the line currently being received. It is replaced with a fresh
            // stream after every complete line.
            MemoryStream ms = null;
            // Set true after each send so that only the first byte of the next reply writes a
            // "TIME RECEIVING" marker.
            Boolean firstDataRead = false;

            //Den eigenene Thread ermitteln und merken
            ducpThread = Thread.CurrentThread;

            logger.Debug("Der Lizenzkey wird generiert...");

            // The key is computed before connecting, so a failure here surfaces as a plain
            // exception rather than a LoginFailedException.
            sessionData.LoginLicenseKey = GetLicenseKey();

            try
            {
                ms = new MemoryStream(2048);
                data = new ProtocolParserData();
                data.ElementStack = new Stack<ScreenElement>();

                try
                {
                    // Begin CMD=TIME
                    logger.Key("TIME CONNECTING");
                    logger.Debug("Die Verbindung wird hergestellt...");
                    // Every failure while creating the client, setting keepalive, connecting or
                    // starting the watchdog is wrapped in LoginFailedException by the catch below.
                    tcpSocket = new TcpClient();

                    //Die Anzahl der Bytes die in den Buffer der Keepalive-Details geschrieben wird.
                    int sizeOfUint = Marshal.SizeOf(typeof(uint));
                    // Keepalive settings are passed to the socket as three consecutive 32-bit
                    // values: on/off, idle time in milliseconds and retry interval in
                    // milliseconds. With these numbers the first probe goes out after 30 seconds
                    // of silence and is repeated every 2 seconds.
                    uint onOff = 1; //1 um Keepalive einzuschalten, sonst 0
                    uint keepAliveTime = 30000; //Wartezeit bis zum ersten Keepalive Datenpaket
                    uint keepAliveInterval = 2000; //Intervall des Keepalives

                    //Erstellen der Keepalive-Details
                    Byte[] keepAliveData = new Byte[sizeOfUint * 3];
                    // The values are copied in the order on/off, time, interval, at offsets 0, 4
                    // and 8 when a uint is 4 bytes. IOControl expects this order.
                    Array.Copy(BitConverter.GetBytes(onOff), 0, keepAliveData, 0, sizeOfUint);
                    Array.Copy(BitConverter.GetBytes(keepAliveTime), 0, keepAliveData, sizeOfUint, sizeOfUint);
                    Array.Copy(BitConverter.GetBytes(keepAliveInterval), 0, keepAliveData, sizeOfUint * 2, sizeOfUint);

                    //Setzen der KeepAlive Eigenschaften
                    tcpSocket.Client.IOControl(IOControlCode.KeepAliveValues, keepAliveData, null);
                    // Connect blocks until the connection is made or fails. The keepalive options
                    // were set on the same underlying socket beforehand.
                    tcpSocket.Connect(sessionData.ConfigClient.ServerAddress, sessionData.ConfigClient.Port);
                    nwStream = tcpSocket.GetStream();
                    // Encoding.Default is used for both writing and reading, so each character
                    // maps to the local default code page on both sides.
                    sw = new StreamWriter(nwStream, Encoding.Default);
                    sw.NewLine = "\r";

                    //Erstellen und starten des Watchdogs
                    Thread watchdogThread = new Thread(WatchDog)
                    {
                        Name = "WatchDog",
                        IsBackground = true
                    };
                    // The watchdog starts in suspended mode, since suspendWatchDog is initially
                    // true. It only checks the socket while DoServerAction runs.
                    watchdogThread.Start();
                }
                catch (Exception ex)
                {
                    throw new LoginFailedException("Fehler beim Verbindungsaufbau", ex);
                }

                logger.Debug("Die Logindaten werden gesendet...");
                logger.Key("TIME SEND_LOGIN");
                // The login request is the first line on the connection. Flush is needed because
                // StreamWriter buffers and the server would otherwise never see the request.
                sw.WriteLine(ProtocolParser.ComposeLogin(sessionData));
                sw.Flush();

                int currentByte = 0;
                Boolean doAbortCurrentByte = false;

                firstDataRead = true;

                do
                {
                    // The login reply is read one byte at a time up to the first carriage return
                    // (byte 13), which ends the line and is not stored.
                    currentByte = nwStream.ReadByte();

                    if (firstDataRead)
                    {
                        logger.Key("TIME RECEIVING_LOGIN");
                        firstDataRead = false;
                    }

                    if (currentByte == -1)
                    {
                        // ReadByte returns -1 when the server has closed the connection. Throwing
                        // IOException routes this to the connection-lost handling below.
                        throw new IOException("-1 wurde empfangen.");
                    }

                    if (currentByte == 13)
                    {
                        doAbortCurrentByte = true;
                    }
                    else
                    {
                        ms.WriteByte((Byte)currentByte);
                    }
                }
                while (!doAbortCurrentByte);

                // End CMD=TIME
                logger.Key("TIME RECEIVED_LOGIN");

                #region Serverdaten empfangen

                // GetBuffer returns the whole internal array, which may be longer than the data,
                // so only ms.Length bytes are decoded.
                string loginRespondDataEncode = System.Text.Encoding.Default.GetString(ms.GetBuffer(), 0, (int)ms.Length);
                // A fresh buffer is used for the session loop, so no login bytes carry over into
                // the first screen line.
                ms = new MemoryStream(2048);

                logger.Debug("Eine Rückmeldung wurde empfangen, die Antwortdaten werden geparst...");
                // ParseLogin fills sessionData from the reply and is expected to throw if the
                // login is rejected. In that case LoggedOn is not raised.
                ProtocolParser.ParseLogin(sessionData, loginRespondDataEncode);

                //LoginOk-Event auslösen
                LoggedOn(this, new NetworkClientEventArgs(sessionData));

                #endregion

                // Local action found by the current byte. It shadows the field of the same name,
                // which is updated only when an action is actually processed.
                ServerAction lastServerAction = null;
                firstDataRead = true;
                // Terminating is set by DoServerAction when the session ends. The check runs only
                // after a complete round trip, not in the middle of a line.
                while (!sessionData.Terminating)
                {
                    // This byte belongs to the current line in every mode, including the first
                    // digit of a binary length prefix.
                    int currentByte2 = nwStream.ReadByte();

                    if (currentByte2 == -1)
                    {
                        throw new IOException("-1 wurde empfangen.");
                    }

                    if (firstDataRead)
                    {
                        logger.Key("TIME RECEIVING");
                        firstDataRead = false;
                    }

                    if (answerMode == AnswerMode.Binary)
                    {
                        // An empty buffer in Binary mode means this is the first byte of the
                        // length prefix, so the mode switch is logged only once.
                        if (ms.Length == 0)
                        {
                            logger.Key("TIME RECEIVING_BINARY");
                            logger.Debug("Es wurde in den binären Empfangsmodus gewechselt.");
                        }

                        // In Binary mode the length line is buffered including its carriage
                        // return, which Convert.ToInt64 accepts as trailing white space.
                        ms.WriteByte((Byte)currentByte2);

                        // While estimatedSize is -1 this is still the length prefix. For example,
                        // the bytes "1024\r" parse to 1024, and then exactly 1024 raw bytes
                        // follow. These may themselves contain byte 13, which is why they are read
                        // by count rather than by delimiter.
                        if (estimatedSize == -1 && currentByte2 == 13)
                        {
                            estimatedSize = Convert.ToInt64(Encoding.Default.GetString(ms.GetBuffer(), 0, (int)ms.Length));
                            ms = new MemoryStream(2048);
                            logger.DebugFormat("Die Länge des Streams wurde ermittelt {0} Bytes.", estimatedSize);

                            MemoryStream binaryStream = new MemoryStream();
                            byte[] readBuffer = new byte[8192];
                            long remainingBytes = estimatedSize;
                            // The payload is read in chunks of at most 8192 bytes without reading
                            // past its end. For example, 20000 bytes arrive as reads capped at
                            // 8192, 8192 and 3616, assuming each read is filled.
                            while (remainingBytes > 0)
                            {
                                int bytesRead = nwStream.Read(readBuffer, 0, (int)Math.Min(readBuffer.Length, remainingBytes));

                                // Read returns 0 when the connection closes mid-payload. This is
                                // treated like end of stream, so a partial file is never passed to
                                // the callback.
                                if (bytesRead <= 0)
                                {
                                    throw new IOException("-1 wurde empfangen.");
                                }
                                binaryStream.Write(readBuffer, 0, bytesRead);
                                remainingBytes -= bytesRead;
                            }
                            byte[] streamData = binaryStream.ToArray();

                            //End CMD=TIME
                            logger.Key("TIME RECEIVED_BINARY");
                            logger.Debug("Die gesamte Länge des binären Datenstroms wurde empfangen. Die Callback-Routine wird augerufen...");
                            // The callback usually returns the action saved before the request,
                            // which makes the check below run DoServerAction again for that
                            // action.
                            lastServerAction = answerCallback(sessionData, customData, null, streamData);
                            // Binary mode covers exactly one payload. Setting estimatedSize back
                            // to -1 is left to the next ChangeAnswerMode call.
                            answerMode = AnswerMode.ScreenAnswer;
                        }
                    } 
                    else 
                    {
                        // In text modes a carriage return completes a line, and the delimiter is
                        // not stored in the buffer.
                        if (currentByte2 == 13)
                        {
                            String simpleLine = Encoding.Default.GetString(ms.GetBuffer(), 0, (int)ms.Length);

                            // In SimpleLine mode the whole line goes to the callback unparsed, and
                            // then ProtocolParser takes over again.
                            if (answerMode == AnswerMode.SimpleLine)
                            {
                                //End CMD=TIME
                                logger.Key("TIME RECEIVED");
                                logger.Debug("Eine einfache Textzeile wurde empfangen. Die Callback-Routine wird augerufen...");
                                lastServerAction = answerCallback(sessionData, customData, simpleLine, null);
                                answerMode = AnswerMode.ScreenAnswer;
                            }
                            else
                            {
                                // ParseLine returns null while a server message is still in
                                // progress. A non-null action means the server is now waiting for
                                // the client's answer.
                                lastServerAction = ProtocolParser.ParseLine(sessionData, data, simpleLine);
                            }

                            ms = new MemoryStream(2048);
                        }
                        else
                        {
                            ms.WriteByte((Byte)currentByte2);
                        }
                    }

                    if (lastServerAction != null)
                    {
                        logger.Debug("Es wurden Serveraktionen empfangen, welche nun ausgelöst werden...");
                        // The field copy is what RetrieveLastServerAction returns, so a later help
                        // or file callback can process this action again.
                        this.lastServerAction = lastServerAction;

                        //End CMD=TIME
                        logger.Key("TIME RECEIVED");
                        // Lifting the suspension lets the watchdog monitor the socket while
                        // DoServerAction may wait a long time for user input. It is suspended
                        // again before this thread goes back to blocking reads.
                        suspendWatchDog = false;
                        var answers = DoServerAction(sessionData, lastServerAction);
                        logger.DebugFormat("Es wurden {0} Zeile(n) Antwortdaten generiert, diese werden nun gesendet...", answers.Count);
                        suspendWatchDog = true;

                        logger.Key("TIME SEND");
                        foreach (var answer in answers)
                        {
                            // Each answer is flushed on its own so that a binary payload always
                            // follows its own header line on the wire.
                            string writeLine = ProtocolParser.ComposeAnswer(answer);
                            sw.Write(writeLine);
                            sw.Flush();

                            if (answer is BinaryServerAnswer)
                            {
                                var answerBin = answer as BinaryServerAnswer;
                                if (answerBin.BinaryStream != null)
                                {
                                    // The provided stream is copied raw to the network stream
                                    // right after its header and then closed. The header already
                                    // carries the length that BinaryFileRequested took from the
                                    // stream.
                                    answerBin.BinaryStream.CopyTo(nwStream);
                                    answerBin.BinaryStream.Close();
                                }
                            }
                        }
                        if (answers.Count > 0)
                        {
                            sw.Flush();
                        }

                        logger.Key("TIME WAIT_FOR_ANSWER");
                        firstDataRead = true;

                        // Clearing the local action means the next action is processed only after
                        // the server has sent a complete new one.
                        lastServerAction = null;
                    }
                }
            }
            catch (IOException ex)
            {
                // Stopping the watchdog first prevents it from aborting this thread while the
                // error message is shown.
                watchdogStopper.Set();

                logger.DebugException(ex, "Die Verbindung zum Server wurde unterbrochen. Der Client wird beendet.");

                sessionData.Message = new ScreenMessage();
                sessionData.Message.Text = "Die Verbindung zum Server wurde unterbrochen. Der Client wird beendet.";
                sessionData.Message.MessageType = ELVAZO.NetworkClient.Model.Enums.MessageType.Error;
                sessionData.Message.Buttons = ELVAZO.NetworkClient.Model.Enums.MessageButtons.Ok;

                // The error is shown as a message screen and the method returns normally, so
                // callers see a lost connection as the end of the session.
                RequestScreenEvent(this, new RequestScreenEventArgs(sessionData));
                return;
            }           
            catch (ThreadAbortException tex)
            {
                //Sind wir hier rein gekommen, weil unser Watchdog den Thread abgebrochen hat?
                if (tex.ExceptionState is WatchDogNotifyObject)
                {
                    watchdogStopper.Set();
                    // Without ResetAbort, the ThreadAbortException would be raised again at the
                    // end of this catch block and the message screen below would be cut short.
                    Thread.ResetAbort();


                    logger.DebugException(tex, "Der Überwachungsjob hat festgestellt, dass die Verbindung zum Server unterbrochen wurde. Der Client wird beendet.");

                    sessionData.Message = new ScreenMessage();
                    sessionData.Message.Text = "Der Überwachungsjob hat festgestellt, dass die Verbindung zum Server unterbrochen wurde. Der Client wird beendet.";
                    sessionData.Message.MessageType = ELVAZO.NetworkClient.Model.Enums.MessageType.Error;
                    sessionData.Message.Buttons = ELVAZO.NetworkClient.Model.Enums.MessageButtons.Ok;

                    RequestScreenEvent(this, new RequestScreenEventArgs(sessionData));
                    return;
                }
                else
                {
                    // Other thread aborts pass through unchanged. The catch-all below does not see
                    // them, but the finally block still runs.
                    throw;
                }
            }          
            catch
            {
                // Every other failure, including LoginFailedException and parser errors, stops the
                // watchdog before being rethrown.
                watchdogStopper.Set();

                //Exceptions weiterreichen
                logger.DebugFormat("Bei der Verarbeitung ist ein Fehler aufgetreten. Diese wird nun weitergereicht. :(");
                throw;
            }
            finally
            {
                // Set is repeated here so that the watchdog ends on every exit path, including a
                // normal end of session. Setting it more than once has no further effect.
                watchdogStopper.Set();

                // The stream comes from tcpSocket, and closing it is relied on to end the
                // connection. The client is closed directly only when the stream was never
                // obtained, for example when Connect failed.
                if (nwStream != null)
                {
                    nwStream.Close();
                    nwStream = null;
                }
                else if (tcpSocket != null)
                {
                    tcpSocket.Close();
                }
            }
        }

        #endregion

        #region DoServerAction

        /// <summary>
        /// Turns one server action into the list of lines to send back. Screen-type actions show
        /// the UI through RequestScreenEvent and repeat until the user produces a non-empty answer.
        /// The other action types raise their event and may add a fixed reply. An empty result
        /// means nothing is sent and the loop just keeps reading.
        /// </summary>
        private List<ServerAnswer> DoServerAction(SessionData sessionData, ServerAction serverAction)
        {
            logger.DebugFormat("Der Server hat folgende Aktion ausgelöst: {0}", serverAction);
            List<ServerAnswer> answers = new List<ServerAnswer>();

            //Lokale gespeicherte und von der vorherigen Eingabe ausgelöste Aktionen erstellen
            List<ServerAnswer> scheduledAnswers = RetrieveScheduledServerAnswers(serverAction.GetType());
            if (scheduledAnswers.Count > 0)
            {
                logger.DebugFormat("Für diesen Aktionstyp wurde eine automatische Serverantwort definiert. Diese wird jetzt gesendet...");
                answers.AddRange(ProtocolParser.ComposeFields(sessionData));
                answers.AddRange(scheduledAnswers);
            }
            else
            {
                // An empty menu screen is pushed so that the UI has something to display. The user
                // can only leave with Exit, and that choice is answered with the same line a "No"
                // message answer produces.
                if (serverAction is MenuProgramNotSupportedServerAction)
                {
                    ScreenStructureMenu screenMenu = new ScreenStructureMenu();
                    screenMenu.Position = new Position(0, 0, 0, 0);
                    sessionData.Screens.Add(screenMenu);

                    RequestScreenEventArgs r;
                    do
                    {
                        r = new RequestScreenEventArgs(sessionData);
                        r.CanRetrieveAdditionalData = true;
                        RequestScreenEvent(this, r);

                        if (r.Action is ExitAction)
                        {
                            break;
                        }
                        else
                        {
                            logger.DebugFormat("Nur Exit wird aktzeptiert...");
                        }
                    }
                    while (true);

                    var action = new MessageAction();
                    action.Answer = MessageAnswer.No;
                    answers.AddRange(ComposeScreenAnswer(sessionData, action));
                }

                // Before showing a screen, presentation settings may first have to be requested
                // from the server. A non-empty answer list here means this round sends the request
                // and skips the screen.
                if (serverAction is RequestScreenServerAction || serverAction is ConfigLoadedServerAction)
                {
                    if (sessionData.IsFeatureSupported(ServerFeature.FeaturePresentation))
                    {
                        // The global configuration is requested first, with empty parameters. Only
                        // once it exists is the last screen's mask-specific configuration
                        // requested, using its program and mask name.
                        if (sessionData.ConfigClient.PresentationConfig == null)
                        {
                            sessionData.ConfigClient.PresentationConfig = new ConfigPresentation();
                            answers.Add(new ServerAnswer("CCG", "", "", "", ""));
                        } 
                        else if (sessionData.Screens.Count>0 && sessionData.Screens.Last().MaskPresentationConfig == null)
                        {
                            sessionData.Screens.Last().MaskPresentationConfig = new ConfigPresentationMask();
                            ScreenStructure s = sessionData.Screens.Last();
                            answers.Add(new ServerAnswer("CCG", s.ProgramName, s.MaskName, "", ""));
                        }
                    }

                    //Present the new User Interface
                    if (answers.Count == 0)
                    {
                        RequestScreenEventArgs r;
                        do
                        {
                            r = new RequestScreenEventArgs(sessionData);
                            r.CanRetrieveAdditionalData = true;
                            RequestScreenEvent(this, r);

                            // An external application can be chosen either as a record's popup or
                            // as a function. Both paths lead to the same command handling below.
                            ScreenFunctionExternalApp app = null;
                            if (r.Action is RecordAction)
                            {
                                RecordAction recordAction = r.Action as RecordAction;
                                if (recordAction.ChosenPopup is ScreenFunctionExternalApp)
                                {
                                    app = recordAction.ChosenPopup as ScreenFunctionExternalApp;
                                }
                            }

                            if (r.Action is FunctionAction)
                            {
                                FunctionAction functionAction = r.Action as FunctionAction;
                                if (functionAction.ChosenFunction is ScreenFunctionExternalApp)
                                {
                                    app = functionAction.ChosenFunction as ScreenFunctionExternalApp;
                                }
                            }

                            if (app != null)
                            {
                                ReplaceVarsEventArgs evr = new ReplaceVarsEventArgs(sessionData);
                                evr.SourceString = app.CommandLine;
                                evr.CurrentScreen = sessionData.Screens.LastOrDefault();
                                if (r.Action is RecordAction)
                                {
                                    evr.CurrentRecord = ((RecordAction)r.Action).ChosenRecord;
                                }
                                ReplaceVars(this, evr);

                                // A command line starting with "SERVER " (checked without regard
                                // to case) is sent to the server minus those 7 characters. For
                                // example, "server RUN X" becomes "RUN X". Anything else runs
                                // locally and the screen is shown again.
                                if (evr.TargetString.ToUpper().StartsWith("SERVER "))
                                {
                                    answers.Add(new ServerAnswer("EXC", evr.TargetString.Substring(7)));
                                    break;
                                }
                                else
                                {
                                    sessionData.Command = evr.TargetString;
                                    ExecuteCommand(this, new NetworkClientEventArgs(sessionData));
                                }
                            }
                            else
                            {
                                // When ComposeScreenAnswer returns nothing, for example after a
                                // local command, help or a refused exit, the same screen is simply
                                // displayed again.
                                answers.AddRange(ComposeScreenAnswer(r.SessionData, r.Action));

                                if (answers.Count > 0)
                                {
                                    break;
                                }
                                else
                                {
                                    logger.DebugFormat("Keine gültige Serverantwort, die Bildschirmanzeige wird wiederholt...");
                                }
                            }
                        }
                        while (true);
                    }
                }
            }

            //Present the new Messeagebox
            if (serverAction is RequestMessageboxServerAction)
            {
                var r = new RequestScreenEventArgs(sessionData);
                r.CanRetrieveAdditionalData = false;
                RequestScreenEvent(this, r);
                answers.AddRange(ComposeScreenAnswer(r.SessionData, r.Action));
            }

            if (serverAction is ShowStatusServerAction)
            {
                NetworkClientEventArgs r = new NetworkClientEventArgs(sessionData);
                ShowStatusEvent(this, r);
            }

            if (serverAction is CharSetRequestedServerAction)
            {
                // The reply lists every character code from 0x20 to 0xFF in order, 224 characters,
                // so the server can echo back which ones survive its conversion.
                StringBuilder charsetBuilder = new StringBuilder(224);
                for (short x = 0x20; x < 256; x++)
                {
                    charsetBuilder.Append((char)x);
                }
                answers.Add(new ServerAnswer(charsetBuilder.ToString()));
            }

            if (serverAction is CharSetReceivedServerAction)
            {
                CharSetReceivedServerAction charsetReceivedServerAction = serverAction as CharSetReceivedServerAction;

                bool[] availabeCharSet = new bool[256];
                // The echoed string is converted back to bytes in the local default code page. It
                // must hold at least 224 bytes, otherwise indexing below throws.
                byte[] serverCharSet = Encoding.Default.GetBytes(charsetReceivedServerAction.ServerCharSet);

                for (short x = 0x20; x < 256; x++)
                {
                    if (x > 0x1F)
                    {
                        // The byte at position x - 0x20 is compared with x. For example, position
                        // 0 must be 0x20, and a code counts as available only when it came back
                        // unchanged.
                        Byte z = serverCharSet[x - 0x20];
                        if (z == x)
                        {
                            availabeCharSet[x] = true;
                        }
                    }
                }
                // Line feed and carriage return lie outside the tested range and are always marked
                // as available.
                availabeCharSet[0x0A] = true;
                availabeCharSet[0x0D] = true;

                InvalidCharSetEvent(this, new InvalidCharSetEventArgs(availabeCharSet, sessionData));
            }

            if (serverAction is CTSRequestedAction)
            {
                logger.Key("TIME CTS_START");
                ContainerSizeRequestedEventArgs containerSizeArgs = new ContainerSizeRequestedEventArgs(sessionData);
                ContainerSizeRequestedEvent(this, containerSizeArgs);
                logger.Key("TIME CTS_END");

                // The size is formatted with at least three digits. For example, 7 becomes "007"
                // and 1234 stays "1234".
                answers.Add(new ServerAnswer(containerSizeArgs.ContainerSize.ToString("000")));
            }

            if (serverAction is ExecuteCommandServerAction)
            {
                NetworkClientEventArgs cargs = new NetworkClientEventArgs(sessionData);
                ExecuteCommand(this, cargs);
            }

            if (serverAction is ClearRememberedLoginServerAction)
            {
                NetworkClientEventArgs cargs = new NetworkClientEventArgs(sessionData);
                ClearRememberedLogin(this, cargs);
            }

            if (serverAction is FileDownloadStartedServerAction)
            {
                NetworkClientEventArgs cargs = new NetworkClientEventArgs(sessionData);
                FileDownloadStarted(this, cargs);
            }

            if (serverAction is FileDownloadRecordReceivedServerAction)
            {
                NetworkClientEventArgs cargs = new NetworkClientEventArgs(sessionData);
                FileDownloadRecordReceived(this, cargs);
            }

            if (serverAction is FileDownloadCompletedServerAction)
            {
                FileDownloadCompletedEventArgs cargs = new FileDownloadCompletedEventArgs((serverAction as FileDownloadCompletedServerAction).FileDownloadParameter, sessionData);
                FileDownloadCompleted(this, cargs);
            }

            if (serverAction is PolicyReceivedServerAction)
            {
                NetworkClientEventArgs cargs = new NetworkClientEventArgs(sessionData);
                PolicyReceived(this, cargs);
            }

            if (serverAction is BinaryFileRequestedAction)
            {
                var bfr = serverAction as BinaryFileRequestedAction;
                BinaryFileRequestedEventArgs args = new BinaryFileRequestedEventArgs(bfr.FileName, bfr.Convert, sessionData);
                BinaryFileRequested(this, args);
                // If the handler supplied no stream, a length of 0 and a null stream are sent, and
                // the main loop then writes only the header.
                answers.Add(new BinaryServerAnswer(args.BinaryStream != null ? args.BinaryStream.Length : 0, args.BinaryStream));
            }

            if (serverAction is ShellLinkServerAction)
            {
                CreateShellLinkEventArgs cargs = new CreateShellLinkEventArgs(sessionData);
                cargs.FileName = (serverAction as ShellLinkServerAction).FileName;
                CreateShellLink(this, cargs);
            }

            if (serverAction is CanvasFieldRequestedAction)
            {
                var a = serverAction as CanvasFieldRequestedAction;
                // Only the canvas field at the requested index is composed and sent back.
                answers.Add(ProtocolParser.ComposeCanvasFields(sessionData, a.Index));
            }

            if (serverAction is SessionEndServerAction)
            {
                //Es wurde ein Exit-Signal empfangen > Die Verbindung kann getrennt werden
                sessionData.Screens.Clear();
                // The screens are cleared and no answer is added, so after this round the main
                // loop's Terminating check ends the session.
                sessionData.Terminating = true;
                //Keine weitere Rückmeldung zum Server notwenig
            }

            return answers;
        }

        #endregion

        #region Antwortmodus

        /// <summary>
        /// Arms the main loop for one special answer. All four fields must be set together, because
        /// the loop reads answerMode and estimatedSize and then calls answerCallback with
        /// customData.
        /// </summary>
        private void ChangeAnswerMode(AnswerCallbackDelegate answerCallback, object customData, AnswerMode answerMode, long estimatedSize)
        {
            this.answerCallback = answerCallback;
            this.customData = customData;
            this.answerMode = answerMode;
            this.estimatedSize = estimatedSize;
        }

        /// <summary>
        /// Gives the answer callbacks the action that triggered the request, so that returning it
        /// makes the main loop process the same action again.
        /// </summary>
        private ServerAction RetrieveLastServerAction()
        {
            logger.Debug("Die letzte Server-Aktion wurde angerufen.");
            return (lastServerAction);
        }

        #endregion

        #region ServerAktionen > AntwortZusammenstellen

        /// <summary>
        /// Maps one user action to protocol answer lines. Most actions send settings and current
        /// field values before their own command line. Some actions only show a local message and
        /// return an empty list, which makes DoServerAction show the screen again. An unknown
        /// action type throws RemoteProcessException.
        /// </summary>
        private List<ServerAnswer> ComposeScreenAnswer(SessionData sessionData, ScreenAction screenAction)
        {
            logger.DebugFormat("Die Antwortdaten werden für folgende Aktion zusammengestellt: {0}", screenAction);
            List<ServerAnswer> answers = new List<ServerAnswer>();

            if (screenAction is ExitAction)
            {
                var exit = screenAction as ExitAction;
                // On system shutdown the exit is sent even if the current screen cannot be closed.
                if (exit.SystemIsShuttingdown)
                {
                    //Das System wird heruntergefahren
                    answers.AddRange(ProtocolParser.ComposeSettings(sessionData));
                    answers.Add(new ServerAnswer("FKT", "EXSD"));
                }
                else
                {
                    ScreenStructure currentScreen = sessionData.Screens.LastOrDefault();
                    // When the last screen may not be closed, a warning is shown and nothing is
                    // sent. The message is cleared afterwards so that it does not appear on the
                    // next screen.
                    if (currentScreen != null && !currentScreen.CanClose)
                    {
                        logger.DebugFormat("Dieses Fenster darf nicht geschlossen werden. Das CanClose-Flag wurde entfernt.");
                        sessionData.Message = new ScreenMessage();
                        sessionData.Message.Text = "Dieses Fenster kann nicht geschlossen werden. Bitte setzen Sie die Verarbeitung mit EINGABE oder einer anderen Funktion fort.";
                        sessionData.Message.MessageType = ELVAZO.NetworkClient.Model.Enums.MessageType.Warning;
                        sessionData.Message.Buttons = ELVAZO.NetworkClient.Model.Enums.MessageButtons.Ok;

                        RequestScreenEventArgs r2 = new RequestScreenEventArgs(sessionData);
                        RequestScreenEvent(this, r2);
                        sessionData.Message = null;
                    }
                    else
                    {
                        //normale Exit-Anforderung
                        answers.AddRange(ProtocolParser.ComposeSettings(sessionData));
                        answers.Add(new ServerAnswer("FKT", "EXIT"));
                    }
                }
            }
            else if (screenAction is EnterAction)
            {
                answers.AddRange(ProtocolParser.ComposeSettings(sessionData));
                answers.AddRange(ProtocolParser.ComposeFields(sessionData));
                answers.Add(new ServerAnswer("FKT", "0000"));
            }
            else if (screenAction is ContainerAction)
            {
                answers.AddRange(ProtocolParser.ComposeSettings(sessionData));
                answers.AddRange(ProtocolParser.ComposeFields(sessionData));
                var ca = (screenAction as ContainerAction);
                // Other ActionType values send only settings and fields, with no command line.
                switch (ca.ActionType)
                {
                    case ContainerActionType.Next:
                        answers.Add(new ServerAnswer("FKT", "NEXT"));
                        break;
                    case ContainerActionType.Previous:
                        answers.Add(new ServerAnswer("FKT", "PREV"));
                        break;
                }
            }
            else if (screenAction is FunctionAction)
            {
                FunctionAction functionAction = screenAction as FunctionAction;
                answers.AddRange(ProtocolParser.ComposeSettings(sessionData));
                answers.AddRange(ProtocolParser.ComposeFields(sessionData));
                // Additional functions go out under a different command from standard functions,
                // both using the function's Name.
                if (functionAction.ChosenFunction is ScreenFunctionAdditional)
                {
                    answers.Add(new ServerAnswer("ADP", functionAction.ChosenFunction.Name));
                }
                else
                {
                    answers.Add(new ServerAnswer("FKT", functionAction.ChosenFunction.Name));
                }
            }
            else if (screenAction is RecordAction)
            {
                answers.AddRange(ProtocolParser.ComposeSettings(sessionData));
                RecordAction recordAction = screenAction as RecordAction;
                answers.AddRange(ProtocolParser.ComposeFields(sessionData));
                // The record line carries the record key, the popup name, the Markierung value as
                // an integer, and the record count.
                answers.Add(new ServerAnswer("REC", recordAction.ChosenRecord.Key, recordAction.ChosenPopup.Name, ((Int32)recordAction.Markierung).ToString(), recordAction.RecordCount.ToString()));

                // A popup whose text has no "°" becomes the default popup of the container that
                // FindScreenElement finds on the current screen. Popups with "°" never become the
                // default.
                if (!recordAction.ChosenPopup.Text.Contains("°"))
                {
                    ScreenContainer screenContainer = sessionData.Screens.Last().Elements.FindScreenElement(x => x is ScreenContainer) as ScreenContainer;
                    screenContainer.DefaultPopup = recordAction.ChosenPopup;
                }
            }
            else if (screenAction is SearchAction)
            {
                SearchAction searchAction = screenAction as SearchAction;
                // Search and lookup send only the field values and the field name, without the
                // settings lines.
                answers.AddRange(ProtocolParser.ComposeFields(sessionData));
                answers.Add(new ServerAnswer("SRC", searchAction.ScreenField.Name));
            }
            else if (screenAction is LookupAction)
            {
                LookupAction lookupAction = (ELVAZO.NetworkClient.Model.Actions.LookupAction)screenAction;
                answers.AddRange(ProtocolParser.ComposeFields(sessionData));
                answers.Add(new ServerAnswer("SRI", lookupAction.ScreenField.Name));
            }
            else if (screenAction is DirectEditAction)
            {
                DirectEditAction directEditAction = screenAction as DirectEditAction;
                answers.AddRange(ProtocolParser.ComposeFields(sessionData));
                answers.Add(new ServerAnswer("SRI", directEditAction.ScreenField.Name));

                //Dem Server mitteilen, dass eine zusätzlich auszulösende Aktion ausgelöst wurde
                List<ServerAnswer> serverAnswers = new List<ServerAnswer>();
                serverAnswers.Add(new ServerAnswer("SRI", directEditAction.ScreenField.Name));
                // The same line is queued to be sent automatically at the next
                // RequestScreenServerAction, so the server receives it again together with the
                // fields instead of the user seeing that screen.
                StoreScheduledServerAnswers(serverAnswers, typeof(RequestScreenServerAction));
            }
            else if (screenAction is FieldHelpAction)
            {
                FieldHelpAction fieldHelpAction = screenAction as FieldHelpAction;
                answers.Add(new ServerAnswer("HLP", fieldHelpAction.ScreenField.Name));
                // The server answers HLP with a single text line, so the next line is routed to
                // HelpAnswerReceived together with the field.
                ChangeAnswerMode(HelpAnswerReceived, fieldHelpAction.ScreenField, AnswerMode.SimpleLine, 0);
            }
            else if (screenAction is MessageAction)
            {
                MessageAction messageAction = screenAction as MessageAction;
                switch (messageAction.Answer)
                {
                    case MessageAnswer.No:
                        answers.Add(new ServerAnswer("NO"));
                        break;
                    case MessageAnswer.Yes:
                        answers.Add(new ServerAnswer("YES"));
                        break;
                    case MessageAnswer.Ok:
                        answers.Add(new ServerAnswer("OK"));
                        break;
                    default:
                        answers.Add(new ServerAnswer("CAN"));
                        break;
                }
                sessionData.Message = null;
            }
            else if (screenAction is LoadBinaryFileAction)
            {
                LoadBinaryFileAction binaryFileAction = screenAction as LoadBinaryFileAction;
                answers.Add(new ServerAnswer("FIL", binaryFileAction.FileName));
                // The -1 size makes the main loop read a carriage-return-terminated length before
                // the raw file bytes, which are then handed to BinaryFileReceived.
                ChangeAnswerMode(BinaryFileReceived, binaryFileAction.FileName, AnswerMode.Binary, -1);
            }
            else if (screenAction is ImageHelpAction)
            {
                ImageHelpAction imageHelpAction = screenAction as ImageHelpAction;
                ScreenStructure currentScreen = sessionData.Screens.Last();
                String bildgroesse = "?";
                String anzeigegroesse = "0x0";
                String skalierung = "-";
                // Without image data the placeholder values "?", "0x0" and "-" are shown. The
                // scale factor is shown as a percentage by multiplying it by 100.
                if (imageHelpAction.ScreenImage.Image.Data != null)
                {
                    bildgroesse = imageHelpAction.ScreenImage.Image.Data.Width + "x" + imageHelpAction.ScreenImage.Image.Data.Height;
                    anzeigegroesse = imageHelpAction.DisplaySize.Width + "x" + imageHelpAction.DisplaySize.Height;
                    skalierung = (imageHelpAction.Skalierung * 100) + "%";
                }

                sessionData.Message = new ScreenMessage();
                sessionData.Message.Title = "Hilfe für Bild " + imageHelpAction.ScreenImage.Name;
                sessionData.Message.HeadingLine = imageHelpAction.ScreenImage.Name;
                sessionData.Message.Text = "Bild: " + imageHelpAction.ScreenImage.Name + Environment.NewLine +
                    "Speicherort: " + (imageHelpAction.ScreenImage.IfsImage ? "Server (IFS)" : "Netzwerk (Multimedia)") + Environment.NewLine +
                    "Bildgrösse: " + bildgroesse + Environment.NewLine +
                    "Anzeigegrösse: " + anzeigegroesse + Environment.NewLine +
                    "Skalierung: " + skalierung;
                sessionData.Message.Buttons = ELVAZO.NetworkClient.Model.Enums.MessageButtons.Ok;
                sessionData.Message.MessageType = ELVAZO.NetworkClient.Model.Enums.MessageType.Information;

                // "%23" is the URL-encoded '#', so the first link points at the mask section of
                // the program's help page and the second at the program help itself.
                string link1 = "http://" + sessionData.ConfigClient.ServerAddress + "/welcome.html?PgmHelp?" + currentScreen.ProgramName;
                string link2 = link1 + "%23" + currentScreen.MaskName;
                sessionData.Message.Link = "<a href=\"" + link2 + "\">Hilfe zu dieser Eingabemaske</a>" + Environment.NewLine +
                    "<a href=\"" + link1 + "\">Hilfe zu diesem Programm</a>" + Environment.NewLine;

                RequestScreenEventArgs r = new RequestScreenEventArgs(sessionData);
                RequestScreenEvent(this, r);
                // The help is purely local, no answer is added, and the caller shows the screen
                // again.
                sessionData.Message = null;
            }

            else if (screenAction is ExecuteCommandAction)
            {
                ExecuteCommandAction executeCommandAction = screenAction as ExecuteCommandAction;
                sessionData.Command = executeCommandAction.Command;
                NetworkClientEventArgs cargs = new NetworkClientEventArgs(sessionData);
                ExecuteCommand(this, cargs);
            }
            else if (screenAction is ShowDesignerElementSettingsPageAction)
            {
                var settingsAction = screenAction as ShowDesignerElementSettingsPageAction;
                // The canvas field index is sent with at least three digits. For example, 5
                // becomes "005".
                answers.Add(new ServerAnswer("CES", settingsAction.ScreenCanvasFieldIndex.ToString("000")));
            }
            else if (screenAction is CanvasHelpAction)
            {
                var action = screenAction as CanvasHelpAction;

                ScreenStructure currentScreen = sessionData.Screens.Last();

                // Zeige die Hilfe nochmals an
                sessionData.Message = new ScreenMessage();
                sessionData.Message.Title = "Hilfe zum Designer";
                sessionData.Message.HeadingLine = "Anzeigebereich";
                sessionData.Message.Text =
                      "Maximale Anzahl Zeilen: " + action.ScreenCanvas.Rows + Environment.NewLine +
                      "Maximale Anzahl Spalten: " + action.ScreenCanvas.Columns + Environment.NewLine +
                      "Anzahl Elemente: " + action.ScreenCanvas.Fields.Where(x => x.Deleted == false).Count();
                sessionData.Message.Buttons = ELVAZO.NetworkClient.Model.Enums.MessageButtons.Ok;
                sessionData.Message.MessageType = ELVAZO.NetworkClient.Model.Enums.MessageType.Information;

                string link1 = "http://" + sessionData.ConfigClient.ServerAddress + "/welcome.html?PgmHelp?" + currentScreen.ProgramName;
                string link2 = link1 + "%23" + currentScreen.MaskName;
                sessionData.Message.Link = "<a href=\"" + link2 + "\">Hilfe zu dieser Eingabemaske</a>" + Environment.NewLine +
                    "<a href=\"" + link1 + "\">Hilfe zu diesem Programm</a>" + Environment.NewLine;

                RequestScreenEventArgs r = new RequestScreenEventArgs(sessionData);
                RequestScreenEvent(this, r);
                sessionData.Message = null;
            }
            else
            {
                // Any action type not handled above ends processing with an exception, which the
                // session loop rethrows.
                throw new RemoteProcessException(string.Format("Unbekannte Action {0}", screenAction));
            }
            return answers;
        }

        #endregion

        #region Antwort-Callbacks

        /// <summary>
        /// SimpleLine callback for field help. The line is shown as the message text with links to
        /// the program and mask help. Returning the saved action makes the main loop display the
        /// screen the help was requested from again.
        /// </summary>
        private ServerAction HelpAnswerReceived(SessionData sessionData, object customData, string simpleLine, byte[] binaryData)
        {
            // customData must be the ScreenField passed in by ChangeAnswerMode for
            // FieldHelpAction.
            ScreenField f = customData as ScreenField;

            logger.ClientFormat("Der Feldhilfetext für das Feld {0} wurde empfangen und wird nun angezeigt...",f.Name);

            ScreenStructure screen = sessionData.Screens.Last();
            sessionData.Message = new ScreenMessage();
            sessionData.Message.Title = "Hilfe für Feld " + f.Name;
            sessionData.Message.HeadingLine = f.Description;
            sessionData.Message.Text = simpleLine;
            sessionData.Message.Buttons = ELVAZO.NetworkClient.Model.Enums.MessageButtons.Ok;
            sessionData.Message.MessageType = ELVAZO.NetworkClient.Model.Enums.MessageType.Information;

            string link1 = "http://" + sessionData.ConfigClient.ServerAddress + "/welcome.html?PgmHelp?" + screen.ProgramName;
            string link2 = link1 + "%23" + screen.MaskName;
            sessionData.Message.Link = "<a href=\"" + link2 + "\">Hilfe zu dieser Eingabemaske</a>" + Environment.NewLine +
                "<a href=\"" + link1 + "\">Hilfe zu diesem Programm</a>" + Environment.NewLine;

            RequestScreenEventArgs r = new RequestScreenEventArgs(sessionData);
            RequestScreenEvent(this, r);
            
            // The message is cleared after display so that the re-shown screen does not present it
            // again.
            sessionData.Message = null;              
            return RetrieveLastServerAction();
        }

        /// <summary>
        /// Binary callback. It passes the file name and payload to BinaryFileLoaded, then lets the
        /// main loop process the previous action again.
        /// </summary>
        private ServerAction BinaryFileReceived(SessionData sessionData, object customData, string simpleLine, byte[] binaryData)
        {
            logger.ClientFormat("Die Datei {0} wurde empfangen...",customData);

            BinaryFileLoaded(this, new BinaryFileLoadedEventArgs(customData.ToString(), binaryData, sessionData));
            return RetrieveLastServerAction();
        }

        #endregion

        #region StoredServerActions-Verwaltung

        private void StoreScheduledServerAnswers(List<ServerAnswer> serverAnswers, Type serverActionType)
        {
            logger.DebugFormat("Eine automatische Serverantwort wurde für die Aktion {0} definiert.", serverActionType);

            // A queue is created the first time a type is used. Several lists stored for the same
            // type are sent on consecutive arrivals of that type, oldest first.
            if (!storedServerAnswers.ContainsKey(serverActionType))
            {
                storedServerAnswers.Add(serverActionType, new Queue<List<ServerAnswer>>());
            }

            storedServerAnswers[serverActionType].Enqueue(serverAnswers);
        }

        /// <summary>
        /// Returns and removes the oldest queued list for the exact type, which is compared
        /// directly with no matching on base classes. It returns an empty list when nothing is
        /// queued, which callers treat as "nothing scheduled".
        /// </summary>
        private List<ServerAnswer> RetrieveScheduledServerAnswers(Type serverActionType)
        {
            List<ServerAnswer> serverAnswers;

            if (storedServerAnswers.ContainsKey(serverActionType) && storedServerAnswers[serverActionType].Count > 0)
            {
                serverAnswers = storedServerAnswers[serverActionType].Dequeue();
            }
            else
            {
                serverAnswers = new List<ServerAnswer>();
            }

            return serverAnswers;
        }

        #endregion

        #region LizenzKey - Generieren

        /// <summary>
        /// Erzeugt den eindeutigen LizenzKey (20 Zeichen)
        /// </summary>
        /// <returns></returns>
        internal string GetLicenseKey()
        {

            string userName = Environment.UserName;

            // The user name is padded or cut by PadExactRight to ten characters, and spaces become
            // '*' before upper-casing, so short names are filled with '*'.
            userName = userName.PadExactRight(10).Replace(' ', '*').ToUpper();
            // The machine name enters the key only through its string hash code, which is
            // formatted as a decimal number and padded the same way.
            string machineName = Environment.MachineName.GetHashCode().ToString().PadExactRight(10).Replace(' ', '*');

            string lkd = userName + machineName;

            return lkd;
        }

        #endregion

        #region Threading

        /// <summary>
        /// Runs on a background thread once per second until watchdogStopper is set. While
        /// monitoring is active, a socket that polls readable with no bytes available counts as one
        /// error. Ten such checks in a row, about ten seconds, abort the session thread so that it
        /// stops waiting and reports the lost connection.
        /// </summary>
        private void WatchDog()
        {
            logger.DebugFormat("Der Watchdog wurde gestartet.");
            try
            {
                do
                {
                    if (!suspendWatchDog)
                    {
                        //From Microsoft MSDN http://msdn.microsoft.com/en-us/library/system.net.sockets.socket.poll.aspx
                        //When passing SelectMode.SelectRead as a parameter to the Poll method it will return -> 
                        //				true if :
                        //					- If you are trying to accept an incoming connection request if the Socket is in 
                        //					  listen mode and Pending returns true. 
                        //					- If data is available for reading;
                        //					-	if the connection has been closed, reset, or terminated; otherwise, returns false

                        //You can perform a simple math calculation to determine if the Socket has 
                        //been disconnected using the Available property and the Connected property.
                        if (tcpSocket.Client.Poll(1, SelectMode.SelectRead) && tcpSocket.Client.Available == 0 && !suspendWatchDog)
                        {
                            watchDogErrorCount++;
                            logger.DebugFormat("Der Watchdog Fehlerzähler wurde erhöht auf {0}.",watchDogErrorCount);
                            // For example, nine failed checks followed by one healthy check start
                            // the count over from zero, so only an unbroken run of ten triggers
                            // the abort.
                            if (watchDogErrorCount >= 10)
                            {
                                logger.DebugFormat("Der Watchdog hat einen Verbindungsunterbruch festgestellt, der DUCP Thread wird benachrichtigt.");

                                //Den Thread im StreamReader aus der Warteschleife holen.
                                ducpThread.Abort(new WatchDogNotifyObject());
                                // After aborting the session thread the watchdog ends by itself.
                                // The session thread's handler also sets the stopper.
                                return;
                            }
                        }
                        else
                        {
                            // Any check that does not indicate a closed connection resets the
                            // counter.
                            watchDogErrorCount = 0;
                        }
                    }
                }
                while (!watchdogStopper.Wait(1000));
            }
            catch (Exception ex)
            {
                // Exceptions end the watchdog without affecting the session thread, which from
                // then on relies on its own reads to detect a closed connection.
                logger.DebugException(ex, "Der Watchdog wird auf Grund eines Fehlers beendet.");
            }

            logger.DebugFormat("Der Watchdog wurde beendet.");
        }
        #endregion
    }

}
