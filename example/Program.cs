// Example host: does the host's part and no more. It loads DotmsnDataSource as an IDataSource,
// echoes each message back to its sender, prints each friend's status, and stops on Enter.
using System;
using System.Reflection;
using Calnorex.Joymsg.Interface;
using log4net;
using log4net.Config;

namespace Calnorex.Joymsg.Example
{
    public class Program
    {
        public static void Main()
        {
            BasicConfigurator.Configure(LogManager.GetRepository(Assembly.GetEntryAssembly()));
            IDataSource source = new DotmsnDataSource.DotmsnDataSource();
            source.MessageReceived += (sender, e) =>
            {
                Console.WriteLine("Message: {0}", e.Message);
                source.SendMessage(e.Requester, e.Message);
            };
            source.FriendStatusChanged += (sender, e) => Console.WriteLine("Status: {0}", e.Status);
            source.Work();
            Console.ReadLine();
            source.Stop();
        }
    }
}
