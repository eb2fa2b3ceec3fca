// Stand-in für das Paket NDde (DDE-Client), das die Paketquelle nicht anbietet. Statt DDE spricht
// der Client über eine Named Pipe "Dienst|Thema": der Name des Items als Zeile hin, sein Wert als Zeile zurück.
// Der Server dazu ist stubs/ELVAZOTray.c.
using System;
using System.IO;
using System.IO.Pipes;
using System.Threading.Tasks;

namespace NDde
{
    public class DdeException : Exception
    {
        public DdeException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}

namespace NDde.Client
{
    public class DdeClient : IDisposable
    {
        private readonly string pipeName;
        private NamedPipeClientStream pipe;
        private StreamReader reader;
        private StreamWriter writer;

        public DdeClient(string service, string topic)
        {
            this.pipeName = service + "|" + topic;
        }

        public void Connect()
        {
            pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut);
            try
            {
                pipe.Connect(1000);
            }
            catch (TimeoutException ex)
            {
                throw new DdeException("Der DDE-Server " + pipeName + " antwortet nicht.", ex);
            }
            reader = new StreamReader(pipe);
            writer = new StreamWriter(pipe) { NewLine = "\n" };
        }

        public string Request(string item, int timeout)
        {
            writer.WriteLine(item);
            writer.Flush();
            Task<string> value = reader.ReadLineAsync();
            if (!value.Wait(timeout) || value.Result == null)
            {
                throw new DdeException("Keine Antwort auf " + item, null);
            }
            return value.Result;
        }

        public void Disconnect()
        {
            if (pipe != null)
            {
                pipe.Dispose();
                pipe = null;
            }
        }

        public void Dispose()
        {
            Disconnect();
        }
    }
}
