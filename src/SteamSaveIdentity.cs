/*
 * Returns the signed-in user's 64-bit Steam id for an individual account when Steam is initialized
 * and the running app id equals AppId. Otherwise it returns 0, and any exception is logged as a
 * warning and also gives 0.
 */
using System;
using Steamworks;
using UnityEngine;

internal static class SteamSaveIdentity
{
    public const bool Supported = true;

    private const uint AppId = 480u; // the game's Steam app id

    public static ulong GetAccountId()
    {
        try
        {
            if (!SteamManager.Initialized || SteamUtils.GetAppID().m_AppId != AppId)
                return 0;
            CSteamID steamId = SteamUser.GetSteamID();
            if (steamId.IsValid() && steamId.GetEAccountType() == EAccountType.k_EAccountTypeIndividual)
                return steamId.m_SteamID;
        }
        catch (Exception exception)
        {
            Debug.LogWarning($"Steam save identity is unavailable: {exception.Message}");
        }
        return 0;
    }
}
