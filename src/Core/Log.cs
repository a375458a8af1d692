using System;
using BepInEx.Logging;

namespace PeldeBex.Core
{
    /// <summary>The mod's log, written through its BepInEx logger.</summary>
    internal static class Log
    {
        private static ManualLogSource _logger;
        private static Func<bool> _debugOn;

        /// <summary>
        /// debugOn is asked at every Debug call, so switching debug logging takes effect at once.
        /// </summary>
        public static void Init(ManualLogSource logger, Func<bool> debugOn)
        {
            _logger = logger;
            _debugOn = debugOn;
        }

        public static void Info(string message)
        {
            _logger?.LogInfo(message);
        }

        public static void Warning(string message)
        {
            _logger?.LogWarning(message);
        }

        public static void Error(string message)
        {
            _logger?.LogError(message);
        }

        public static void Debug(string message)
        {
            if (_logger != null && _debugOn != null && _debugOn()) _logger.LogDebug(message);
        }
    }
}
