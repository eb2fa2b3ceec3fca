/*
 * Feeds typed lines to the console client that Session(true) subscribes, and checks both the
 * protocol lines sent and the console feedback.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace ELVAZO.NetworkClient.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void TypedLinesBecomeTheActionsTheServerReads()
        {
            // 0x7E and above become '?', so '~' is missing from the server's character set.
            string charset = new string(Enumerable.Range(0x20, 224).Select(c => c < 0x7E ? (char)c : '?').ToArray());
            TextWriter output = new StringWriter();
            Console.SetOut(output);
            // Lines are consumed in order; once input runs out, the client answers the last screen
            // with exit.
            Console.SetIn(new StringReader("NAME=a~b\nNAME=Meier\nbogus\nfkt F09\nfkt F03\nrec K1\nrec K1 P1\nrec K1\nlookup NAME\n"));
            Session session = new Session(true);
            try
            {
                session.Run(string.Join("\n", "> CHS|" + charset, "> SCR|PGM|M1|1", "> FLD|NAME|Name|", "> FKT|F03|Zurück",
                    "> CNT|C1", "> REC|K1|Satz", "> FKT|P1|Ändern", "> END", "> SHW", "< FKT", "> SHW", "< REC", "> SHW", "< REC", "> SHW", "< SRI", "> SHW", "< FKT", "> BYE"));
            }
            finally
            {
                // Restores standard output, since Console.SetOut changed it for the whole process.
                Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });
            }

            // Rejected inputs send nothing; the later bare rec K1 also goes out with P1.
            Assert.Equal(new[] { "FLD|NAME|Meier", "FKT|F03", "FLD|NAME|Meier", "REC|K1|P1|0|1", "FLD|NAME|Meier", "REC|K1|P1|0|1", "FLD|NAME|Meier", "SRI|NAME", "FKT|EXIT" }, session.Sent);
            Assert.Contains("Das Zeichen '~' kennt der Server nicht.", output.ToString());
            Assert.Contains("Unbekannte Eingabe: bogus", output.ToString());
            Assert.Contains("Unbekannt: F09", output.ToString());
            Assert.Contains("Unbekannt: (Standard-Popup)", output.ToString());
        }
    }
}
