/*
 * Single-instance controller that pauses gameplay on the global Pause input. It saves the time
 * scale and audio-pause state, zeroes time, pauses audio, suspends gameplay input and shows the
 * menu, then restores the saved values once the menu's hide fade ends. While paused,
 * GameplayTimeScale and SetGameplayTimeScale work on the saved value, so speed changes survive the
 * pause. Leaving the scene sets a flag that blocks further pause actions, then resets time and
 * audio before loading or quitting.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

public class PauseController : MonoBehaviour
{
    public static PauseController Instance { get; private set; }
    public bool IsPaused { get; private set; }

    /// <summary>Масштаб игрового мира. Во время паузы возвращает сохранённое значение.</summary>
    public static float GameplayTimeScale
    {
        get
        {
            if (Instance != null && Instance.IsPaused) return Instance._timeScaleBeforePause;
            return Time.timeScale;
        }
    }
    [SerializeField] private string mainMenuScene = "MainMenu";
    [SerializeField] private PauseMenuUI menu;

    private float _timeScaleBeforePause;
    private bool _audioPausedBeforePause;
    private bool _leavingScene;

    private void Awake()
    {
        // A second instance destroys its whole GameObject, so only the first keeps the static
        // reference and the input subscriptions.
        if (Instance != null && Instance != this) { Destroy(gameObject); return; }
        Instance = this;
        menu.Initialize(this);
        InputManager.ResetGameplay(!MorningSave.IsLoading);
    }

    private void OnEnable()
    {
        if (Instance != this) return;
        InputManager.Controls.Global.Pause.performed += OnPause;
        InputManager.Controls.Global.Enable();
    }

    private void OnDisable()
    {
        if (Instance != this) return;
        InputManager.Controls.Global.Pause.performed -= OnPause;
        InputManager.Controls.Global.Disable();
        // Disabled mid-pause without a scene exit, it closes the menu instantly and restores time
        // and audio so they are not left frozen.
        if (!_leavingScene && IsPaused)
        {
            if (menu != null) menu.HideImmediately();
            RestoreGameplay();
        }
    }

    private void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    private void OnPause(InputAction.CallbackContext context)
    {
        // While paused the key acts as Back, which may close a sub-page or dialog instead of
        // resuming.
        if (_leavingScene || MorningSave.IsLoading || menu.IsTransitioning) return;
        if (IsPaused) menu.Back();
        else Pause();
    }

    public void Pause()
    {
        if (IsPaused || _leavingScene) return;
        // Saved before anything changes so RestoreGameplay returns the exact earlier state; a 0.5
        // scale is 0.5 again after resuming.
        _timeScaleBeforePause = Time.timeScale;
        _audioPausedBeforePause = AudioListener.pause;
        IsPaused = true;
        InputManager.SuspendGameplay();
        Time.timeScale = 0f;
        AudioListener.pause = true;
        menu.Show();
    }

    public void Resume()
    {
        if (!IsPaused || _leavingScene || menu.IsTransitioning) return;
        // Gameplay is restored only after the hide fade completes.
        menu.Hide(RestoreGameplay);
    }

    private void RestoreGameplay()
    {
        if (!IsPaused) return;
        Time.timeScale = _timeScaleBeforePause;
        AudioListener.pause = _audioPausedBeforePause;
        IsPaused = false;
        InputManager.ResumeGameplay();
    }

    /// <summary>Устанавливает масштаб игрового мира, даже если пауза открыта.</summary>
    public static void SetGameplayTimeScale(float value)
    {
        // Negative values clamp to 0. While paused the value is only stored and takes effect on
        // resume.
        value = Mathf.Max(0f, value);
        if (Instance != null && Instance.IsPaused) Instance._timeScaleBeforePause = value;
        else Time.timeScale = value;
    }

    public void GoToMainMenu()
    {
        if (_leavingScene || menu.IsTransitioning) return;
        if (!Application.CanStreamedLevelBeLoaded(mainMenuScene))
        {
            Debug.LogWarning($"Сцена '{mainMenuScene}' недоступна. Добавь её в список сцен сборки.");
            return;
        }
        PrepareToLeave();
        SceneManager.LoadScene(mainMenuScene);
    }

    public void QuitGame()
    {
        if (_leavingScene || menu.IsTransitioning) return;
        PrepareToLeave();
        Application.Quit();
    }

    public bool RestartSavedDay(bool earliest)
    {
        if (_leavingScene || menu.IsTransitioning) return false;
        string scene = SceneManager.GetActiveScene().name;
        if (!Application.CanStreamedLevelBeLoaded(scene)) return false;
        // earliest picks the rewind save over the current-day one; if preparation fails, nothing
        // has been changed yet.
        if (!(earliest ? MorningSave.PrepareRewind() : MorningSave.PrepareRestart())) return false;
        PrepareToLeave();
        SceneManager.LoadSceneAsync(scene);
        return true;
    }

    private void PrepareToLeave()
    {
        // Set first so pause input, Resume and the restore path in OnDisable ignore the scene
        // being left.
        _leavingScene = true;
        PlayerPrefs.Save();
        MorningSave.SaveProfile();
        menu.HideImmediately();
        IsPaused = false;
        InputManager.ResetGameplay(false);
        InputManager.Controls.Global.Disable();
        // Time and audio go back to scale 1 and unpaused, not to the saved pre-pause values.
        Time.timeScale = 1f;
        AudioListener.pause = false;
    }
}
