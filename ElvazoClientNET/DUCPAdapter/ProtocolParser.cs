/*
 * Translates between tab-separated DUCP protocol lines and the session model. ComposeLogin and
 * ParseLogin handle the login exchange. ParseLine then applies each server line to SessionData,
 * building the current mask inside the last entry of Screens, and returns a ServerAction only for
 * lines the client must act on, otherwise null. ProtocolParserData carries the stack of open
 * containers and canvases from one ParseLine call to the next, so lines must be fed in the order
 * received. The Compose methods turn the current mask's fields, settings and canvas fields back
 * into ServerAnswer lines.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ELVAZO.NetworkClient.DUCPAdapter.ServerActions;
using ELVAZO.NetworkClient.Exceptions;
using ELVAZO.NetworkClient.Model;
using ELVAZO.NetworkClient.Model.Enums;

namespace ELVAZO.NetworkClient.DUCPAdapter
{
    /// <summary>
    /// Wie der Adapter die nächsten empfangenen Daten liest
    /// </summary>
    enum AnswerMode
    {
        ScreenAnswer,
        SimpleLine,
        Binary
    }

    /// <summary>
    /// Kennzeichnet den Abbruch des DUCP-Threads durch den Watchdog
    /// </summary>
    class WatchDogNotifyObject
    {
    }

    /// <summary>
    /// Parser state that outlives a single line: ParseLine pushes on CNT and CNV, pops on END,
    /// clears on SCR, and peeks to find the parent of REC, CFD and function lines.
    /// </summary>
    class ProtocolParserData
    {
        /// <summary>
        /// Die offenen Elemente (Container, Anzeigebereich) der aktuellen Maske
        /// </summary>
        public Stack<ScreenElement> ElementStack { get; set; }
    }

    /// <summary>
    /// Liest und schreibt die Zeilen des DUCP-Protokolls (siehe shared/PROTOCOL.md)
    /// </summary>
    static class ProtocolParser
    {
        /// <summary>
        /// Item separator of every protocol line; ComposeAnswer leaves it out for raw answers.
        /// </summary>
        private const char Separator = '\t';

        #region Anmeldung

        /// <summary>
        /// Builds the login request, e.g. user ADM, password x and key K give "LGI\tADM\tx\tK";
        /// unlike ComposeAnswer, no carriage return is appended here.
        /// </summary>
        public static string ComposeLogin(SessionData sessionData)
        {
            return string.Join(Separator.ToString(), "LGI", sessionData.LoginUserId, sessionData.LoginPassword, sessionData.LoginLicenseKey);
        }

        public static void ParseLogin(SessionData sessionData, string line)
        {
            string[] items = line.Split(Separator);
            if (items[0] == "ERR")
            {
                // The reason follows the four characters "ERR\t"; Math.Min keeps Substring in
                // range when the line is just "ERR", which yields an empty message.
                throw new LoginFailedException(line.Substring(Math.Min(4, line.Length)), null);
            }
            // Any first item other than ERR or OK is treated as an unknown reply.
            if (items[0] != "OK")
            {
                throw new RemoteProcessException("Unbekannte Antwort auf die Anmeldung: " + line);
            }

            ServerFeature feature;
            // The second item is a comma list of feature names, e.g. "OK\tFeaturePresentation,
            // Foo" adds FeaturePresentation and skips Foo because it is no ServerFeature member; a
            // bare "OK" adds nothing.
            foreach (string name in items.Length > 1 ? items[1].Split(',') : new string[0])
            {
                if (Enum.TryParse(name.Trim(), out feature))
                {
                    sessionData.ServerFeatures.Add(feature);
                }
            }
        }

        #endregion

        #region Serverzeilen

        /// <summary>
        /// Splits the line at tabs and dispatches on the first item. Structural lines change the
        /// model and fall through to return null; lines that need client work return a
        /// ServerAction. Too few items raise IndexOutOfRangeException, and an unknown tag raises
        /// RemoteProcessException.
        /// </summary>
        public static ServerAction ParseLine(SessionData sessionData, ProtocolParserData data, string line)
        {
            string[] items = line.Split(Separator);
            // The mask under construction is the last one in Screens; it is null before the first
            // SCR.
            ScreenStructure screen = sessionData.Screens.LastOrDefault();
            // The innermost open container or canvas, or null when none is open.
            ScreenElement parent = data.ElementStack.Count > 0 ? data.ElementStack.Peek() : null;

            switch (items[0])
            {
                case "SCR":
                    // A new mask starts with no open elements; CanClose is true only for the value
                    // "1".
                    sessionData.Screens.Add(new ScreenStructure { ProgramName = items[1], MaskName = items[2], CanClose = items[3] == "1" });
                    data.ElementStack.Clear();
                    break;
                case "CLS":
                    // Drops the newest mask, so the one before it becomes current again.
                    sessionData.Screens.RemoveAt(sessionData.Screens.Count - 1);
                    break;
                case "FLD":
                    screen.Elements.Add(new ScreenField { Name = items[1], Description = items[2], Value = items[3] });
                    break;
                case "CNT":
                    ScreenContainer container = new ScreenContainer { Name = items[1] };
                    screen.Elements.Add(container);
                    // Following REC, FKT, ADP and EXT lines attach to this container until its
                    // END.
                    data.ElementStack.Push(container);
                    break;
                // Needs an open container: with a canvas on top of the stack the cast throws
                // InvalidCastException, with nothing open a NullReferenceException.
                case "REC":
                    ((ScreenContainer)parent).Records.Add(new ScreenRecord { Key = items[1], Text = items[2] });
                    break;
                case "FKT":
                    // FKT, ADP and EXT differ only in the function type; AddFunction decides
                    // between container popup and mask function.
                    AddFunction(screen, parent, new ScreenFunction { Name = items[1], Text = items[2] });
                    break;
                case "ADP":
                    AddFunction(screen, parent, new ScreenFunctionAdditional { Name = items[1], Text = items[2] });
                    break;
                case "EXT":
                    AddFunction(screen, parent, new ScreenFunctionExternalApp { Name = items[1], Text = items[2], CommandLine = items[3] });
                    break;
                case "IMG":
                    screen.Elements.Add(new ScreenImage { Name = items[1], IfsImage = items[2] == "1" });
                    break;
                case "CNV":
                    // For example "CNV\t20\t80" gives a canvas of 20 rows and 80 columns, which
                    // later CFD lines fill until END.
                    ScreenCanvas canvas = new ScreenCanvas { Rows = int.Parse(items[1]), Columns = int.Parse(items[2]) };
                    screen.Elements.Add(canvas);
                    data.ElementStack.Push(canvas);
                    break;
                // Like REC, this needs the innermost open element to be a canvas.
                case "CFD":
                    ((ScreenCanvas)parent).Fields.Add(new ScreenCanvasField { Name = items[1], Row = int.Parse(items[2]), Column = int.Parse(items[3]) });
                    break;
                case "END":
                    // Closes the innermost container or canvas; an END with nothing open makes
                    // Stack.Pop throw InvalidOperationException.
                    data.ElementStack.Pop();
                    break;
                case "SHW":
                    return new RequestScreenServerAction();
                case "MNU":
                    return new MenuProgramNotSupportedServerAction();
                case "CFG":
                    // Settings go to the current mask's own configuration when it has one,
                    // otherwise to the client-wide presentation configuration; a repeated key
                    // overwrites the earlier value.
                    ConfigPresentation config = screen != null && screen.MaskPresentationConfig != null ? screen.MaskPresentationConfig : sessionData.ConfigClient.PresentationConfig;
                    config.Settings[items[1]] = items[2];
                    break;
                case "CFL":
                    return new ConfigLoadedServerAction();
                case "MSG":
                    // Enum.Parse accepts member names or numbers and throws for anything else, so
                    // a malformed MSG line aborts parsing.
                    sessionData.Message = new ScreenMessage
                    {
                        MessageType = (MessageType)Enum.Parse(typeof(MessageType), items[1]),
                        Buttons = (MessageButtons)Enum.Parse(typeof(MessageButtons), items[2]),
                        Title = items[3],
                        HeadingLine = items[4],
                        Text = items[5]
                    };
                    return new RequestMessageboxServerAction();
                case "STA":
                    sessionData.Status = items[1];
                    return new ShowStatusServerAction();
                case "CHR":
                    return new CharSetRequestedServerAction();
                case "CHS":
                    // Takes everything after the four-character tag, tabs included, rather than
                    // only the second item.
                    return new CharSetReceivedServerAction { ServerCharSet = line.Substring(4) };
                case "CTS":
                    return new CTSRequestedAction();
                case "EXE":
                    sessionData.Command = items[1];
                    return new ExecuteCommandServerAction();
                case "CRL":
                    return new ClearRememberedLoginServerAction();
                case "DLS":
                    sessionData.DownloadFileName = items[1];
                    return new FileDownloadStartedServerAction();
                case "DLR":
                    sessionData.DownloadRecord = items[1];
                    return new FileDownloadRecordReceivedServerAction();
                case "DLE":
                    // The file name stays in SessionData from the DLS line; only the parameter
                    // travels in the action.
                    return new FileDownloadCompletedServerAction { FileDownloadParameter = items[1] };
                case "POL":
                    sessionData.Policy = items[1];
                    return new PolicyReceivedServerAction();
                case "BFR":
                    return new BinaryFileRequestedAction { FileName = items[1], Convert = items[2] == "1" };
                case "LNK":
                    return new ShellLinkServerAction { FileName = items[1] };
                case "CFR":
                    return new CanvasFieldRequestedAction { Index = int.Parse(items[1]) };
                case "BYE":
                    return new SessionEndServerAction();
                default:
                    throw new RemoteProcessException("Unbekannte Serverzeile: " + line);
            }
            // Reached only by structural lines, which update the model without asking the client
            // to act.
            return null;
        }

        /// <summary>
        /// Eine Funktion gehört als Popup zum offenen Container, sonst zur Maske
        /// </summary>
        private static void AddFunction(ScreenStructure screen, ScreenElement parent, ScreenFunction function)
        {
            // A canvas on top of the stack, or no open element, both send the function to the
            // mask's own list.
            ScreenContainer container = parent as ScreenContainer;
            (container != null ? container.Popups : screen.Functions).Add(function);
        }

        #endregion

        #region Antworten

        /// <summary>
        /// Joins the items with tabs, or with nothing when RawData is set, and ends the line with a
        /// carriage return; e.g. items FLD, NAME, x give "FLD\tNAME\tx\r".
        /// </summary>
        public static string ComposeAnswer(ServerAnswer answer)
        {
            return string.Join(answer.RawData ? "" : Separator.ToString(), answer.Data) + "\r";
        }

        /// <summary>
        /// One FLD answer per field of the current mask, in element order, carrying values the user
        /// may have edited; Last throws InvalidOperationException when Screens is empty.
        /// </summary>
        public static IEnumerable<ServerAnswer> ComposeFields(SessionData sessionData)
        {
            return sessionData.Screens.Last().Elements.OfType<ScreenField>()
                .Select(field => new ServerAnswer("FLD", field.Name, field.Value))
                .ToList();
        }

        /// <summary>
        /// Returns an empty set when there is no mask or it has no own configuration; otherwise one
        /// CSS answer per setting, each tagged with program and mask name.
        /// </summary>
        public static IEnumerable<ServerAnswer> ComposeSettings(SessionData sessionData)
        {
            ScreenStructure screen = sessionData.Screens.LastOrDefault();
            if (screen == null || screen.MaskPresentationConfig == null)
            {
                return new ServerAnswer[0];
            }
            return screen.MaskPresentationConfig.Settings
                .Select(setting => new ServerAnswer("CSS", screen.ProgramName, screen.MaskName, setting.Key, setting.Value))
                .ToList();
        }

        /// <summary>
        /// Uses the first canvas of the current mask. The index is zero-padded to three digits,
        /// e.g. 7 becomes "007", row and column use invariant digits, and Deleted is sent as 1 or
        /// 0. A mask without a canvas or an index outside Fields throws.
        /// </summary>
        public static ServerAnswer ComposeCanvasFields(SessionData sessionData, int index)
        {
            ScreenCanvas canvas = (ScreenCanvas)sessionData.Screens.Last().Elements.FindScreenElement(x => x is ScreenCanvas);
            ScreenCanvasField field = canvas.Fields[index];
            return new ServerAnswer("CFD", index.ToString("000"), field.Name,
                field.Row.ToString(CultureInfo.InvariantCulture), field.Column.ToString(CultureInfo.InvariantCulture), field.Deleted ? "1" : "0");
        }

        #endregion
    }
}
