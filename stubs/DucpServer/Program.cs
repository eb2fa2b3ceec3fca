// Stand-in-Server für das DUCP-Protokoll (shared/PROTOCOL.md): nimmt einen Client an, prüft dessen
// Anmeldung und spielt dann ein Skript von der Standardeingabe ab.
// Aufruf: mono DucpServer.exe PORT BENUTZER PASSWORT [FEATURES] < skript
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace DucpServer
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            return Run(listener, args[1], args[2], args.Length > 3 ? args[3] : "", Console.In, Console.Out);
        }

        /// <summary>
        /// Bedient einen Client auf dem gestarteten listener; log erhält "> gesendet" und "< empfangen"
        /// </summary>
        public static int Run(TcpListener listener, string user, string password, string features, TextReader script, TextWriter log)
        {
            using (TcpClient client = listener.AcceptTcpClient())
            try
            {
                listener.Stop();
                Stream stream = client.GetStream();
                string[] login = (ReadLine(stream, log) ?? "").Split('\t');
                if (login[0] != "LGI" || login.Length < 3 || login[1] != user || login[2] != password)
                {
                    Send(stream, log, "ERR\tBenutzer oder Passwort ist falsch.");
                    return 1;
                }
                Send(stream, log, "OK\t" + features);

                string line;
                while ((line = script.ReadLine()) != null)
                {
                    if (line.StartsWith(">bin "))
                    {
                        byte[] bytes = File.ReadAllBytes(line.Substring(5));
                        Send(stream, log, bytes.Length.ToString());
                        stream.Write(bytes, 0, bytes.Length);
                    }
                    else if (line.StartsWith("<bin "))
                    {
                        byte[] bytes = new byte[long.Parse(ReadLine(stream, log))];
                        for (int read = 0; read < bytes.Length; )
                        {
                            read += stream.Read(bytes, read, bytes.Length - read);
                        }
                        File.WriteAllBytes(line.Substring(5), bytes);
                    }
                    else if (line.StartsWith("> "))
                    {
                        Send(stream, log, line.Substring(2).Replace('|', '\t'));
                    }
                    else if (line.StartsWith("<"))
                    {
                        string read;
                        do
                        {
                            read = ReadLine(stream, log);
                        }
                        while (read != null && !read.StartsWith(line.Substring(1).Trim().Replace('|', '\t')));
                    }
                }
                while (ReadLine(stream, log) != null)
                {
                }
            }
            catch (IOException)
            {
                log.WriteLine("Die Verbindung wurde getrennt.");
            }
            return 0;
        }

        private static string ReadLine(Stream stream, TextWriter log)
        {
            MemoryStream bytes = new MemoryStream();
            int b;
            while ((b = stream.ReadByte()) != 13)
            {
                if (b == -1)
                {
                    return null;
                }
                bytes.WriteByte((byte)b);
            }
            string line = Encoding.Default.GetString(bytes.ToArray()).TrimStart('\uFEFF');
            log.WriteLine("< " + line.Replace('\t', '|'));
            return line;
        }

        private static void Send(Stream stream, TextWriter log, string line)
        {
            byte[] bytes = Encoding.Default.GetBytes(line + "\r");
            stream.Write(bytes, 0, bytes.Length);
            log.WriteLine("> " + line.Replace('\t', '|'));
        }
    }
}
