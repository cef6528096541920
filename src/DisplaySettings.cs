using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// V-Sync and the frame-rate cap, applied to the player and kept in PlayerPrefs. A cap of -1
/// means unlimited; the cap only applies while V-Sync is off.
/// </summary>
public sealed class DisplaySettings
{
    private const string VSyncKey = "Display.VSync";
    private const string FrameRateKey = "Display.FrameRateLimit";
    private static DisplaySettings _current;

    public static readonly IReadOnlyList<int> FrameRateOptions = new[] { 30, 60, 120, 144, -1 };
    /// <summary>
    /// Created on first access, so the saved values are read and pushed to the player at that
    /// point, not at startup.
    /// </summary>
    public static DisplaySettings Current => _current ??= new DisplaySettings();

    public event Action Changed;
    public bool VSyncEnabled { get; private set; }
    public int FrameRateLimit { get; private set; }

    private DisplaySettings()
    {
        VSyncEnabled = PlayerPrefs.GetInt(VSyncKey, 1) != 0;
        FrameRateLimit = PlayerPrefs.GetInt(FrameRateKey, 60);
        Apply();
    }

    public void SetVSync(bool enabled)
    {
        if (VSyncEnabled == enabled) return;
        VSyncEnabled = enabled;
        PlayerPrefs.SetInt(VSyncKey, enabled ? 1 : 0);
        Save();
    }

    public void SetFrameRateLimit(int limit)
    {
        // Setting the current value returns early, so nothing is written or saved and Changed is
        // not raised.
        if (FrameRateLimit == limit) return;
        FrameRateLimit = limit;
        PlayerPrefs.SetInt(FrameRateKey, limit);
        Save();
    }

    private void Save()
    {
        PlayerPrefs.Save();
        Apply();
        Changed?.Invoke();
    }

    private void Apply()
    {
        QualitySettings.vSyncCount = VSyncEnabled ? 1 : 0;
        // With V-Sync on, -1 leaves pacing to the display. The stored cap is kept but has no
        // effect until V-Sync is turned off.
        Application.targetFrameRate = VSyncEnabled ? -1 : FrameRateLimit;
    }
}
