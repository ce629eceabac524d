/*
 * Holds one shared logger that checks a numeric level before handing each message to a BepInEx log
 * source. GetLogger with arguments builds a new instance and makes it the shared one; GetLogger
 * without arguments returns the latest one, or null before the first such call.
 */
using BepInEx.Logging;

namespace soldavex.ValheimMods
{
    /// <summary>The plugin's logger: each message is written only while LogLevel (1 to 5) reaches its level.</summary>
    public class Logging
    {
        private static Logging logger;
        private readonly ManualLogSource source;

        private Logging(int level, string mod)
        {
            LogLevel = level;
            source = new ManualLogSource(mod);
        }

        public int LogLevel { get; set; }

        public static Logging GetLogger(int level, string mod)
        {
            logger = new Logging(level, mod);
            return logger;
        }

        public static Logging GetLogger()
        {
            return logger;
        }

        public void Trace(string message)
        {
            // Trace and Debug both go out as debug messages and differ only in the level they
            // need; at level 1 none of these methods write anything.
            if (LogLevel >= 5) source.LogDebug(message);
        }

        public void Debug(string message)
        {
            if (LogLevel >= 4) source.LogDebug(message);
        }

        public void Info(string message)
        {
            if (LogLevel >= 3) source.LogInfo(message);
        }

        public void Warning(string message)
        {
            if (LogLevel >= 2) source.LogWarning(message);
        }
    }
}
