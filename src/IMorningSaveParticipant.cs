/*
 * Save participant contract: a key, an order value, and string state captured and later restored.
 */
using UnityEngine;

public interface IMorningSaveParticipant { string SaveKey { get; } int SaveOrder { get; } string CaptureSave(); void RestoreSave(string json); }
