// Stand-in for the DotMSN client library's core types, written from this project's calls alone.
// It speaks a plain line protocol over TCP to the nameserver named in DOTMSN_SERVER.
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace XihSolutions.DotMSN.Core
{
    public class NSMessage
    {
        internal int TransactionID;
        internal string Payload = "";
        private readonly string command;
        private readonly object[] values;

        public NSMessage()
        {
        }

        internal NSMessage(string command, params object[] values)
        {
            this.command = command;
            this.values = values;
        }

        public virtual byte[] GetBytes()
        {
            return Encoding.UTF8.GetBytes(string.Join(" ", new object[] { command, TransactionID }.Concat(values)) + "\r\n" + Payload);
        }
    }

    public class SocketMessageProcessor
    {
        private readonly object sync = new object();
        private TcpClient client;
        private int transactionID;

        public event EventHandler ConnectionEstablished;

        internal void Connect(string host, int port, Action<string> lineReceived, Action closed)
        {
            TcpClient link = new TcpClient(host, port);
            lock (sync)
            {
                client = link;
                transactionID = 0;
            }
            ConnectionEstablished?.Invoke(this, EventArgs.Empty);
            new Thread(() => Read(link, lineReceived, closed)) { IsBackground = true }.Start();
        }

        // Reads the link until OUT or its end, then closes it and reports that once.
        private void Read(TcpClient link, Action<string> lineReceived, Action closed)
        {
            try
            {
                StreamReader reader = new StreamReader(link.GetStream(), Encoding.UTF8);
                string line;
                while ((line = reader.ReadLine()) != null && line.Split(' ')[0] != "OUT")
                    lineReceived(line);
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException)
            {
            }
            Close(link);
            closed();
        }

        private void Close(TcpClient link)
        {
            lock (sync)
            {
                link?.Close();
                if (client == link)
                    client = null;
            }
        }

        internal void Disconnect()
        {
            Close(client);
        }

        // What is sent while no link is open, or while it breaks, is dropped.
        public void SendMessage(NSMessage message)
        {
            lock (sync)
            {
                if (client == null)
                    return;
                message.TransactionID = ++transactionID;
                byte[] bytes = message.GetBytes();
                try
                {
                    client.GetStream().Write(bytes, 0, bytes.Length);
                }
                catch (IOException)
                {
                }
            }
        }
    }
}
