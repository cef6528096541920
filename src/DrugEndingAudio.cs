/*
 * Plays the configured twitch sound through a CharacterAudio component, only in play mode and
 * while both this component and that audio component are active and enabled.
 */
using UnityEngine;

[DisallowMultipleComponent]
public sealed class DrugEndingAudio : MonoBehaviour
{
    [SerializeField] private CharacterAudio endingAudio;
    [SerializeField] private string twitchSound = "DrugTwitch";

    public void PlayTwitchSound()
    {
        if (!Application.isPlaying || !isActiveAndEnabled || endingAudio == null || !endingAudio.isActiveAndEnabled)
            return;
        endingAudio.PlayCharacterSound(twitchSound);
    }
}
