/*
 * Console front end for a terminal server session. Main picks one of three modes: hosting the
 * named-pipe session manager, listing sessions, or running a session with login data from the
 * arguments or from remembered data. In session mode it attaches console handlers to every adapter
 * event and calls RunTerminalServerSession; the handlers print masks and messages, read commands
 * through ToAction, and carry out downloads, file transfers, commands and link creation. Static
 * fields carry state between handlers: the table of characters the server knows and the download
 * writer, which FileDownloadStarted must open before records arrive.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using ELVAZO.NetworkClient.Events;
using ELVAZO.NetworkClient.Exceptions;
using ELVAZO.NetworkClient.Model;
using ELVAZO.NetworkClient.Model.Actions;
using ELVAZO.NetworkClient.Model.Enums;
using ELVAZO.NetworkClient.Resources;
using ELVAZO.NetworkClient.Resources.LegacyResources;

namespace ELVAZO.NetworkClient
{
    /// <summary>
    /// Der Konsolen-Client: startet die Sitzung und beantwortet die Ereignisse des Adapters
    /// </summary>
    static class Program
    {
        #region Fields

        /// <summary>
        /// True only when Main got exactly three arguments; LoggedOn then stores the login if none
        /// is remembered yet.
        /// </summary>
        private static bool loginFromArguments;

        /// <summary>
        /// Die Zeichen, die der Server kennt (null: alle)
        /// </summary>
        private static bool[] availableCharSet;

        /// <summary>
        /// Open from FileDownloadStarted until FileDownloadCompleted; a new start replaces it.
        /// </summary>
        private static StreamWriter download;

        #endregion

        static int Main(string[] args)
        {
            // /manager and /sessions must be the first argument and skip the login entirely; both
            // end with exit code 0.
            if (args.Length > 0 && args[0] == "/manager")
            {
                RunManager();
                return 0;
            }
            if (args.Length > 0 && args[0] == "/sessions")
            {
                ShowSessions(args);
                return 0;
            }

            SessionData sessionData = new SessionData();
            // Exactly three arguments mean configuration name, user and password; any other
            // non-zero count leaves ConfigClient null and ends in the usage message.
            loginFromArguments = args.Length == 3;
            if (loginFromArguments)
            {
                sessionData.ConfigClient = VB6Environement.ReadConfiguration(args[0]);
                sessionData.LoginUserId = args[1];
                sessionData.LoginPassword = args[2];
            }
            else if (args.Length == 0 && ELVAZOTray.HasRememberedLoginData(sessionData))
            {
                ELVAZOTray.GetRememberedLoginData(sessionData);
            }
            // Reached with null when neither the arguments nor remembered data supplied a
            // configuration.
            if (sessionData.ConfigClient == null)
            {
                Console.WriteLine("Aufruf: ElvazoClientNET.exe KONFIGURATION BENUTZER PASSWORT (ohne Argumente: die gemerkte Anmeldung) | /sessions [PID] | /manager");
                return 1;
            }

            INetworkClientAdapter adapter = new DUCPAdapter.DUCPAdapter();
            Subscribe(adapter);
            // LoggedOn is added here rather than in Subscribe, which attaches every other event.
            adapter.LoggedOn += LoggedOn;
            // Only login failures are caught and turned into exit code 1; other exceptions leave
            // Main.
            try
            {
                adapter.RunTerminalServerSession(sessionData);
            }
            catch (LoginFailedException ex)
            {
                Console.WriteLine(ex.Message);
                return 1;
            }
            return 0;
        }

        /// <summary>
        /// Beantwortet jedes Ereignis des Adapters auf der Konsole (ausser LoggedOn)
        /// </summary>
        internal static void Subscribe(INetworkClientAdapter adapter)
        {
            // The prompt depends only on whether SessionData.Message is set: a pending message is
            // answered, otherwise the newest mask is shown.
            adapter.RequestScreenEvent += (s, e) => e.Action = e.SessionData.Message != null ? AnswerMessage(e.SessionData.Message) : ReadScreenAction(e.SessionData.Screens.Last());
            adapter.ClearRememberedLogin += (s, e) => ELVAZOTray.ClearRememberedLogin(e.SessionData);
            adapter.ShowStatusEvent += (s, e) => Console.WriteLine("Status: " + e.SessionData.Status);
            adapter.PolicyReceived += (s, e) => Console.WriteLine("Richtlinie: " + e.SessionData.Policy);
            // Stores the server's character table for ToAction's check of typed values.
            adapter.InvalidCharSetEvent += (s, e) => availableCharSet = e.AvailableCharSet;
            adapter.ContainerSizeRequestedEvent += (s, e) => e.ContainerSize = Console.WindowHeight;
            adapter.ReplaceVars += ReplaceVars;
            adapter.ExecuteCommand += ExecuteCommand;
            // Only the file-name part of the server's name is used, so the file is created in the
            // working directory.
            adapter.FileDownloadStarted += (s, e) => download = File.CreateText(Path.GetFileName(e.SessionData.DownloadFileName));
            // Relies on the writer opened by FileDownloadStarted.
            adapter.FileDownloadRecordReceived += (s, e) => download.WriteLine(e.SessionData.DownloadRecord);
            adapter.FileDownloadCompleted += (s, e) =>
            {
                // Closing flushes the written records to disk.
                download.Close();
                Console.WriteLine("Datei {0} empfangen ({1}).", Path.GetFileName(e.SessionData.DownloadFileName), e.FileDownloadParameter);
            };
            adapter.CreateShellLink += CreateShellLink;
            adapter.BinaryFileLoaded += BinaryFileLoaded;
            adapter.BinaryFileRequested += BinaryFileRequested;
        }

        #region Anmeldung

        private static void LoggedOn(object sender, NetworkClientEventArgs e)
        {
            Console.WriteLine("Anmeldung erfolgreich.");
            // Logins from the arguments are remembered only when no login is remembered yet.
            if (loginFromArguments && !ELVAZOTray.HasRememberedLoginData(e.SessionData))
            {
                ELVAZOTray.RememberLogin(e.SessionData);
            }
            // Registers this process by PID together with user and configuration name.
            Client.RegisterInstance(new SessionInfo { Pid = Process.GetCurrentProcess().Id, UserId = e.SessionData.LoginUserId, ConfigName = e.SessionData.ConfigClient.Name });
        }

        #endregion

        #region Sitzungsmanager

        /// <summary>
        /// Stellt den Manager bereit, bis keine seiner registrierten Sitzungen mehr läuft
        /// </summary>
        private static void RunManager()
        {
            Manager manager = new Manager();
            ServiceHost host = new ServiceHost(manager);
            host.AddServiceEndpoint(typeof(IManager), new NetNamedPipeBinding(), Client.ManagerAddress);
            host.Open();
            // The loop sleeps before its first check, then polls every three seconds and closes
            // the host once no instance remains.
            do
            {
                Thread.Sleep(3000);
            }
            while (manager.GetAllInstances().Length > 0);
            host.Close();
        }

        /// <summary>
        /// Das Beispiel der Aufrufe für Legacy-Code: die aktiven Sitzungen, oder die mit dieser PID
        /// </summary>
        private static void ShowSessions(string[] args)
        {
            // With a PID argument only that session is looked up, otherwise all active ones; null
            // results are dropped, so an unknown PID prints the no-session line. A non-numeric PID
            // makes int.Parse throw.
            SessionInfo[] sessions = (args.Length > 1 ? new[] { Client.GetInstanceByPid(int.Parse(args[1])) } : Client.GetActiveSessions()).Where(s => s != null).ToArray();
            foreach (SessionInfo session in sessions)
            {
                Console.WriteLine("{0}\t{1}\t{2}", session.Pid, session.UserId, session.ConfigName);
            }
            if (sessions.Length == 0)
            {
                Console.WriteLine("Keine aktive Sitzung.");
            }
        }

        #endregion

        #region Meldungen und Masken

        private static MessageAction AnswerMessage(ScreenMessage message)
        {
            Console.WriteLine("[{0}] {1}", message.MessageType, message.Title);
            Console.WriteLine(message.HeadingLine);
            Console.WriteLine(message.Text);
            // Turns HTML anchors into "text: url", e.g. <a href="x">Hilfe</a> becomes "Hilfe: x";
            // a null Link prints nothing.
            Console.Write(Regex.Replace(message.Link ?? "", "<a href=\"(.*?)\">(.*?)</a>", "$2: $1"));

            MessageAnswer answer = MessageAnswer.Cancel;
            string line;
            do
            {
                Console.Write("Antwort ({0}: ok, yes, no, cancel)> ", message.Buttons);
                line = Console.ReadLine();
            }
            while (line != null && !Enum.TryParse(line.Trim(), true, out answer));
            return new MessageAction { Answer = line == null ? MessageAnswer.Cancel : answer };
        }

        /// <summary>
        /// Prints the mask once, then reads lines until ToAction yields an action; assignments and
        /// failed lookups return null and keep prompting.
        /// </summary>
        private static ScreenAction ReadScreenAction(ScreenStructure screen)
        {
            PrintScreen(screen);
            ScreenAction action = null;
            while (action == null)
            {
                Console.Write("> ");
                // End of input counts as exit, so a closed console leaves the mask instead of
                // prompting forever.
                action = ToAction(screen, Console.ReadLine() ?? "exit");
            }
            return action;
        }

        /// <summary>
        /// Lists elements in mask order and then the mask functions, using the prefixes rec and fkt
        /// that the matching commands expect.
        /// </summary>
        private static void PrintScreen(ScreenStructure screen)
        {
            if (screen is ScreenStructureMenu)
            {
                Console.WriteLine("Menüprogramme werden nicht unterstützt, bitte mit exit beenden.");
                return;
            }
            Console.WriteLine("=== {0} / {1} ===", screen.ProgramName, screen.MaskName);
            foreach (ScreenElement element in screen.Elements)
            {
                switch (element)
                {
                    case ScreenField field:
                        Console.WriteLine("{0} ({1}) = {2}", field.Name, field.Description, field.Value);
                        break;
                    case ScreenContainer container:
                        container.Records.ForEach(r => Console.WriteLine("rec {0}  {1}", r.Key, r.Text));
                        // Marks the popup that rec uses when no popup name is typed.
                        container.Popups.ForEach(p => Console.WriteLine("  Popup {0}  {1}{2}", p.Name, p.Text, p == container.DefaultPopup ? " (Standard)" : ""));
                        break;
                    case ScreenImage image:
                        Console.WriteLine("Bild {0} ({1})", image.Name, image.Image.Data != null ? image.Image.Data.Width + "x" + image.Image.Data.Height : "nicht geladen");
                        break;
                    case ScreenCanvas canvas:
                        Console.WriteLine("Anzeigebereich {0}x{1}", canvas.Rows, canvas.Columns);
                        for (int i = 0; i < canvas.Fields.Count; i++)
                        {
                            ScreenCanvasField f = canvas.Fields[i];
                            // The printed number i is the index that ces and delete expect.
                            Console.WriteLine("  {0}: {1} Zeile {2} Spalte {3}{4}", i, f.Name, f.Row, f.Column, f.Deleted ? " (gelöscht)" : "");
                        }
                        break;
                }
            }
            screen.Functions.ForEach(f => Console.WriteLine("fkt {0}  {1}", f.Name, f.Text));
        }

        /// <summary>
        /// Die Aktion einer eingegebenen Zeile; null, wenn die Maske weiter Eingaben braucht
        /// </summary>
        internal static ScreenAction ToAction(ScreenStructure screen, string line)
        {
            IEnumerable<ScreenField> fields = screen.Elements.OfType<ScreenField>();
            // An empty container keeps rec working on masks without one; it then finds no record
            // and prints Unbekannt.
            ScreenContainer container = screen.Elements.OfType<ScreenContainer>().FirstOrDefault() ?? new ScreenContainer();
            ScreenCanvas canvas = screen.Elements.OfType<ScreenCanvas>().FirstOrDefault();
            List<ScreenCanvasField> canvasFields = canvas != null ? canvas.Fields : new List<ScreenCanvasField>();

            int equals = line.IndexOf('=');
            // NAME=value assigns a field and stays on the mask, e.g. "KDNR=4711" sets KDNR to
            // "4711" with the value untrimmed; the '=' must follow at least one character, so a
            // line starting with '=' is read as a command.
            if (equals > 0)
            {
                ScreenField field = Named(fields, f => f.Name, line.Substring(0, equals).Trim());
                string value = line.Substring(equals + 1);
                // A character is rejected when its code lies inside the server table and is marked
                // false, e.g. 'ä' (code 228) with a 256-entry table whose entry 228 is false;
                // without a table every character passes. '\0' doubles as the result for none
                // found.
                char missing = value.FirstOrDefault(c => availableCharSet != null && c < availableCharSet.Length && !availableCharSet[c]);
                if (missing != '\0')
                {
                    Console.WriteLine("Das Zeichen '{0}' kennt der Server nicht.", missing);
                }
                else if (field != null)
                {
                    field.Value = value;
                }
                // Assignments always return null so the prompt repeats.
                return null;
            }

            // Only the first word is split off, so arguments keep inner spaces, e.g. "cmd notepad
            // a.txt" gives the argument "notepad a.txt".
            string[] words = line.Trim().Split(new[] { ' ' }, 2);
            string argument = words.Length > 1 ? words[1].Trim() : "";
            ScreenCanvasField canvasField = null;
            switch (words[0])
            {
                case "enter":
                    return new EnterAction();
                case "exit":
                    return new ExitAction();
                case "next":
                    return new ContainerAction { ActionType = ContainerActionType.Next };
                case "prev":
                    return new ContainerAction { ActionType = ContainerActionType.Previous };
                case "fkt":
                    ScreenFunction function = Named(screen.Functions, f => f.Name, argument);
                    return function == null ? null : new FunctionAction { ChosenFunction = function };
                case "rec":
                    string[] keys = argument.Split(' ');
                    ScreenRecord record = Named(container.Records, r => r.Key, keys[0]);
                    // rec KEY [POPUP]: without a popup name the default popup is used; when the
                    // container has none, a fixed name is looked up and the record is chosen only
                    // if a popup carries that name.
                    ScreenFunction popup = Named(container.Popups, p => p.Name, keys.Length > 1 ? keys[1] : container.DefaultPopup != null ? container.DefaultPopup.Name : "(Standard-Popup)");
                    // Both record and popup must resolve; otherwise null keeps the prompt open.
                    return record == null || popup == null ? null : new RecordAction { ChosenRecord = record, ChosenPopup = popup, RecordCount = 1 };
                case "search":
                    return ForField(fields, argument, new SearchAction());
                case "lookup":
                    return ForField(fields, argument, new LookupAction());
                case "edit":
                    return ForField(fields, argument, new DirectEditAction());
                case "help":
                    return ForField(fields, argument, new FieldHelpAction());
                case "file":
                    return new LoadBinaryFileAction { FileName = argument };
                case "imghelp":
                    ScreenImage image = Named(screen.Elements.OfType<ScreenImage>(), i => i.Name, argument);
                    return image == null ? null : new ImageHelpAction { ScreenImage = image, DisplaySize = image.Image.Data != null ? image.Image.Data.Size : Size.Empty, Skalierung = 1 };
                case "cmd":
                    return new ExecuteCommandAction { Command = argument };
                case "ces":
                    // Canvas fields are addressed by their list index as text, e.g. "ces 3" picks
                    // Fields[3], while "03" matches nothing.
                    canvasField = Named(canvasFields, f => canvasFields.IndexOf(f).ToString(), argument);
                    return canvasField == null ? null : new ShowDesignerElementSettingsPageAction { ScreenCanvasFieldIndex = canvasFields.IndexOf(canvasField) };
                case "delete":
                    canvasField = Named(canvasFields, f => canvasFields.IndexOf(f).ToString(), argument);
                    if (canvasField != null)
                    {
                        // Only marks the field; it stays in the list, so the indices of later
                        // fields do not shift.
                        canvasField.Deleted = true;
                    }
                    return null;
                case "canvashelp":
                    if (canvas != null)
                    {
                        return new CanvasHelpAction { ScreenCanvas = canvas };
                    }
                    Console.WriteLine("Kein Anzeigebereich.");
                    return null;
                default:
                    Console.WriteLine("Unbekannte Eingabe: " + line);
                    return null;
            }
        }

        /// <summary>
        /// Die Aktion für das Feld mit dem Namen; sonst eine Meldung und null
        /// </summary>
        private static ScreenAction ForField(IEnumerable<ScreenField> fields, string name, ScreenFieldAction action)
        {
            // Stores the found field, or null, and returns the action only when a field was found.
            action.ScreenField = Named(fields, f => f.Name, name);
            return action.ScreenField == null ? null : action;
        }

        /// <summary>
        /// Das Element mit dem Namen; sonst eine Meldung und null
        /// </summary>
        private static T Named<T>(IEnumerable<T> items, Func<T, string> name, string wanted) where T : class
        {
            // First match by ordinal string equality; later items with the same name are never
            // reached.
            T item = items.FirstOrDefault(x => name(x) == wanted);
            if (item == null)
            {
                Console.WriteLine("Unbekannt: " + wanted);
            }
            return item;
        }

        #endregion

        #region Befehle und Dateien

        private static void ReplaceVars(object sender, ReplaceVarsEventArgs e)
        {
            // Replaces each %NAME% with the value of the same-named field on CurrentScreen, and
            // %KEY% with the current record's key when a record is set; unknown names stay as
            // written, e.g. "%KDNR%-%X%" with KDNR=7 and no X field gives "7-%X%".
            e.TargetString = Regex.Replace(e.SourceString, "%([^%]+)%", m =>
            {
                if (m.Groups[1].Value == "KEY" && e.CurrentRecord != null)
                {
                    return e.CurrentRecord.Key;
                }
                ScreenField field = e.CurrentScreen.Elements.OfType<ScreenField>().FirstOrDefault(f => f.Name == m.Groups[1].Value);
                return field != null ? field.Value : m.Value;
            });
        }

        private static void ExecuteCommand(object sender, NetworkClientEventArgs e)
        {
            // The program name is the text up to the first space and the rest goes as one argument
            // string; with UseShellExecute false the name must be an executable, not a document.
            string[] command = e.SessionData.Command.Trim().Split(new[] { ' ' }, 2);
            try
            {
                Process.Start(new ProcessStartInfo(command[0], command.Length > 1 ? command[1] : "") { UseShellExecute = false });
                Console.WriteLine("Gestartet: " + e.SessionData.Command);
            }
            catch (Win32Exception ex)
            {
                Console.WriteLine("{0} konnte nicht gestartet werden: {1}", command[0], ex.Message);
            }
        }

        private static void CreateShellLink(object sender, CreateShellLinkEventArgs e)
        {
            // Writes a shell script that exports VB6_ENVIRONMENT with the environment path and
            // runs this assembly under mono with the configuration name first, followed by the
            // script's own arguments, so calling it with user and password gives Main its
            // three-argument login.
            File.WriteAllText(e.FileName, string.Format("#!/bin/sh\nexport VB6_ENVIRONMENT=\"{0}\"\nexec mono \"{1}\" {2} \"$@\"\n",
                VB6Environement.GetEnvironmentPath(), Assembly.GetEntryAssembly().Location, e.SessionData.ConfigClient.Name));
            Console.WriteLine("Verknüpfung {0} erstellt.", e.FileName);
        }

        private static void BinaryFileLoaded(object sender, BinaryFileLoadedEventArgs e)
        {
            // A file named like an image of the current mask becomes that image's Data; any other
            // file is saved under its bare file name in the working directory.
            ScreenImage image = e.SessionData.Screens.Last().Elements.OfType<ScreenImage>().FirstOrDefault(i => i.Name == e.FileName);
            if (image != null)
            {
                // The MemoryStream is not disposed because an Image from FromStream needs its
                // stream for its whole lifetime.
                image.Image.Data = Image.FromStream(new MemoryStream(e.Data));
            }
            else
            {
                File.WriteAllBytes(Path.GetFileName(e.FileName), e.Data);
            }
            Console.WriteLine("{0} geladen ({1} Bytes).", e.FileName, e.Data.Length);
        }

        private static void BinaryFileRequested(object sender, BinaryFileRequestedEventArgs e)
        {
            // A missing file leaves BinaryStream null.
            if (File.Exists(e.FileName))
            {
                // With Convert the file is read as text, each LF or CRLF becomes a lone CR, and
                // the result is encoded with Encoding.Default, e.g. "a\r\nb\n" becomes "a\rb\r";
                // otherwise the file is streamed unchanged.
                e.BinaryStream = e.Convert
                    ? new MemoryStream(Encoding.Default.GetBytes(Regex.Replace(File.ReadAllText(e.FileName), "\r?\n", "\r")))
                    : (Stream)File.OpenRead(e.FileName);
            }
        }

        #endregion
    }
}
