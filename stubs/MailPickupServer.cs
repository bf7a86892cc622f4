// Stand-in for the farm's outbound SMTP server: takes mail on a port of this machine and writes each message
// as an .eml file into a pickup folder, where the example's reader and the tests find it.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Microsoft.SharePoint.Administration
{
    public sealed class MailPickupServer : IDisposable
    {
        private readonly TcpListener listener;
        private readonly string folder;

        public MailPickupServer(int port, string pickupFolder)
        {
            folder = pickupFolder;
            Directory.CreateDirectory(folder);
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            using (StreamReader reader = new StreamReader(stream, Encoding.ASCII))
            using (StreamWriter writer = new StreamWriter(stream, Encoding.ASCII) { NewLine = "\r\n", AutoFlush = true })
            {
                writer.WriteLine("220 localhost SMTP ready");
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    string command = line.Length < 4 ? line.ToUpperInvariant() : line.Substring(0, 4).ToUpperInvariant();
                    if (command == "QUIT") { writer.WriteLine("221 Bye"); return; }
                    // Every command other than DATA and QUIT, including MAIL FROM and RCPT TO,
                    // gets 250 OK without any check, unlike a real SMTP server; recipients are not
                    // recorded, so each .eml holds only the DATA text.
                    if (command != "DATA") { writer.WriteLine("250 OK"); continue; }
                    writer.WriteLine("354 End data with <CR><LF>.<CR><LF>");
                    StringBuilder message = new StringBuilder();
                    while ((line = reader.ReadLine()) != null && line != ".")
                    {
                        message.Append(line.StartsWith("..", StringComparison.Ordinal) ? line.Substring(1) : line).Append("\r\n");
                    }
                    string name = Path.Combine(folder, DateTime.Now.ToString("yyyyMMddHHmmssfff") + "-" + Guid.NewGuid().ToString("N") + ".eml");
                    File.WriteAllText(name + ".tmp", message.ToString());
                    File.Move(name + ".tmp", name);
                    writer.WriteLine("250 OK");
                }
            }
        }

        public void Dispose() { listener.Stop(); }
    }
}
