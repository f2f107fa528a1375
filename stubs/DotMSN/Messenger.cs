// Stand-in for the DotMSN client library, written from this project's calls alone. The MSN network
// is gone: this speaks a plain line protocol over TCP to the nameserver at DOTMSN_SERVER (host:port).
using System;
using System.Collections.Generic;
using System.Text;
using XihSolutions.DotMSN.Core;

namespace XihSolutions.DotMSN
{
    /// <summary>
    /// Messenger ties one SocketMessageProcessor link to one NSMessageHandler: Connect splits the
    /// server setting at its last colon, opens the link with OnLine and OnSignedOff as its
    /// callbacks, and then sends USR with the account. Each line read goes to OnLine, which turns
    /// USR OK, QNG, NLN, ADD ReverseList and MSG lines into events and keeps one Contact per mail.
    /// An MSG line goes to the newest switchboard holding that mail, or to a new conversation's
    /// switchboard. Every outgoing command, switchboard ones included, is written on that same
    /// link, so commands sent before Connect are dropped.
    /// </summary>
    public enum PresenceStatus { Online, Busy, Phone, Away, BRB, Lunch, Idle, Hidden, Offline }

    public enum MSNLists { AllowedList }

    public enum PrivacyMode { AllExceptBlocked }

    public delegate void ConversationCreatedEventHandler(object sender, ConversationCreatedEventArgs e);
    public delegate void PingAnswerEventHandler(object sender, PingAnswerEventArgs e);
    public delegate void SignedOffEventHandler(object sender, SignedOffEventArgs e);
    public delegate void ContactChangedEventHandler(object sender, ContactEventArgs e);
    public delegate void ContactStatusChangedEventHandler(object sender, ContactStatusChangeEventArgs e);
    public delegate void TextMessageReceivedEventHandler(object sender, TextMessageEventArgs e);

    public class ConversationCreatedEventArgs : EventArgs
    {
        public ConversationCreatedEventArgs(Conversation conversation) { Conversation = conversation; }
        public Conversation Conversation { get; }
    }

    public class PingAnswerEventArgs : EventArgs
    {
        public PingAnswerEventArgs(int secondsToWait) { SecondsToWait = secondsToWait; }
        public int SecondsToWait { get; }
    }

    public class SignedOffEventArgs : EventArgs
    {
    }

    public class ContactEventArgs : EventArgs
    {
        public ContactEventArgs(Contact contact) { Contact = contact; }
        public Contact Contact { get; }
    }

    public class ContactStatusChangeEventArgs : ContactEventArgs
    {
        public ContactStatusChangeEventArgs(Contact contact) : base(contact) { }
    }

    public class TextMessageEventArgs : EventArgs
    {
        public TextMessageEventArgs(Contact sender, TextMessage message) { Sender = sender; Message = message; }
        public Contact Sender { get; }
        public TextMessage Message { get; }
    }

    public class TextMessage
    {
        public TextMessage(string text) { Text = text; }
        public string Text { get; }
    }

    public class Contact
    {
        public string Mail { get; set; }
        public string Name { get; set; }
        public PresenceStatus Status { get; set; }
        public bool OnAllowedList { get; set; }
        public bool OnForwardList { get; set; }
    }

    public class Credentials
    {
        public string ClientID { get; set; }
        public string ClientCode { get; set; }
        public string Account { get; set; }
        public string Password { get; set; }
    }

    public class Conversation
    {
        public Conversation(SBMessageHandler switchboard) { Switchboard = switchboard; }
        public SBMessageHandler Switchboard { get; }
    }

    // Carries a conversation over the nameserver link, to the one contact it invited or was written on by.
    public class SBMessageHandler
    {
        private readonly SocketMessageProcessor processor;
        internal string Mail;

        internal SBMessageHandler(SocketMessageProcessor processor) { this.processor = processor; }

        public event TextMessageReceivedEventHandler TextMessageReceived;

        public void Invite(string mail)
        {
            Mail = mail;
            processor.SendMessage(new NSMessage("CAL", mail));
        }

        public void SendTextMessage(TextMessage message)
        {
            processor.SendMessage(new NSMessage("MSG", Mail, Encoding.UTF8.GetByteCount(message.Text)) { Payload = message.Text });
        }

        internal void OnTextMessageReceived(Contact sender, string text)
        {
            TextMessageReceived?.Invoke(this, new TextMessageEventArgs(sender, new TextMessage(text)));
        }
    }

    public class NSMessageHandler
    {
        private readonly Messenger messenger;
        private readonly Dictionary<string, Contact> contacts = new Dictionary<string, Contact>();

        internal NSMessageHandler(Messenger messenger) { this.messenger = messenger; }

        public event PingAnswerEventHandler PingAnswer;
        public event EventHandler SignedIn;
        public event SignedOffEventHandler SignedOff;
        public event ContactChangedEventHandler ReverseAdded;
        public event ContactStatusChangedEventHandler ContactStatusChanged;

        public void AddContactToList(Contact contact, MSNLists list)
        {
            messenger.NameserverProcessor.SendMessage(new NSMessage("ADD", list, contact.Mail, contact.Name));
        }

        public void SetPrivacyMode(PrivacyMode mode)
        {
            messenger.NameserverProcessor.SendMessage(new NSMessage("BLP", mode));
        }

        public void SetPresenceStatus(PresenceStatus status)
        {
            messenger.NameserverProcessor.SendMessage(new NSMessage("CHG", status));
        }

        private Contact GetContact(string mail, string name)
        {
            lock (contacts)
            {
                if (!contacts.TryGetValue(mail, out Contact contact))
                    contacts[mail] = contact = new Contact { Mail = mail };
                contact.Name = name;
                return contact;
            }
        }

        internal void OnSignedOff()
        {
            SignedOff?.Invoke(this, new SignedOffEventArgs());
        }

        // USR trid OK, QNG n, NLN status mail name, ADD 0 ReverseList mail name, MSG mail name text.
        internal void OnLine(string line)
        {
            string[] words = line.Split(' ', 4);
            if (words[0] == "USR" && words.Length > 2 && words[2] == "OK")
                SignedIn?.Invoke(this, EventArgs.Empty);
            else if (words[0] == "QNG" && words.Length > 1 && int.TryParse(words[1], out int seconds))
                PingAnswer?.Invoke(this, new PingAnswerEventArgs(seconds));
            else if (words[0] == "NLN" && words.Length == 4 && Enum.TryParse(words[1], out PresenceStatus status))
            {
                Contact contact = GetContact(words[2], words[3]);
                contact.Status = status;
                ContactStatusChanged?.Invoke(this, new ContactStatusChangeEventArgs(contact));
            }
            else if (words[0] == "ADD" && words.Length == 4 && words[2] == "ReverseList" && words[3].Contains(' '))
            {
                string[] contact = words[3].Split(' ', 2);
                ReverseAdded?.Invoke(this, new ContactEventArgs(GetContact(contact[0], contact[1])));
            }
            else if (words[0] == "MSG" && words.Length == 4)
                messenger.GetSwitchboard(words[1]).OnTextMessageReceived(GetContact(words[1], words[2]), words[3]);
        }
    }

    public class Messenger
    {
        private readonly string server = Environment.GetEnvironmentVariable("DOTMSN_SERVER") ?? "localhost:1863";
        private readonly List<SBMessageHandler> switchboards = new List<SBMessageHandler>();

        public Messenger()
        {
            Nameserver = new NSMessageHandler(this);
        }

        public Credentials Credentials { get; } = new Credentials();
        public NSMessageHandler Nameserver { get; }
        public SocketMessageProcessor NameserverProcessor { get; } = new SocketMessageProcessor();

        public event ConversationCreatedEventHandler ConversationCreated;

        public Conversation CreateConversation()
        {
            Conversation conversation = new Conversation(new SBMessageHandler(NameserverProcessor));
            lock (switchboards)
                switchboards.Add(conversation.Switchboard);
            ConversationCreated?.Invoke(this, new ConversationCreatedEventArgs(conversation));
            return conversation;
        }

        // The newest switchboard that invited or talked with this mail, else a new conversation's.
        internal SBMessageHandler GetSwitchboard(string mail)
        {
            lock (switchboards)
            {
                SBMessageHandler found = switchboards.FindLast(switchboard => switchboard.Mail == mail);
                if (found != null)
                    return found;
            }
            SBMessageHandler created = CreateConversation().Switchboard;
            created.Mail = mail;
            return created;
        }

        public void Connect()
        {
            int colon = server.LastIndexOf(':');
            NameserverProcessor.Connect(server.Substring(0, colon), int.Parse(server.Substring(colon + 1)), Nameserver.OnLine, Nameserver.OnSignedOff);
            NameserverProcessor.SendMessage(new NSMessage("USR", Credentials.Account));
        }

        public void Disconnect()
        {
            NameserverProcessor.Disconnect();
        }
    }
}
