/*
 * Wraps the delegate dictionary that a mod stored in the AppDomain under
 * ConfigApiContract.DataKey(guid), and accepts it only when its ApiVersion reports 1. Each member
 * looks up a delegate by name and casts it to the expected signature. A missing name, a different
 * signature, or an exception yields a fallback value, or null or false for the methods that take
 * arguments. Properties call into the mod on every read and are not cached.
 */
using System;
using System.Collections.Generic;

namespace PeldeBex.Althing
{
    /// <summary>
    /// One mod that has offered its settings through the shared AppDomain contract in
    /// PeldeBex.Core.ConfigApiContract. Every call into the mod may find the delegate missing or
    /// throwing. A missing method means "this mod offers nothing here" and reads as such, never as a
    /// crash.
    /// </summary>
    internal sealed class SyncedApi
    {
        /// <summary>
        /// The same dictionary object the mod stored, so delegates it adds or replaces later are
        /// seen.
        /// </summary>
        private readonly Dictionary<string, Delegate> _api;

        private SyncedApi(string guid, Dictionary<string, Delegate> api)
        {
            Guid = guid;
            _api = api;
        }

        public string Guid { get; }

        /// <summary>The mod's API, or null when it has not published one or not this version of it.</summary>
        public static SyncedApi Find(string guid)
        {
            try
            {
                var found =
                    AppDomain.CurrentDomain.GetData(Core.ConfigApiContract.DataKey(guid))
                    as Dictionary<string, Delegate>;
                if (found == null) return null;

                var version = Get<Func<int>>(found, "ApiVersion");
                // A missing ApiVersion, or any version other than 1, reads as no API at all.
                return version == null || version() != 1 ? null : new SyncedApi(guid, found);
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static T Get<T>(Dictionary<string, Delegate> api, string name) where T : class
        {
            // An entry of a different delegate type becomes null through the as cast.
            return api.TryGetValue(name, out var found) ? found as T : null;
        }

        private T Call<T>(string name, Func<Func<T>, T> invoke, T fallback)
        {
            try
            {
                var method = Get<Func<T>>(_api, name);
                // The invoke lambda runs inside the try, so a throwing delegate also yields the
                // fallback.
                return method == null ? fallback : invoke(method);
            }
            catch (Exception)
            {
                return fallback;
            }
        }

        /// <summary>
        /// Active defaults to true, while CanChangeServer and Connected default to false when the
        /// mod does not answer.
        /// </summary>
        public bool Active => Call(nameof(Active), f => f(), true);

        public string Role => Call(nameof(Role), f => f(), "none");

        public string World => Call(nameof(World), f => f(), "");

        public bool CanChangeServer => Call(nameof(CanChangeServer), f => f(), false);

        public bool Connected => Call(nameof(Connected), f => f(), false);

        public int ChangeCounter => Call(nameof(ChangeCounter), f => f(), 0);

        /// <summary>
        /// A null array from the mod also becomes empty.
        /// </summary>
        public string[] Keys => Call(nameof(Keys), f => f(), Array.Empty<string>()) ?? Array.Empty<string>();

        public string[] Describe(string key) => One(nameof(Describe), key);

        public string[] Options(string key) => One(nameof(Options), key) ?? Array.Empty<string>();

        public string[] Values(string key) => One(nameof(Values), key);

        public string[] LastResult => Call<string[]>(nameof(LastResult), f => f(), null);

        private string[] One(string name, string key)
        {
            // Returns null when the delegate is missing or throws. Options maps that null to an
            // empty array.
            try { return Get<Func<string, string[]>>(_api, name)?.Invoke(key); }
            catch (Exception) { return null; }
        }

        public bool Request(string key, string valueText, string scope)
        {
            try
            {
                var method = Get<Func<string, string, string, bool>>(_api, nameof(Request));
                // False when the mod has no Request. An exception is logged and also gives false.
                return method != null && method(key, valueText, scope);
            }
            catch (Exception e)
            {
                Core.Log.Warning($"A settings request to {Guid} failed: {e.Message}");
                return false;
            }
        }

        public void OnResult(Action<string, string, string, bool, string> callback)
        {
            // A mod without OnResult gets no callback, and the result listener never hears from
            // it.
            try { Get<Action<Action<string, string, string, bool, string>>>(_api, nameof(OnResult))?.Invoke(callback); }
            catch (Exception e) { Core.Log.Warning($"Could not listen for answers from {Guid}: {e.Message}"); }
        }
    }
}
