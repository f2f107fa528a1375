/*
 * Builds the bare PNG keep-alive command that AutoPing sends, encoded as UTF-8 bytes.
 */
using System.Text;
using XihSolutions.DotMSN.Core;

namespace Calnorex.Joymsg.DotmsnDataSource
{
    public class PingMessage : NSMessage
    {
        public override byte[] GetBytes()
        {
            return Encoding.UTF8.GetBytes("PNG\r\n");
        }
    }
}
