/*
 * Accepts SMTP connections on loopback port 25, answers each command with a fixed reply, and
 * appends every message body line to one shared buffer that Mails reads under the same lock. A
 * background loop accepts clients and hands each one to its own task. Dispose stops the listener,
 * which ends that loop through one of the exceptions it catches.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace DataProvider.Tests.Support
{
    /// <summary>
    /// A mail server on 127.0.0.1:25 (the port SmtpClient uses) that takes the mails sent to it; Mails
    /// holds each one's SMTP text.
    /// </summary>
    public sealed class SmtpCatcher : IDisposable
    {
        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 25);
        private readonly StringBuilder mails = new StringBuilder();

        public SmtpCatcher()
        {
            listener.Start();
            Task.Run(Serve);
        }

        public string Mails { get { lock (mails) return mails.ToString(); } }

        private async Task Serve()
        {
            try
            {
                while (true)
                {
                    // After Dispose stops the listener, this pending accept throws, and the
                    // catches below end the loop quietly.
                    TcpClient client = await listener.AcceptTcpClientAsync();
                    _ = Task.Run(() => Talk(client));
                }
            }
            catch (ObjectDisposedException) { }
            catch (SocketException) { }
        }

        // Each client on its own: a sender may keep its connection open.
        private void Talk(TcpClient client)
        {
            using (client)
            using (StreamReader reader = new StreamReader(client.GetStream(), Encoding.ASCII))
            using (StreamWriter writer = new StreamWriter(client.GetStream(), Encoding.ASCII) { AutoFlush = true, NewLine = "\r\n" })
            {
                writer.WriteLine("220 localhost ready");
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    // Only the first word is checked, so commands such as "MAIL FROM:..." and
                    // "RCPT TO:..." both get the plain 250 reply.
                    string verb = line.Split(' ')[0].ToUpperInvariant();
                    if (verb == "DATA")
                    {
                        writer.WriteLine("354 go on");
                        // Lines up to the lone "." terminator are stored exactly as sent, and the
                        // terminator itself is not stored.
                        while ((line = reader.ReadLine()) != null && line != ".")
                            lock (mails) mails.AppendLine(line);
                        writer.WriteLine("250 taken");
                    }
                    else if (verb == "QUIT")
                    {
                        writer.WriteLine("221 bye");
                        break;
                    }
                    else
                    {
                        writer.WriteLine("250 ok");
                    }
                }
            }
        }

        public void Dispose() => listener.Stop();
    }
}
