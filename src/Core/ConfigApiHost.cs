namespace PeldeBex.Core
{
    /// <summary>The session as the game's network object tells it.</summary>
    internal static class ConfigApiHost
    {
        /// <summary>One of SessionDescription's role words.</summary>
        public static string Role()
        {
            ZNet net = ZNet.instance;
            if (net == null) return "none";
            if (net.IsDedicated()) return "dedicated";
            if (!net.IsServer()) return "client";
            // A server that nobody else may join is a solo game.
            return net.m_openServer ? "host" : "solo";
        }

        /// <summary>The loaded world's name, "" when there is none.</summary>
        public static string WorldName()
        {
            ZNet net = ZNet.instance;
            return net == null ? "" : net.GetWorldName() ?? "";
        }
    }
}
