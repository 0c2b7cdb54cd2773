// Plain stand-in for the game's script hook (ScriptHookVDotNet3), written from the calls in src/:
// what the game would put on screen goes to standard output, one line each.
using System;

namespace GTA.UI
{
    public static class Screen
    {
        public static void ShowSubtitle(string message, int duration)
        {
            Console.WriteLine("[subtitle " + duration + "ms] " + message.Replace("\n", " | "));
        }
    }

    public static class Notification
    {
        public static void PostTicker(string message, bool isImportant, bool cacheMessage)
        {
            Console.WriteLine("[ticker] " + message);
        }
    }
}
