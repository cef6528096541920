/*
 * Mirrors the save's unlocked endings into Steam achievements. Bootstrap creates one persistent
 * instance before the first scene unless a separate review profile is in use. Update then polls
 * about once a second and, once Steam is initialized on the expected App ID and the save allows
 * syncing for the current Steam account, lazily registers the stats-stored callback and an
 * EndingAchievementSync and hands it MorningSave.UnlockedEndings. The sync works through the
 * IEndingAchievementApi methods, and OnStatsStored passes each store result back to it.
 */
using System;
using System.Collections.Generic;
using Steamworks;
using UnityEngine;

[DisallowMultipleComponent]
public sealed class SteamEndingAchievements : MonoBehaviour, IEndingAchievementApi
{
    // Steam App ID of the game.
    private const uint AppId = 480u;

    private static SteamEndingAchievements _instance;

    /// <summary>
    /// Ordinal set of keys already warned about, so each key logs at most one warning per instance.
    /// </summary>
    private readonly HashSet<string> _warnings = new HashSet<string>(StringComparer.Ordinal);
    private EndingAchievementSync _sync;
    private Callback<UserStatsStored_t> _stored;
    private float _nextCheck;

    /// <summary>
    /// Runs before Bootstrap, so a reference left over from an earlier play session, when the
    /// domain is not reloaded, cannot stop a new instance from being created.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics()
    {
        _instance = null;
    }

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    private static void Bootstrap()
    {
        if (_instance == null && !SteamReviewMode.UseSeparateProfile)
        {
            new GameObject("SteamEndingAchievements").AddComponent<SteamEndingAchievements>();
        }
    }

    private void Awake()
    {
        // A second copy destroys its own GameObject and keeps the existing instance.
        if (_instance != null && _instance != this)
        {
            Destroy(gameObject);
            return;
        }

        _instance = this;
        DontDestroyOnLoad(gameObject);
    }

    private void OnEnable()
    {
        MorningSave.Changed += ProfileChanged;
    }

    private void ProfileChanged()
    {
        // A save change makes the next Update check at once instead of waiting out the interval.
        _nextCheck = 0f;
    }

    private void Update()
    {
        if (SteamReviewMode.UseSeparateProfile || SteamReviewMode.IsPreview || Time.unscaledTime < _nextCheck)
        {
            return;
        }

        // Set before the try, so each attempt waits at least a second before the next; a thrown
        // exception then pushes the wait to 60 seconds.
        _nextCheck = Time.unscaledTime + 1f;

        try
        {
            if (!SteamManager.Initialized) return;

            if (SteamUtils.GetAppID().m_AppId != AppId)
            {
                WarnOnce("appid", "Achievements paused: Steam is using a different App ID. Expected "
                    + AppId + ". Check steam_appid.txt and restart Unity/the game.");
                return;
            }

            if (!MatchesSaveAccount())
            {
                // Dropping the sync means a fresh one is built once the account matches again.
                _sync = null;
                return;
            }

            if (_stored == null)
            {
                // Created once; OnDisable disposes it and sets it to null, so it is registered
                // again after re-enabling.
                _stored = Callback<UserStatsStored_t>.Create(OnStatsStored);
                Debug.Log("Steam achievements connected. App ID: " + AppId
                    + "; available achievements: " + SteamUserStats.GetNumAchievements() + ".");
            }

            if (_sync == null)
            {
                _sync = new EndingAchievementSync(this);
            }

            _sync.Synchronize(MorningSave.UnlockedEndings, Time.unscaledTime);
        }
        catch (Exception exception)
        {
            _nextCheck = Time.unscaledTime + 60f;
            // Keyed by exception type, so a repeated failure of the same type is logged only once.
            WarnOnce(exception.GetType().FullName,
                "Steam achievements are temporarily unavailable: " + exception.Message);
        }
    }

    private void OnStatsStored(UserStatsStored_t result)
    {
        // Results for another game, arriving with no sync, or for a non-matching account are
        // ignored.
        if (result.m_nGameID != AppId || _sync == null || !MatchesSaveAccount()) return;

        bool succeeded = result.m_eResult == EResult.k_EResultOK;
        _sync.StoreCompleted(succeeded, Time.unscaledTime);
        if (!succeeded)
        {
            WarnOnce("store:" + result.m_eResult,
                "Steam could not save achievements (" + result.m_eResult + "). Local trophies are kept; synchronization will retry.");
        }
    }

    bool IEndingAchievementApi.GetAchievement(string name, out bool achieved)
    {
        achieved = false;
        if (!MatchesSaveAccount()) return false;

        bool available = SteamUserStats.GetAchievement(name, out achieved);
        if (!available)
        {
            WarnOnce(name, "Steam achievement is unavailable: " + name
                + ". Check the API Name and publish achievement changes in Steamworks. Synchronization will retry.");
        }
        return available;
    }

    bool IEndingAchievementApi.SetAchievement(string name)
    {
        return MatchesSaveAccount() && SteamUserStats.SetAchievement(name);
    }

    bool IEndingAchievementApi.StoreStats()
    {
        if (!MatchesSaveAccount()) return false;

        bool available = SteamUserStats.StoreStats();
        if (!available)
        {
            WarnOnce("store", "Steam achievement storage is unavailable. Local trophies are kept; synchronization will retry.");
        }
        return available;
    }

    private static bool MatchesSaveAccount()
    {
        return SteamUtils.GetAppID().m_AppId == AppId
            && MorningSave.CanSyncSteamAchievements(SteamUser.GetSteamID().m_SteamID);
    }

    private void WarnOnce(string key, string message)
    {
        if (_warnings.Add(key)) Debug.LogWarning(message, this);
    }

    private void OnDisable()
    {
        MorningSave.Changed -= ProfileChanged;
        _stored?.Dispose();
        _stored = null;
    }

    private void OnDestroy()
    {
        if (_instance == this) _instance = null;
    }
}
