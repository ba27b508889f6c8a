/*
 * Byte codes for tag message types: subscribe, room and chat.
 */
namespace midaRia
{
    public static class TagMsgType
    {
        public const byte subscribe = 0;
        public const byte room = 1;
        public const byte chat = 2;
    }
}
