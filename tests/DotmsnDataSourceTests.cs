/*
 * Exercises the MSN data source against a fake nameserver: a loopback TcpListener stands in for
 * the server, and the source's events are queued for the tests to take. Each test calls Connect
 * first, which starts the source and accepts its connection. It then scripts server lines with
 * Send and checks the source's replies with Expect or ExpectText. Dispose stops the source and the
 * listener so every test starts fresh.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Calnorex.Joymsg.Interface;
using Xunit;

namespace Calnorex.Joymsg.DotmsnDataSource.Tests
{
    // A TcpListener on loopback plays the nameserver. DOTMSN_SERVER is process-wide, so these tests
    // stay in one class, which xunit runs one test at a time.
    public class DotmsnDataSourceTests : IDisposable
    {
        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly DotmsnDataSource source;
        /// <summary>
        /// The events may be raised off the test thread, so blocking collections hand them over and
        /// TryTake can wait with a timeout.
        /// </summary>
        private readonly BlockingCollection<MessageEventArgs> messages = new BlockingCollection<MessageEventArgs>();
        private readonly BlockingCollection<FriendStatusChangedEventArgs> statuses = new BlockingCollection<FriendStatusChangedEventArgs>();
        private TcpClient client;
        private StreamReader reader;

        public DotmsnDataSourceTests()
        {
            listener.Start();
            // The variable is set before the source is created, so the source finds this test's
            // port.
            Environment.SetEnvironmentVariable("DOTMSN_SERVER", "127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port);
            source = new DotmsnDataSource();
            source.MessageReceived += (sender, e) => messages.Add(e);
            source.FriendStatusChanged += (sender, e) => statuses.Add(e);
        }

        public void Dispose()
        {
            // Stopping the source first means it is not left trying to reach a listener that has
            // gone away.
            source.Stop();
            listener.Stop();
        }

        private void Connect()
        {
            source.Work();
            Accept();
        }

        private void Accept()
        {
            var accepted = listener.AcceptTcpClientAsync();
            // Waiting at most five seconds turns a source that never connects into a failure
            // instead of a hang.
            Assert.True(accepted.Wait(5000), "no connection");
            client = accepted.Result;
            // The read timeout makes the later ReadLine calls fail rather than block forever when
            // the source stays silent.
            client.ReceiveTimeout = 5000;
            reader = new StreamReader(client.GetStream(), Encoding.UTF8);
            Assert.StartsWith("USR 1", reader.ReadLine());
        }

        private void Send(string line)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(line + "\r\n");
            client.GetStream().Write(bytes, 0, bytes.Length);
        }

        // The next line that starts with the command, passing over pings and the like.
        private string Expect(string command)
        {
            string line;
            // The loop body is empty on purpose, since the loop test consumes the skipped lines.
            // If the link closes, ReadLine returns null and StartsWith throws.
            while (!(line = reader.ReadLine()).StartsWith(command + " "))
            {
            }
            return line;
        }

        // The text of the next MSG, read by the byte length its header gives.
        private string ExpectText(string mail)
        {
            string[] header = Expect("MSG").Split(' ');
            Assert.Equal(mail, header[2]);
            // The header's length counts bytes but is used as a character count. That works here
            // because every text the tests send is ASCII.
            var text = new char[int.Parse(header[3])];
            reader.ReadBlock(text, 0, text.Length);
            return new string(text);
        }

        private MessageEventArgs ReceiveMessage()
        {
            // The server-side MSG line carries its text inline after the sender's address and
            // name.
            Send("MSG a@example.com Ann hello");
            Assert.True(messages.TryTake(out MessageEventArgs message, 5000));
            return message;
        }

        [Fact]
        public void SignsInThenSetsPrivacyPresenceAndPings()
        {
            Connect();
            Send("USR 1 OK");
            // Exactly three lines are read, and the checks below accept them in any order.
            string[] lines = { reader.ReadLine(), reader.ReadLine(), reader.ReadLine() };
            Assert.Contains(lines, line => line.StartsWith("BLP ") && line.EndsWith(" AllExceptBlocked"));
            Assert.Contains(lines, line => line.StartsWith("CHG ") && line.EndsWith(" Online"));
            Assert.Contains("PNG", lines);
        }

        [Fact]
        public void MapsEachPresenceToAFriendStatusAndInvitesTheFriendToReply()
        {
            Connect();
            FriendStatusChangedEventArgs e = null;
            var expected = new[]
            {
                ("Online", FriendStatus.FREE), ("Busy", FriendStatus.FREE), ("Phone", FriendStatus.FREE),
                ("Away", FriendStatus.DISTURB), ("BRB", FriendStatus.DISTURB), ("Lunch", FriendStatus.DISTURB),
                ("Idle", FriendStatus.DISTURB), ("Hidden", FriendStatus.OFFLINE), ("Offline", FriendStatus.LEAVE),
            };
            // Every presence must first make the source call the friend with CAL before the
            // matching status event is checked. For example, BRB maps to DISTURB and Offline maps
            // to LEAVE.
            foreach (var (presence, status) in expected)
            {
                Send("NLN " + presence + " a@example.com Ann");
                Assert.EndsWith(" a@example.com", Expect("CAL"));
                Assert.True(statuses.TryTake(out e, 5000), presence);
                Assert.Equal(status, e.Status);
            }
            // e holds the last event, from Offline, and its Requester still routes the reply to
            // the same address.
            source.SendMessage(e.Requester, "hi");
            Assert.Equal("hi" + Environment.NewLine, ExpectText("a@example.com"));
        }

        [Fact]
        public void ReportsAMessageAndSendsTheReplyToItsSender()
        {
            Connect();
            MessageEventArgs message = ReceiveMessage();
            Assert.Equal("hello", message.Message);
            source.SendMessage(message.Requester, "hi");
            Assert.Equal("hi" + Environment.NewLine, ExpectText("a@example.com"));
        }

        [Fact]
        public void SendsALongReplyInChunksOfWholeLines()
        {
            Connect();
            object requester = ReceiveMessage().Requester;
            // There are seven lines of 150 characters each. The expected split below is three,
            // three and one whole lines, each ended with the platform newline.
            string[] lines = Enumerable.Range(0, 7).Select(i => new string((char)('a' + i), 150)).ToArray();
            source.SendMessage(requester, string.Join("\r\n", lines));
            Func<int, int, string> chunk = (first, count) =>
                string.Concat(lines.Skip(first).Take(count).Select(line => line + Environment.NewLine));
            Assert.Equal(chunk(0, 3), ExpectText("a@example.com"));
            Assert.Equal(chunk(3, 3), ExpectText("a@example.com"));
            Assert.Equal(chunk(6, 1), ExpectText("a@example.com"));
            // An empty reply still goes out as one MSG holding a single newline.
            source.SendMessage(requester, "");
            Assert.Equal(Environment.NewLine, ExpectText("a@example.com"));
        }

        [Fact]
        public void AllowsAContactWhoAddsTheAccount()
        {
            Connect();
            // A ReverseList add is answered with an AllowedList add for the same contact.
            Send("ADD 0 ReverseList b@example.com Bob");
            Assert.EndsWith(" AllowedList b@example.com Bob", Expect("ADD"));
        }

        [Fact]
        public void ReconnectsAfterADroppedLinkButNotAfterStop()
        {
            Connect();
            // Closing the link from the server side must make the source connect again, and Accept
            // checks its fresh USR line.
            client.Close();
            Accept();
            source.Stop();
            // After Stop, a null line shows the source closed its socket.
            Assert.Null(reader.ReadLine());
            Thread.Sleep(1000);
            Assert.False(listener.Pending());
        }

        [Fact]
        public void StopsRetryingWhenStoppedDuringAnOutage()
        {
            Connect();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            // With the listener gone, the source's reconnect attempts meet a closed port until
            // Stop.
            listener.Stop();
            client.Close();
            Thread.Sleep(1000);
            source.Stop();
            var back = new TcpListener(IPAddress.Loopback, port);
            back.Start();
            Thread.Sleep(4000);
            // A listener reopened on the same port gets no connection within four seconds, so
            // retrying ended at Stop.
            Assert.False(back.Pending());
            back.Stop();
        }

        [Fact]
        public void RefusesARequesterThatIsNotASwitchboard()
        {
            // No connection is made first, and a plain object is rejected as a requester with
            // InvalidCastException.
            Assert.Throws<InvalidCastException>(() => source.SendMessage(new object(), "hi"));
        }
    }
}
