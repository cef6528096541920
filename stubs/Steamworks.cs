// Stand-in for Steamworks.NET and its SteamManager sample behaviour. No Steam client is here:
// the stand-in reports a local user and keeps the achievements in a file under the data folder.
// SteamManager.Initialized is true so the game's achievement sync can run against this store.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace Steamworks
{
    public struct AppId_t { public uint m_AppId; public AppId_t(uint id) { m_AppId = id; } }
    public enum EAccountType { k_EAccountTypeInvalid = 0, k_EAccountTypeIndividual = 1 }
    public struct CSteamID
    {
        public ulong m_SteamID;
        public CSteamID(ulong id) { m_SteamID = id; }
        public bool IsValid() => m_SteamID != 0;
        public EAccountType GetEAccountType() => m_SteamID != 0 ? EAccountType.k_EAccountTypeIndividual : EAccountType.k_EAccountTypeInvalid;
    }
    public enum EResult { k_EResultNone = 0, k_EResultOK = 1, k_EResultFail = 2 }
    public struct UserStatsStored_t { public ulong m_nGameID; public EResult m_eResult; }

    public static class SteamUtils
    {
        /// <summary>The app id the local client runs as: like Steam's API, read from
        /// steam_appid.txt in the working folder; 0 without one.</summary>
        public static uint AppId = File.Exists("steam_appid.txt") && uint.TryParse(File.ReadAllText("steam_appid.txt").Trim(), out var id) ? id : 0;
        public static AppId_t GetAppID() => new AppId_t(AppId);
    }

    public static class SteamUser
    {
        public static ulong LocalUserId = 76561190000000001UL;
        public static CSteamID GetSteamID() => new CSteamID(LocalUserId);
    }

    public static class SteamUserStats
    {
        /// <summary>Achievement api names the store knows (the start registers them).</summary>
        public static readonly List<string> Known = new List<string>();
        private static string FilePath => Path.Combine(Application.persistentDataPath, "steam_achievements.txt");
        private static HashSet<string> Achieved => new HashSet<string>(File.Exists(FilePath) ? File.ReadAllLines(FilePath) : new string[0]);
        private static readonly HashSet<string> _pending = new HashSet<string>();

        public static uint GetNumAchievements() => (uint)Known.Count;
        public static bool GetAchievement(string name, out bool achieved)
        {
            achieved = Achieved.Contains(name) || _pending.Contains(name);
            return Known.Contains(name);
        }
        public static bool SetAchievement(string name)
        {
            if (!Known.Contains(name)) return false;
            _pending.Add(name);
            return true;
        }
        public static bool StoreStats()
        {
            var all = Achieved;
            all.UnionWith(_pending);
            _pending.Clear();
            File.WriteAllLines(FilePath, all.OrderBy(x => x));
            Callbacks.Raise(new UserStatsStored_t { m_nGameID = SteamUtils.AppId, m_eResult = EResult.k_EResultOK });
            return true;
        }
    }

    internal static class Callbacks
    {
        internal static readonly List<object> live = new List<object>();
        internal static void Raise<T>(T value) { foreach (var c in live.OfType<Callback<T>>().ToList()) c.Invoke(value); }
    }

    public sealed class Callback<T> : IDisposable
    {
        public delegate void DispatchDelegate(T param);
        private readonly DispatchDelegate _handler;
        private Callback(DispatchDelegate handler) { _handler = handler; }
        public static Callback<T> Create(DispatchDelegate handler)
        {
            var c = new Callback<T>(handler);
            Callbacks.live.Add(c);
            return c;
        }
        internal void Invoke(T value) => _handler(value);
        public void Dispose() => Callbacks.live.Remove(this);
    }
}

/// <summary>Stand-in for Steamworks.NET's SteamManager sample: always initialized here.</summary>
public class SteamManager : MonoBehaviour
{
    public static bool Initialized => true;
}
