/*
 * Plays a keyboard press for this ending: it triggers the LeafGameApp cutscene press and the named
 * character sound, each only if present. The press still fires when the audio is missing.
 */
using UnityEngine;

[DisallowMultipleComponent]
public sealed class ShutInEndingAudio : MonoBehaviour
{
    [SerializeField] private CharacterAudio endingAudio;
    [SerializeField] private LeafGameApp leafGame;
    [SerializeField] private string keyboardSound = "Keyboard";

    public void PlayKeyboardSound()
    {
        if (!Application.isPlaying || !isActiveAndEnabled) return;
        if (leafGame != null) leafGame.PlayCutscenePress();
        if (endingAudio == null || !endingAudio.isActiveAndEnabled) return;
        endingAudio.PlayCharacterSound(keyboardSound);
    }
}
