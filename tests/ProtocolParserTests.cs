/*
 * Calls ProtocolParser.ParseLine directly, with one SessionData and one parser state shared by all
 * lines of a test. The tests check where screen elements land, where config lines go and that
 * unknown input is refused.
 */
using System.Collections.Generic;
using System.Linq;
using ELVAZO.NetworkClient.DUCPAdapter;
using ELVAZO.NetworkClient.DUCPAdapter.ServerActions;
using ELVAZO.NetworkClient.Exceptions;
using ELVAZO.NetworkClient.Model;
using Xunit;

namespace ELVAZO.NetworkClient.Tests
{
    public class ProtocolParserTests
    {
        private readonly SessionData sessionData = new SessionData { ConfigClient = new ConfigClient() };
        /// <summary>
        /// ElementStack holds the open parent elements such as CNT and CNV and starts empty.
        /// </summary>
        private readonly ProtocolParserData data = new ProtocolParserData { ElementStack = new Stack<ScreenElement>() };

        /// <summary>
        /// Lines are written with | and turned into tabs as on the wire; only the last line's
        /// action is returned.
        /// </summary>
        private ServerAction Parse(params string[] lines)
        {
            ServerAction action = null;
            foreach (string line in lines)
            {
                action = ProtocolParser.ParseLine(sessionData, data, line.Replace('|', '\t'));
            }
            return action;
        }

        [Fact]
        public void ScreenElementsGoToTheParentOnTheStack()
        {
            // The second SCR arrives while CNT|ALT is still open; SCR NEU is followed by CLS and
            // does not stay in Screens.
            Assert.IsType<RequestScreenServerAction>(Parse(
                "SCR|ALT|M0|1", "CNT|ALT", "SCR|PGM|M1|0", "CNT|C1", "REC|K1|Satz", "FKT|P1|Popup", "ADP|P2|Zusatz", "END",
                "FKT|F1|Funktion", "CNV|5|6", "CFD|A|1|2", "EXT|X1|Extern|cmd", "END", "FLD|F|Feld|Wert", "SCR|NEU|M2|1", "CLS", "SHW"));

            ScreenStructure screen = sessionData.Screens.Last();
            Assert.Equal(new[] { "ALT", "PGM" }, sessionData.Screens.Select(s => s.ProgramName));
            Assert.False(screen.CanClose);
            // Nothing remains on the stack, the unclosed container included.
            Assert.Empty(data.ElementStack);
            ScreenContainer container = (ScreenContainer)screen.Elements[0];
            Assert.Equal("K1", container.Records.Single().Key);
            Assert.IsType<ScreenFunctionAdditional>(container.Popups[1]);
            // EXT inside the canvas block still becomes a screen function.
            Assert.Equal(new[] { "F1", "X1" }, screen.Functions.Select(f => f.Name));
            Assert.Equal("A", ((ScreenCanvas)screen.Elements[1]).Fields.Single().Name);
            Assert.Equal("Wert", ((ScreenField)screen.Elements[2]).Value);
        }

        [Fact]
        public void ConfigLinesGoToTheMaskWhenItHasAConfig()
        {
            sessionData.ConfigClient.PresentationConfig = new ConfigPresentation();
            Parse("SCR|PGM|M1|1", "CFG|Farbe|blau");
            // Until the mask has its own config, CFG goes to the global config; afterwards it goes
            // to the mask.
            sessionData.Screens.Last().MaskPresentationConfig = new ConfigPresentationMask();

            Assert.IsType<ConfigLoadedServerAction>(Parse("CFG|Breite|80", "CFL"));
            Assert.Equal("blau", sessionData.ConfigClient.PresentationConfig.Settings.Single().Value);
            // ComposeAnswer joins the fields with tabs and ends the line with CR.
            Assert.Equal("CSS\tPGM\tM1\tBreite\t80\r", ProtocolParser.ComposeAnswer(ProtocolParser.ComposeSettings(sessionData).Single()));
        }

        [Fact]
        public void UnknownLinesAreRefused()
        {
            Assert.Throws<RemoteProcessException>(() => Parse("XYZ|1"));
            // A login reply that is not recognised throws as well.
            Assert.Throws<RemoteProcessException>(() => ProtocolParser.ParseLogin(sessionData, "HALLO"));
        }
    }
}
