/*
 * Kinds of the callback records the node hands back: none yet, game data and game chat. The first
 * byte of each record holds one of these values.
 */
namespace GalnoZo.JalveDor
{
    public static class SubscribeCallBackType
    {
        public const byte CBT_None = 0;
        public const byte CBT_GameData = 1;
        public const byte CBT_GameChat = 2;
    }
}
