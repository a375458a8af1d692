namespace PeldeBex.Core
{
    /// <summary>
    /// Where a suite mod publishes its settings API: a Dictionary&lt;string, Delegate&gt; keyed by the
    /// names in ConfigApiNames, stored as AppDomain data under DataKey(guid).
    /// </summary>
    internal static class ConfigApiContract
    {
        public const string KeyPrefix = "PeldeBex.ConfigApi.";

        public static string DataKey(string guid)
        {
            return KeyPrefix + guid;
        }
    }
}
