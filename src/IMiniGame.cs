/*
 * Mini-game contract: declare space needs, start with a completion callback, end, or skip play.
 */
using System;
using UnityEngine;
using TMPro;

public interface IMiniGame {
    MiniGameSpace SpaceRequirements { get; }
    void StartGame(Transform uiParent, Action onComplete);
    void EndGame();
    void CompleteWithoutPlaying(Vector3 worldPosition);
}
