/*
 * Creates a new MessageHandler on each call and returns it typed as IMessageHandler.
 */
using MelnoTec.DATEVconnect;

namespace TorroNix.DatevExport
{
    public class MessageHandlerFactory
    {
        public MessageHandlerFactory()
        {}

        public IMessageHandler CreateNewMsgHandler()
        {
            return new MessageHandler();
        }
    }
}
