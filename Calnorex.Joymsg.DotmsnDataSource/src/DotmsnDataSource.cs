/*
 * Connects one messenger account to the IDataSource interface. Work signs in. Contacts who add
 * this account are allowed automatically. Each contact presence change becomes a
 * FriendStatusChanged event and each incoming text becomes a MessageReceived event. After sign-in
 * a timer pings the nameserver every 30 seconds. On sign-off that timer is disposed and, unless
 * Stop has cleared doReconnect, ReConnect retries until it connects again. Replies go out through
 * SendMessage, which needs a switchboard handler as the requester and splits long text into
 * several messages.
 */
using System;
using System.Configuration;
using Calnorex.Joymsg.Interface;
using log4net;
using XihSolutions.DotMSN;
using XihSolutions.DotMSN.Core;

namespace Calnorex.Joymsg.DotmsnDataSource
{
    public class DotmsnDataSource : Calnorex.Joymsg.Interface.IDataSource
    {
        private ILog log;

        private Messenger messenger;

        /// <summary>
        /// Only Stop clears this. While it is true, every sign-off starts ReConnect, and the retry
        /// loop keeps running.
        /// </summary>
        private Boolean doReconnect = true;

        public DotmsnDataSource()
        {
            log = LogManager.GetLogger(typeof(DotmsnDataSource));
            log.Info("Start");
            messenger = new Messenger();


            //设置账号
            messenger.Credentials.ClientID = "YOUR_CLIENT_ID";
            messenger.Credentials.ClientCode = "YOUR_CLIENT_CODE";

            // A missing dotmsn:account key in the app settings leaves the account null.
            messenger.Credentials.Account = ConfigurationManager.AppSettings["dotmsn:account"];
            messenger.Credentials.Password = "YOUR_PASSWORD";

            messenger.ConversationCreated += new ConversationCreatedEventHandler(messenger_ConversationCreated);
            messenger.Nameserver.PingAnswer += new PingAnswerEventHandler(Nameserver_PingAnswer);
            messenger.Nameserver.SignedIn += new EventHandler(Nameserver_SignedIn);
            messenger.Nameserver.SignedOff += new SignedOffEventHandler(Nameserver_SignedOff);
            messenger.Nameserver.ReverseAdded += new ContactChangedEventHandler(Nameserver_ReverseAdded);
            ((SocketMessageProcessor)messenger.NameserverProcessor).ConnectionEstablished += new EventHandler(NameserverProcessor_ConnectionEstablished);
            messenger.Nameserver.ContactStatusChanged += new XihSolutions.DotMSN.ContactStatusChangedEventHandler(Nameserver_ContactStatusChanged);
        }

        //好友状态改变事件
        void Nameserver_ContactStatusChanged(object sender, XihSolutions.DotMSN.ContactStatusChangeEventArgs e)
        {
            //每次状态改变的时候都创建一个新的通知对象

            Conversation conversation = messenger.CreateConversation();
            // Each status change opens a new conversation and invites that contact, so the event
            // carries a switchboard that a consumer can pass back to SendMessage as the requester.
            conversation.Switchboard.Invite(e.Contact.Mail);

            // A status that no case lists raises no event, but its conversation has already been
            // created above.
            switch (e.Contact.Status)
            {
                case XihSolutions.DotMSN.PresenceStatus.Away:       //离开
                case XihSolutions.DotMSN.PresenceStatus.BRB:        //马上回来
                case XihSolutions.DotMSN.PresenceStatus.Lunch:      //外出就餐
                case XihSolutions.DotMSN.PresenceStatus.Idle:       //闲置
                    OnFriendStatusChanged(
                        new FriendStatusChangedEventArgs(conversation.Switchboard, FriendStatus.DISTURB));
                    break;
                case XihSolutions.DotMSN.PresenceStatus.Online:     //在线
                case XihSolutions.DotMSN.PresenceStatus.Busy:       //忙碌
                case XihSolutions.DotMSN.PresenceStatus.Phone:      //接听电话
                    OnFriendStatusChanged(
                        new FriendStatusChangedEventArgs(conversation.Switchboard, FriendStatus.FREE));
                    break;
                case XihSolutions.DotMSN.PresenceStatus.Hidden:     //隐藏
                    OnFriendStatusChanged(
                        new FriendStatusChangedEventArgs(conversation.Switchboard, FriendStatus.OFFLINE));
                    break;
                case XihSolutions.DotMSN.PresenceStatus.Offline:    //离线
                    OnFriendStatusChanged(
                        new FriendStatusChangedEventArgs(conversation.Switchboard, FriendStatus.LEAVE));
                    break;
            }
        }


        void NameserverProcessor_ConnectionEstablished(object sender, EventArgs e)
        {
            log.Info("建立连接");
        }

        void Nameserver_ReverseAdded(object sender, XihSolutions.DotMSN.ContactEventArgs e)
        {
            log.InfoFormat("{0} 加我为好友", e.Contact.Name);
            // Anyone who adds this account is put on the allowed list, and the local contact flags
            // are set to match without waiting for the server.
            messenger.Nameserver.AddContactToList(e.Contact, XihSolutions.DotMSN.MSNLists.AllowedList);
            e.Contact.OnAllowedList = true;
            e.Contact.OnForwardList = true;
        }

        void Nameserver_SignedOff(object sender, XihSolutions.DotMSN.SignedOffEventArgs e)
        {
            //非正常退出立马重连，正常退出除外
            if (timer != null)
            {
                // Disposing the timer stops pings on the dead connection. SignedIn creates a fresh
                // timer after a reconnect, so at most one exists at a time.
                timer.Dispose();
                timer = null;
            }
            if (doReconnect)
                ReConnect();
        }

        void Nameserver_SignedIn(object sender, EventArgs e)
        {
            // A due time of 0 sends the first ping at once, then one every 30000 ms on a
            // thread-pool thread.
            timer = new System.Threading.Timer(AutoPing,
                null, 0, 30 * 1000);
            messenger.Nameserver.SetPrivacyMode(PrivacyMode.AllExceptBlocked);
            messenger.Nameserver.SetPresenceStatus(XihSolutions.DotMSN.PresenceStatus.Online);
            log.Info("已登录");
        }

        void Nameserver_PingAnswer(object sender, XihSolutions.DotMSN.PingAnswerEventArgs e)
        {
            log.DebugFormat("PingAnswer {0}", e.SecondsToWait);
        }

        System.Threading.Timer timer;

        /// <summary>
        /// 断开时会触发重新连接事件。连接建立会创建定时器
        /// </summary>
        /// <param name="stateInfo"></param>
        public void AutoPing(Object stateInfo)
        {
            ((SocketMessageProcessor)this.messenger.NameserverProcessor).SendMessage(new PingMessage());
        }

        void messenger_ConversationCreated(object sender, ConversationCreatedEventArgs e)
        {
            // This covers conversations opened by the status handler as well as those started by
            // contacts.
            e.Conversation.Switchboard.TextMessageReceived += new TextMessageReceivedEventHandler(Switchboard_TextMessageReceived);
        }

        void Switchboard_TextMessageReceived(object sender, TextMessageEventArgs e)
        {
            log.DebugFormat("收到{0}的消息:{1}", e.Sender.Name, e.Message.Text);
            // The sender is the switchboard that received the text, so consumers can hand it back
            // to SendMessage(Object, string) to reply in the same conversation.
            OnMessageReceived(new MessageEventArgs(sender, e.Message.Text));
        }

        private void ReConnect()
        {
            // Retries every 3 seconds, in a loop so that a long outage does not grow the stack,
            // until it connects or Stop clears doReconnect.
            while (doReconnect)
            {
                // Disconnecting first drops any half-open session before Connect. An exception
                // from either call leads to a 3-second sleep and another attempt. This loop blocks
                // the thread that raised SignedOff until a connect succeeds or Stop runs.
                try
                {
                    log.Info("断开链接中");
                    this.messenger.Disconnect();
                    log.Info("重新连接中");
                    this.messenger.Connect();
                    return;
                }
                catch (Exception e)
                {
                    log.Warn("链接错误,重试",e);
                    System.Threading.Thread.Sleep(3000);
                }
            }
        }

        private void SendMessage(SBMessageHandler handler, string message)
        {
            // Only "\r\n" splits the text. Whole lines are packed until the buffer reaches 400
            // characters, so a chunk can run one line past that. For example, three 300-character
            // lines send 604 characters (two lines plus newlines) and then 302. AppendLine ends
            // every chunk with a newline, and an empty message sends only a newline.
            string[] lines = message.Split(new string[] { "\r\n" }, StringSplitOptions.None);

            var sb = new System.Text.StringBuilder();
            int i = 0;
            while (i < lines.Length)
            {
                while (sb.Length < 400 && i <= lines.Length - 1)
                {
                    sb.AppendLine(lines[i++]);
                }
                handler.SendTextMessage(new TextMessage(sb.ToString()));
                sb.Remove(0, sb.Length);
            }
            if (sb.Length > 0)
                handler.SendTextMessage(new TextMessage(sb.ToString()));
        }

        public void SendMessage(Object requester, string message)
        {
            // A requester that is not an SBMessageHandler throws InvalidCastException here.
            SendMessage((SBMessageHandler)requester, message);
        }

        public void Work()
        {
            try
            {
                // A failed first connect is only logged. ReConnect runs only from SignedOff, so
                // nothing retries this call.
                messenger.Connect();
            }
            catch (Exception ex)
            {
                log.Warn(ex.Message);
            }
        }

        public void Stop()
        {
            // This flag is cleared before Disconnect so that the SignedOff raised by this
            // disconnect does not start reconnecting.
            doReconnect = false;
            try
            {
                messenger.Disconnect();
            }
            catch (Exception ex)
            {
                log.Warn(ex.Message);
            }
        }

        public event EventHandler<Calnorex.Joymsg.Interface.MessageEventArgs> MessageReceived;

        protected void OnMessageReceived(Calnorex.Joymsg.Interface.MessageEventArgs e)
        {
            // Copying to a local keeps the null check and the call on the same delegate if the
            // last subscriber leaves in between.
            var handler = MessageReceived;
            if (handler != null)
                handler(this, e);
        }

        public event EventHandler<Calnorex.Joymsg.Interface.FriendStatusChangedEventArgs> FriendStatusChanged;

        protected void OnFriendStatusChanged(Calnorex.Joymsg.Interface.FriendStatusChangedEventArgs e)
        {
            var handler = FriendStatusChanged;
            if (handler != null)
                handler(this, e);
        }
    }
}
