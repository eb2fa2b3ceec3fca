/*
 * Runs the DUCP adapter through whole sessions against the scripted server that Session starts.
 * Each test checks three results: the lines the client sent after login (Session.Sent), the events
 * the user interface saw (Session.Shown) and the resulting SessionData. Each screen or message the
 * adapter raises is answered by the next delegate passed to Session, in order, so the delegates
 * must match those events in number and order. The last tests skip Session.Run. They point
 * ConfigClient at a small socket server of their own, which cuts the connection.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using ELVAZO.NetworkClient.Exceptions;
using ELVAZO.NetworkClient.Model;
using ELVAZO.NetworkClient.Model.Actions;
using ELVAZO.NetworkClient.Model.Enums;
using Xunit;

namespace ELVAZO.NetworkClient.Tests
{
    /// <summary>
    /// Die Jobs des Adapters (shared/JOBS.md 1 bis 20), jeweils eine Sitzung gegen den Stand-in-Server
    /// </summary>
    public class DUCPAdapterTests
    {
        /// <summary>
        /// Searches only the top-level elements of the newest screen; First throws if no field has
        /// that name.
        /// </summary>
        private static ScreenField Field(SessionData data, string name)
        {
            return data.Screens.Last().Elements.OfType<ScreenField>().First(f => f.Name == name);
        }

        /// <summary>
        /// Container of the newest screen, found through FindScreenElement with a type test and
        /// cast to ScreenContainer.
        /// </summary>
        private static ScreenContainer Container(SessionData data)
        {
            return (ScreenContainer)data.Screens.Last().Elements.FindScreenElement(e => e is ScreenContainer);
        }

        #region Anmeldung und Sitzungsende (1, 19)

        [Fact]
        public void LogOnSendsLicenseKeyAndEndsOnBye()
        {
            Session session = new Session();
            // The second argument is the server's feature list; the test expects login to succeed
            // even with the unknown name next to FeaturePresentation.
            string log = session.Run("> BYE", "FeaturePresentation,Unbekannt");

            // The login line keeps its trailing CR in the transcript, hence TrimEnd before
            // matching.
            string login = log.Split('\n').First(l => l.StartsWith("< LGI")).TrimEnd('\r');
            // User and password from Session.Data, then exactly 20 further characters, the license
            // key the test name refers to.
            Assert.Matches(@"^< LGI\|anna\|geheim\|.{20}$", login);
            // With only BYE in the script no screen is raised, so LoggedOn is the single recorded
            // event.
            Assert.Equal(new[] { "LoggedOn" }, session.Shown);
            Assert.True(session.Data.IsFeatureSupported(ServerFeature.FeaturePresentation));
            // BYE sets Terminating and lets RunTerminalServerSession return normally.
            Assert.True(session.Data.Terminating);
        }

        [Fact]
        public void RefusedLoginAndMissingServerThrowLoginFailed()
        {
            Session session = new Session();
            // The server is started with geheim, so this password is refused and surfaces as
            // LoginFailedException with the text below.
            session.Data.LoginPassword = "falsch";
            var refused = Assert.Throws<LoginFailedException>(() => session.Run("> BYE"));
            Assert.Equal("Benutzer oder Passwort ist falsch.", refused.Message);

            // Port 0 lets the OS pick a free port; stopping the listener again leaves a port
            // nobody listens on, so the connect fails.
            TcpListener unused = new TcpListener(IPAddress.Loopback, 0);
            unused.Start();
            int port = ((IPEndPoint)unused.LocalEndpoint).Port;
            unused.Stop();
            session = new Session();
            session.Data.ConfigClient = new ConfigClient { ServerAddress = "127.0.0.1", Port = port };
            // Called directly, without Run, because no server thread is needed; a failed connect
            // is also reported as LoginFailedException.
            var missing = Assert.Throws<LoginFailedException>(() => session.Adapter.RunTerminalServerSession(session.Data));
            Assert.Equal("Fehler beim Verbindungsaufbau", missing.Message);
        }

        #endregion

        #region Masken (2, 3)

        [Fact]
        public void ScreenAnswersCarryFieldsAndTheChosenAction()
        {
            // ExitAction is refused because the close flag in SCR is 0; the adapter then raises
            // the MSG asserted below, which the null answer dismisses. The record answers choose
            // popup P1 or P2 of record K1.
            Session session = new Session(
                d => { Field(d, "F1").Value = "neu"; return new EnterAction(); },
                d => new FunctionAction { ChosenFunction = d.Screens.Last().Functions[0] },
                d => new FunctionAction { ChosenFunction = d.Screens.Last().Functions[1] },
                d => new ExitAction(),
                d => null,
                d => new ContainerAction { ActionType = ContainerActionType.Next },
                d => new RecordAction { ChosenRecord = Container(d).Records[0], ChosenPopup = Container(d).Popups[0], RecordCount = 1 },
                d => new RecordAction { ChosenRecord = Container(d).Records[0], ChosenPopup = Container(d).Popups[1], RecordCount = 1 },
                d => { Assert.Equal("P1", Container(d).DefaultPopup.Name); return new SearchAction { ScreenField = Field(d, "F1") }; },
                d => new LookupAction { ScreenField = Field(d, "F1") },
                d => new DirectEditAction { ScreenField = Field(d, "F1") });
            session.Run(string.Join("\n",
                "> SCR|PGM|M1|0", "> FLD|F1|Feld 1|alt", "> FKT|F03|Zurück", "> ADP|A1|Zusatz",
                "> CNT|C1", "> REC|K1|Satz 1", "> FKT|P1|Ändern", "> FKT|P2|Löschen°", "> END", "> SHW",
                "< FKT", "> SHW", "< FKT", "> SHW", "< ADP", "> SHW", "< FKT", "> SHW", "< REC", "> SHW", "< REC",
                "> SHW", "< SRC", "> SHW", "< SRI", "> SHW", "< SRI", "> SHW", "< SRI", "> BYE"));

            // Every action is preceded by FLD|F1|neu, the value set in the first answer. Enter
            // travels as FKT|0000 and ContainerAction Next as FKT|NEXT. A chosen function goes out
            // by its name, as ADP for the additional one, and a record popup as
            // REC|key|popup|0|count.
            Assert.Equal(new[]
            {
                "FLD|F1|neu", "FKT|0000", "FLD|F1|neu", "FKT|F03", "FLD|F1|neu", "ADP|A1",
                "FLD|F1|neu", "FKT|NEXT", "FLD|F1|neu", "REC|K1|P1|0|1", "FLD|F1|neu", "REC|K1|P2|0|1",
                "FLD|F1|neu", "SRC|F1", "FLD|F1|neu", "SRI|F1", "FLD|F1|neu", "SRI|F1", "FLD|F1|neu", "SRI|F1"
            }, session.Sent);
            Assert.Contains("MSG Dieses Fenster kann nicht geschlossen werden. Bitte setzen Sie die Verarbeitung mit EINGABE oder einer anderen Funktion fort.", session.Shown);
        }

        [Fact]
        public void PresentationConfigIsRequestedAndSentBack()
        {
            // The single answer is for the screen; the config exchange before it raises no event.
            Session session = new Session(d => new ExitAction());
            // With FeaturePresentation the client first asks for the global config (CCG with empty
            // fields), then for the mask's config (CCG|PGM|M1). Each request ends with CFL, and
            // only then is the screen shown.
            session.Run(string.Join("\n",
                "> SCR|PGM|M1|1", "> SHW", "< CCG", "> CFG|Farbe|blau", "> CFL",
                "< CCG", "> CFG|Breite|80", "> CFL", "< FKT", "> BYE"), "FeaturePresentation");

            // On exit the mask setting from the second CFG block goes back as CSS with program and
            // mask name before FKT|EXIT; the global setting is not sent.
            Assert.Equal(new[] { "CCG||||", "CCG|PGM|M1||", "CSS|PGM|M1|Breite|80", "FKT|EXIT" }, session.Sent);
            // The first CFG block, answering the empty CCG, lands in the global presentation
            // config.
            Assert.Equal("blau", session.Data.ConfigClient.PresentationConfig.Settings["Farbe"]);
        }

        #endregion

        #region Hilfe, Dateien, Befehle (4 bis 7)

        [Fact]
        public void FieldHelpAndBinaryFileAreReadAndShown()
        {
            // A real 2x3 PNG in a temp file: the server streams it on the >bin line, and it is
            // later loaded into the image for the help text.
            string png = Path.GetTempFileName();
            new Bitmap(2, 3).Save(png, ImageFormat.Png);
            ScreenImage image = null;
            // Answers in order: field help, null for the help message, binary file, image help,
            // null for its message, Enter.
            Session session = new Session(
                d => new FieldHelpAction { ScreenField = Field(d, "F1") },
                d => { Assert.Contains("welcome.html?PgmHelp?PGM%23M1", d.Message.Link); return null; },
                d => new LoadBinaryFileAction { FileName = "LOGO" },
                d =>
                {
                    image = d.Screens.Last().Elements.OfType<ScreenImage>().Single();
                    image.Image.Data = Image.FromFile(png);
                    return new ImageHelpAction { ScreenImage = image, DisplaySize = new Size(4, 6), Skalierung = 2 };
                },
                d => null,
                d => new EnterAction());
            session.Run(string.Join("\n",
                "> SCR|PGM|M1|1", "> FLD|F1|Feld 1|x", "> IMG|LOGO|1", "> SHW",
                "< HLP", "> Hilfe zu F1", "< FIL", ">bin " + png, "< FKT", "> BYE"));

            // HLP and FIL go out without the FLD prefix; only the closing FKT carries the field
            // value.
            Assert.Equal(new[] { "HLP|F1", "FIL|LOGO", "FLD|F1|x", "FKT|0000" }, session.Sent);
            Assert.Contains("MSG Hilfe zu F1", session.Shown);
            // BinaryFileLoaded must report exactly the file's byte count.
            Assert.Contains("FIL LOGO " + new FileInfo(png).Length, session.Shown);
            // Image help text: stored size 2x3, display size 4x6, and Skalierung 2 shown as 200%.
            Assert.Contains(session.Shown, s => s.Contains("Bildgrösse: 2x3") && s.Contains("Anzeigegrösse: 4x6") && s.Contains("Skalierung: 200%"));
        }

        [Fact]
        public void ExternalAppsAndCommandsRunOnServerOrLocally()
        {
            // The first answer picks popup P9 of record K1, whose command starts with SERVER; the
            // second picks screen function X1, a local command.
            Session session = new Session(
                d => new RecordAction { ChosenRecord = Container(d).Records[0], ChosenPopup = Container(d).Popups[0], RecordCount = 1 },
                d => new FunctionAction { ChosenFunction = d.Screens.Last().Functions[0] },
                d => new ExecuteCommandAction { Command = "xterm" },
                d => new EnterAction());
            // After the second SHW no line is read until FKT. Both local commands only raise
            // ExecuteCommand and the screen is shown again, so three answers serve that one SHW.
            session.Run(string.Join("\n",
                "> SCR|PGM|M1|1", "> CNT|C1", "> REC|K1|Satz", "> EXT|P9|Anzeigen|SERVER zeige %KEY%", "> END",
                "> EXT|X1|Lokal|notepad %KEY%", "> SHW", "< EXC", "> SHW", "< FKT", "> EXE|ls -l", "> BYE"));

            // The SERVER prefix is dropped and %KEY% is replaced through ReplaceVars with the
            // record key K1 before EXC is sent.
            Assert.Equal(new[] { "EXC|zeige K1", "FKT|0000" }, session.Sent);
            // X1 runs outside any record, so %KEY% becomes empty and leaves notepad with a
            // trailing space; EXE from the server only raises the event as well.
            Assert.Equal(new[] { "EXE notepad ", "EXE xterm", "EXE ls -l" }, session.Shown.Where(s => s.StartsWith("EXE")));
        }

        #endregion

        #region Anfragen des Servers (8 bis 16)

        [Fact]
        public void ServerRequestsRaiseTheirEventsAndAreAnswered()
        {
            // Characters 0x20 to 0xFF, where 0x7E and above become '?', so the set the server
            // sends in CHS lacks '~' and 0x7F.
            string charset = new string(Enumerable.Range(0x20, 224).Select(c => c < 0x7E ? (char)c : '?').ToArray());
            string upload = Path.GetTempFileName();
            // Only the two MSG requests raise screen events; every other request is handled by the
            // event handlers set up in Session.
            Session session = new Session(d => new MessageAction { Answer = MessageAnswer.Yes }, d => new MessageAction { Answer = MessageAnswer.Cancel });
            // The bare < line reads the client's answer to CHR, and < 025 reads the container size
            // 25 from Session, padded to three digits. <bin writes the bytes uploaded for BFR into
            // the temp file.
            session.Run(string.Join("\n",
                "> MSG|Warning|YesNoCancel|Titel|Kopf|Wirklich?", "< YES", "> MSG|Information|OkCancel|Titel|Kopf|Weiter?", "< CAN",
                "> STA|Bereit", "> CHR", "<", "> CHS|" + charset, "> CTS", "< 025", "> CRL",
                "> DLS|daten.txt", "> DLR|Zeile 1", "> DLE|PARAM", "> POL|Richtlinie",
                "> BFR|upload.txt|1", "<bin " + upload, "> LNK|start.sh", "> BYE"));

            // The answer to CHR is the full range 0x20 to 0xFF, not the reduced set; "3" matches
            // the length of the three-byte stream from BinaryFileRequested.
            Assert.Equal(new[] { "YES", "CAN", new string(Enumerable.Range(0x20, 224).Select(c => (char)c).ToArray()), "025", "3" }, session.Sent);
            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(upload));
            // CHS lists the characters of 0x20 to 0x7F missing from the server's set: '|', '~' and
            // 0x7F.
            Assert.Equal(new[]
            {
                "LoggedOn", "MSG Wirklich?", "MSG Weiter?", "STA Bereit", "CHS |~" + (char)0x7F, "CRL",
                "DLS daten.txt", "DLR Zeile 1", "DLE PARAM", "POL Richtlinie", "LNK start.sh"
            }, session.Shown);
            // After both message answers no message stays pending.
            Assert.Null(session.Data.Message);
        }

        #endregion

        #region Designer und Menü (17, 18)

        [Fact]
        public void CanvasFieldsAreSentAndHelpCountsElementsLeft()
        {
            Session session = new Session(
                d =>
                {
                    ((ScreenCanvas)d.Screens.Last().Elements[0]).Fields[1].Deleted = true;
                    // Field B, at index 1, is marked deleted before its settings page is
                    // requested; CES carries the index as 001, and the CFD reply echoes B with its
                    // coordinates and a trailing 1.
                    return new ShowDesignerElementSettingsPageAction { ScreenCanvasFieldIndex = 1 };
                },
                d => new CanvasHelpAction { ScreenCanvas = (ScreenCanvas)d.Screens.Last().Elements[0] },
                d => null,
                d => new ExitAction());
            // CNV|10|40 sets the row maximum that the canvas help reports; CFR answers CES and the
            // client replies with CFD.
            session.Run(string.Join("\n",
                "> SCR|PGM|D1|1", "> CNV|10|40", "> CFD|A|1|2", "> CFD|B|3|4", "> END", "> SHW",
                "< CES", "> CFR|1", "< CFD", "> SHW", "< FKT", "> BYE"));

            Assert.Equal(new[] { "CES|001", "CFD|001|B|3|4|1", "FKT|EXIT" }, session.Sent);
            // Only A is counted after B was marked deleted.
            Assert.Contains(session.Shown, s => s.Contains("Maximale Anzahl Zeilen: 10") && s.Contains("Anzahl Elemente: 1"));
        }

        [Fact]
        public void MenuProgramAcceptsOnlyExitAndAnswersNo()
        {
            // The EnterAction is not passed on; the menu screen is raised again, and only the exit
            // leaves, answered with NO.
            Session session = new Session(d => new EnterAction(), d => new ExitAction());
            session.Run("> MNU\n< NO\n> BYE");

            Assert.Equal(new[] { "NO" }, session.Sent);
            // Two SCR events: one for the refused Enter and one for the Exit.
            Assert.Equal(2, session.Shown.Count(s => s.StartsWith("SCR")));
        }

        #endregion

        #region Verbindungsabbruch (20)

        /// <summary>
        /// Ein Server, der die Anmeldung liest, answer sendet und die Verbindung schliesst
        /// </summary>
        private static ConfigClient ServeOnceAndClose(string answer)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            new Thread(() =>
            {
                using (TcpClient client = listener.AcceptTcpClient())
                {
                    // Skips the login line up to its CR (13) without checking it.
                    while (client.GetStream().ReadByte() != 13)
                    {
                    }
                    // answer.Length equals the byte count only for ASCII text; lines end in CR
                    // with tab-separated fields, and leaving the using closes the socket.
                    client.GetStream().Write(Encoding.ASCII.GetBytes(answer), 0, answer.Length);
                }
            }).Start();
            // Returned before the thread accepts; a later connect still succeeds because the
            // listener has already started.
            return new ConfigClient { ServerAddress = "127.0.0.1", Port = ((IPEndPoint)listener.LocalEndpoint).Port };
        }

        [Fact]
        public void ServerClosingEndsInTheErrorMessage()
        {
            // The null answer is for the disconnect message.
            Session session = new Session(d => null);
            session.Data.ConfigClient = ServeOnceAndClose("OK\r");

            // Returns normally after the connection drops; the disconnect message is the last
            // event raised.
            session.Adapter.RunTerminalServerSession(session.Data);

            Assert.Equal("MSG Die Verbindung zum Server wurde unterbrochen. Der Client wird beendet.", session.Shown.Last());
        }

        [Fact]
        public void WatchDogEndsAScreenWaitingOnADeadConnection()
        {
            // The first answer holds the screen for 30 s; the second answers the watchdog message.
            Session session = new Session(d => { Thread.Sleep(30000); return null; }, d => null);
            // Login OK, then one screen, then the socket closes.
            session.Data.ConfigClient = ServeOnceAndClose("OK\rSCR\tPGM\tM1\t1\rSHW\r");

            // Runs on its own thread so the test can bound the wait with Join.
            Thread ducp = new Thread(() => session.Adapter.RunTerminalServerSession(session.Data));
            ducp.Start();

            // 25 s is below the 30 s sleep, so the session must end without waiting for the first
            // answer.
            Assert.True(ducp.Join(25000));
            Assert.Equal("MSG Der Überwachungsjob hat festgestellt, dass die Verbindung zum Server unterbrochen wurde. Der Client wird beendet.", session.Shown.Last());
        }

        #endregion
    }
}
