/*
 * Keeps a run of saved mornings and a profile as JSON files, each read on first use and cached in
 * static fields until Reload. CaptureMorning collects every scene participant's JSON in SaveOrder
 * and appends it after dropping saved mornings that are not earlier. Prepare picks a morning as
 * _pending; once its scene loads, OnSceneLoaded adds a Restorer that waits one frame and restores
 * the participants that have not already taken their entry through TryGetPending, then clears the
 * pending state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// Every morning of a run is saved: each IMorningSaveParticipant of the scene writes its JSON,
/// in SaveOrder. A restart loads the latest morning, a rewind the earliest (and drops the later
/// ones). Once the loaded scene's objects have started, the participants are restored in
/// SaveOrder, gameplay input is turned back on and the game manager completes the restore. The
/// profile keeps the unlocked endings across runs.
/// </summary>
public static class MorningSave
{
    private const string MorningsFile = "mornings.json";
    private const string ProfileFile = "profile.json";

    [Serializable]
    private sealed class Entry
    {
        public string key;
        public string json;
    }

    [Serializable]
    private sealed class Morning
    {
        public string scene;
        public int day;
        public int month;
        public List<Entry> entries = new List<Entry>();
    }

    [Serializable]
    private sealed class Run
    {
        public List<Morning> mornings = new List<Morning>();
    }

    [Serializable]
    private sealed class Profile
    {
        public List<string> endings = new List<string>();
        public ulong account;
    }

    private static MorningSaveStorage _storage;
    private static Run _run;
    private static Profile _profile;
    private static Morning _pending;
    /// <summary>
    /// Keys already handed out for the pending morning, so each entry is applied once.
    /// </summary>
    private static readonly HashSet<string> _consumed = new HashSet<string>();

    /// <summary>
    /// Raised after the mornings are written, after a restore and after an ending is unlocked.
    /// </summary>
    public static event Action Changed;
    public static bool IsLoading => _pending != null;
    public static string LastError { get; private set; }

    /// <summary>
    /// The folder is fixed on first use; Reload clears it so UseSeparateProfile is read again.
    /// </summary>
    private static MorningSaveStorage Storage => _storage ??= new MorningSaveStorage(
        Path.Combine(Application.persistentDataPath, SteamReviewMode.UseSeparateProfile ? "ReviewSaves" : "Saves"));

    private static Run Mornings
    {
        get
        {
            if (_run != null) return _run;
            // A missing file reads as an empty run; an IOException also gives an empty run and
            // sets LastError, while other exceptions pass to the caller.
            try { _run = Storage.Read<Run>(MorningsFile) ?? new Run(); }
            catch (IOException exception)
            {
                LastError = "MorningSave: the saved mornings could not be read. " + exception.Message;
                Debug.LogWarning(LastError);
                _run = new Run();
            }
            return _run;
        }
    }

    private static Profile Player
    {
        get
        {
            if (_profile != null) return _profile;
            // Same fallback as the mornings, but a read failure does not set LastError.
            try { _profile = Storage.Read<Profile>(ProfileFile) ?? new Profile(); }
            catch (IOException exception)
            {
                Debug.LogWarning("MorningSave: the profile could not be read. " + exception.Message);
                _profile = new Profile();
            }
            return _profile;
        }
    }

    public static bool HasSave => Mornings.mornings.Count > 0;
    public static bool CanRewind => Mornings.mornings.Count > 1;
    /// <summary>
    /// The list is kept in date order by CaptureMorning, so the last entry is the latest.
    /// </summary>
    private static Morning Latest => HasSave ? Mornings.mornings[Mornings.mornings.Count - 1] : null;
    private static Morning Earliest => HasSave ? Mornings.mornings[0] : null;
    public static string CurrentDayLabel => Label(Latest);
    public static string EarliestDayLabel => Label(Earliest);
    public static string CurrentDayDate => Date(Latest);
    public static string EarliestDayDate => Date(Earliest);
    private static string Label(Morning m) => m == null ? string.Empty : LocalizedGameDate.Date(m.day, m.month);
    private static string Date(Morning m) => m == null ? string.Empty : LocalizedGameDate.ShortDate(m.day, m.month);

    public static IReadOnlyList<string> UnlockedEndings => Player.endings;

    /// <summary>
    /// Forgets what was read, so the next call reads the data folder again (a new profile folder
    /// or a test).
    /// </summary>
    public static void Reload()
    {
        _storage = null;
        _run = null;
        _profile = null;
        _pending = null;
        _consumed.Clear();
    }

    static MorningSave()
    {
        // Runs on first use of the class, so only scenes loaded after that reach OnSceneLoaded.
        SceneManager.sceneLoaded += OnSceneLoaded;
    }

    /// <summary>
    /// Saves this morning. A morning that is not after the last saved one starts a new run (a new
    /// game, or the same day again).
    /// </summary>
    public static void CaptureMorning()
    {
        // Skipped while a morning is loading, so a restore in progress cannot overwrite the run.
        if (IsLoading || TimeManager.Instance == null) return;
        Scene scene = SceneManager.GetActiveScene();
        var morning = new Morning { scene = scene.name, day = TimeManager.Instance.currentDay, month = TimeManager.Instance.currentMonth };
        try
        {
            // One failing participant abandons the whole morning; nothing is written.
            foreach (IMorningSaveParticipant participant in Participants(scene))
                morning.entries.Add(new Entry { key = participant.SaveKey, json = participant.CaptureSave() });
        }
        catch (Exception exception)
        {
            LastError = "MorningSave: this morning could not be saved. " + exception.Message;
            Debug.LogWarning(LastError);
            return;
        }
        List<Morning> mornings = Mornings.mornings;
        while (mornings.Count > 0 && !IsAfter(morning, mornings[mornings.Count - 1])) mornings.RemoveAt(mornings.Count - 1);
        mornings.Add(morning);
        Write();
    }

    /// <summary>
    /// Month is compared first, then day; the same day is not after itself.
    /// </summary>
    private static bool IsAfter(Morning a, Morning b) => a.month > b.month || (a.month == b.month && a.day > b.day);

    /// <summary>
    /// Includes inactive objects but only those of the given scene; OrderBy is stable, so equal
    /// SaveOrder keeps the find order.
    /// </summary>
    private static IEnumerable<IMorningSaveParticipant> Participants(Scene scene) =>
        UnityEngine.Object.FindObjectsByType<MonoBehaviour>(FindObjectsInactive.Include)
            .Where(b => b.gameObject.scene == scene)
            .OfType<IMorningSaveParticipant>()
            .OrderBy(p => p.SaveOrder);

    private static bool Write()
    {
        try
        {
            // Changed fires only when writing succeeds.
            Storage.Write(MorningsFile, Mornings);
            Changed?.Invoke();
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            LastError = "MorningSave: the mornings could not be written. " + exception.Message;
            Debug.LogWarning(LastError);
            return false;
        }
    }

    /// <summary>
    /// While a morning loads, hands a participant its saved JSON once.
    /// </summary>
    public static bool TryGetPending(string key, out string json)
    {
        json = null;
        if (_pending == null || _consumed.Contains(key)) return false;
        Entry entry = _pending.entries.Find(e => e.key == key);
        if (entry == null) return false;
        // A second call for the same key returns false.
        _consumed.Add(key);
        json = entry.json;
        return true;
    }

    public static bool PrepareRestart() => Prepare(Latest);

    public static bool PrepareRewind()
    {
        Morning earliest = Earliest;
        if (earliest == null || !Prepare(earliest)) return false;
        // Only the earliest morning stays; the result is that of writing the shortened list.
        Mornings.mornings.RemoveRange(1, Mornings.mornings.Count - 1);
        return Write();
    }

    private static bool Prepare(Morning morning)
    {
        if (morning == null)
        {
            LastError = "MorningSave: there is no saved morning.";
            return false;
        }
        _pending = morning;
        // The new pending morning starts with no keys handed out.
        _consumed.Clear();
        return true;
    }

    /// <summary>
    /// The scene to load for the pending morning.
    /// </summary>
    public static string PendingScene => _pending?.scene;

    private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        // World save states are initialized on every scene load, pending or not.
        foreach (var world in UnityEngine.Object.FindObjectsByType<WorldSaveState>(FindObjectsInactive.Include))
            if (world.gameObject.scene == scene) world.InitializeScene(scene);
        if (_pending == null || _pending.scene != scene.name) return;
        // The scene's Start methods still see the load in progress; the restore runs after them.
        new GameObject(nameof(MorningSave)).AddComponent<Restorer>();
    }

    private sealed class Restorer : MonoBehaviour
    {
        private IEnumerator Start()
        {
            // Waiting one frame lets the scene's Start methods run while IsLoading is still true.
            yield return null;
            Restore(gameObject.scene);
            Destroy(gameObject);
        }
    }

    private static void Restore(Scene scene)
    {
        Morning morning = _pending;
        try
        {
            foreach (IMorningSaveParticipant participant in Participants(scene))
            {
                // Participants that took their entry through TryGetPending are skipped.
                if (_consumed.Contains(participant.SaveKey)) continue;
                Entry entry = morning.entries.Find(e => e.key == participant.SaveKey);
                if (entry != null) participant.RestoreSave(entry.json);
            }
        }
        catch (Exception exception)
        {
            LastError = "MorningSave: the morning could not be restored. " + exception.Message;
            Debug.LogError(LastError);
        }
        _pending = null;
        _consumed.Clear();
        InputManager.ResetGameplay(true);
        if (GameManager.Instance != null) GameManager.Instance.CompleteMorningRestore();
        Changed?.Invoke();
    }

    public static void SaveProfile()
    {
        try { Storage.Write(ProfileFile, Player); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            LastError = "MorningSave: the profile could not be written. " + exception.Message;
            Debug.LogWarning(LastError);
        }
    }

    /// <summary>
    /// Records an ending; true only the first time.
    /// </summary>
    public static bool UnlockEnding(string endingId)
    {
        // Null, empty and already recorded ids change nothing.
        if (string.IsNullOrEmpty(endingId) || Player.endings.Contains(endingId)) return false;
        Player.endings.Add(endingId);
        SaveProfile();
        Changed?.Invoke();
        return true;
    }

    /// <summary>
    /// The profile belongs to the first account that syncs it; other accounts are refused.
    /// </summary>
    public static bool CanSyncSteamAchievements(ulong accountId)
    {
        // Account 0 is refused; the first non-zero account claims the profile and is saved at
        // once.
        if (accountId == 0) return false;
        if (Player.account == 0)
        {
            Player.account = accountId;
            SaveProfile();
        }
        return Player.account == accountId;
    }
}
