using UnityEngine;

// Chooses and emits the result clip for the casino roll.
[DisallowMultipleComponent]
public sealed class CasinoEndingAudio : MonoBehaviour
{
    [SerializeField] private CharacterAudio endingAudio;

    // Exactly two results. Unity's int overload is exclusive at the upper bound.
    [SerializeField] private string winSound = "CasinoWin";
    [SerializeField] private string loseSound = "CasinoError";

    /// <summary>
    /// Frame guard: a second call in the same frame is dropped, so overlapping triggers play only
    /// one clip.
    /// </summary>
    private int _lastFrame = -1;

    public void PlayRandomResultSound()
    {
        if (!Application.isPlaying || !isActiveAndEnabled || endingAudio == null ||
            !endingAudio.isActiveAndEnabled || _lastFrame == Time.frameCount) return;

        _lastFrame = Time.frameCount;
        // Range(0, 2) returns 0 or 1, giving an even chance of win or lose.
        endingAudio.PlayCharacterSound(Random.Range(0, 2) == 0 ? winSound : loseSound);
    }
}
