/*
 * Drives the pause window: it fades a CanvasGroup in and out on unscaled time, switches between
 * the main and settings pages, and passes choices to PauseController. IsTransitioning is true
 * during fades and the button-press delay, and most entry points return early while it is set, so
 * overlapping actions are dropped. Button handlers go through RunButtonAction, which waits out the
 * press animation with navigation turned off before running the real action. Restart, rewind, main
 * menu and quit open the save dialog first and call the controller only on confirm.
 */
using PrimeTween;
using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;

public class PauseMenuUI : MonoBehaviour
{
    [Header("Window")]
    [SerializeField] private CanvasGroup root;
    [SerializeField] private GameObject mainPage;
    [SerializeField] private GameObject settingsPage;

    [Header("Navigation")]
    [SerializeField] private InputSystemUIInputModule uiInputModule;
    [SerializeField] private Button resumeButton;
    [SerializeField] private Button settingsButton;

    [Header("Saved mornings")]
    [SerializeField] private Button restartDayButton;
    [SerializeField] private Button rewindDaysButton;
    [SerializeField] private SaveMenuDialog saveDialog;

    [Header("Settings")]
    [SerializeField] private Slider masterVolume;
    private PauseController _controller;
    private InputAction _cancelAction;
    /// <summary>
    /// Event system whose navigation a button press turned off, and its earlier setting, both
    /// restored by RestoreButtonNavigation.
    /// </summary>
    private EventSystem _pressEventSystem;
    private bool _navigationWasEnabled;
    private Tween _buttonPress;
    private Tween _fade;
    private bool _settingsOpen;
    private ControlsSettingsUI _controlsSettings;
    /// <summary>
    /// Selection from before the menu opened, given back after the hide fade if it is still active.
    /// </summary>
    private GameObject _previousSelection;

    private static string VolumeKey => SteamReviewMode.VolumeKey;
    public bool IsTransitioning { get; private set; }

    public void Initialize(PauseController controller)
    {
        _controller = controller;
    }

    private void Awake()
    {
        // The UI module's cancel action triggers Back, but only while the controller reports a
        // pause.
        _cancelAction = uiInputModule.cancel.action;
        _cancelAction.performed += OnCancel;

        // Stored volume is clamped to 0..1, with 1 when no value is saved, and set without notify
        // so loading does not write it back.
        float volume = Mathf.Clamp01(PlayerPrefs.GetFloat(VolumeKey, 1f));
        masterVolume.minValue = 0f;
        masterVolume.maxValue = 1f;
        masterVolume.wholeNumbers = false;
        masterVolume.SetValueWithoutNotify(volume);
        AudioListener.volume = volume;
        masterVolume.onValueChanged.AddListener(SetMasterVolume);

        _controlsSettings = ControlsSettingsUI.Attach(settingsPage, uiInputModule);
        MenuSettingsLayout.Attach(mainPage, settingsPage, masterVolume, true);

        // The window starts hidden, with the UI input module off until Show.
        HideImmediately();
    }

    public void Show()
    {
        RefreshSaveButtons();
        if (_fade.isAlive) _fade.Stop();
        _previousSelection = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
        // Selection is cleared and the root stays non-interactable during the fade, so no button
        // is pressed before it finishes.
        Select(null);
        IsTransitioning = true;
        _settingsOpen = false;
        root.gameObject.SetActive(true);
        mainPage.SetActive(true);
        settingsPage.SetActive(false);
        root.alpha = 0f;
        root.interactable = false;
        root.blocksRaycasts = true;
        uiInputModule.enabled = true;

        _fade = Tween.Alpha(root, 1f, 0.18f, Ease.OutSine, useUnscaledTime: true).OnComplete(() =>
        {
            IsTransitioning = false;
            root.interactable = true;
            Select(resumeButton.gameObject);
        });
    }

    public void Hide(Action onComplete)
    {
        // Ignored during a fade or press delay, in which case onComplete is never called.
        if (IsTransitioning) return;
        if (_fade.isAlive) _fade.Stop();
        IsTransitioning = true;
        root.interactable = false;
        Select(null);
        PlayerPrefs.Save();

        _fade = Tween.Alpha(root, 0f, 0.12f, Ease.InSine, useUnscaledTime: true).OnComplete(() =>
        {
            // Read first because HideImmediately clears _previousSelection.
            GameObject previous = _previousSelection;
            HideImmediately();
            if (previous != null && previous.activeInHierarchy) Select(previous);
            onComplete?.Invoke();
        });
    }

    public void HideImmediately()
    {
        // Pending tweens and sub-dialogs are stopped before flags reset, so a stopped tween's
        // callback does not later reopen or reselect anything.
        if (_controlsSettings != null) _controlsSettings.HideImmediately();
        if (saveDialog != null) saveDialog.HideImmediately();
        if (_buttonPress.isAlive) _buttonPress.Stop();
        RestoreButtonNavigation();
        if (_fade.isAlive) _fade.Stop();
        IsTransitioning = false;
        _settingsOpen = false;
        _previousSelection = null;
        Select(null);
        if (uiInputModule != null) uiInputModule.enabled = false;
        if (root != null)
        {
            root.alpha = 0f;
            root.interactable = false;
            root.blocksRaycasts = false;
            root.gameObject.SetActive(false);
        }
    }

    public void Resume()
    {
        RunButtonAction(ResumeNow);
    }
    private void ResumeNow()
    {
        // The controller's Resume starts the hide fade and restores gameplay when it ends.
        if (!IsTransitioning) _controller.Resume();
    }

    public void OpenSettings()
    {
        RunButtonAction(OpenSettingsNow);
    }
    private void OpenSettingsNow()
    {
        if (IsTransitioning) return;
        _settingsOpen = true;
        Select(null);
        mainPage.SetActive(false);
        settingsPage.SetActive(true);
        // Selection is cleared first, then set to the volume slider so keyboard and gamepad focus
        // land on the visible page.
        Select(masterVolume.gameObject);
    }

    public void Back()
    {
        // Back closes the innermost layer first: the controls sub-view if it handles Back, then an
        // open save dialog, and only after that the settings page or the pause itself.
        if (_controlsSettings != null && _controlsSettings.HandleBack()) return;
        if (saveDialog != null && saveDialog.IsOpen) { saveDialog.Cancel(); return; }
        RunButtonAction(BackNow);
    }

    private void RefreshSaveButtons()
    {
        if (restartDayButton != null) restartDayButton.interactable = MorningSave.HasSave;
        if (rewindDaysButton != null) rewindDaysButton.interactable = MorningSave.CanRewind;
        SavedDayButtonDate.Attach(restartDayButton, false);
        SavedDayButtonDate.Attach(rewindDaysButton, true);
        SaveMenuDialog.RefreshVerticalNavigation(mainPage.transform);
    }

    public void RestartDay() { RunButtonAction(() => RequestSavedMorning(false)); }
    public void RewindDays() { RunButtonAction(() => RequestSavedMorning(true)); }

    private void RequestSavedMorning(bool earliest)
    {
        // Nothing happens when the chosen save is missing; the same flags disable the buttons in
        // RefreshSaveButtons.
        if (earliest ? !MorningSave.CanRewind : !MorningSave.HasSave) return;
        string title = earliest ? "save.rewind_title" : "save.restart_title";
        string body = earliest ? "save.rewind_body" : "save.restart_body";
        string label = earliest ? MorningSave.EarliestDayLabel : MorningSave.CurrentDayLabel;
        string actionKey = earliest ? "menu.go_back" : "menu.restart";
        ShowSaveDialog(GameLocalization.Text(title), GameLocalization.Text(body, label), GameLocalization.Text(actionKey), () =>
        {
            // On failure the dialog is reused as an error notice with an empty action label and no
            // confirm callback.
            if (!_controller.RestartSavedDay(earliest))
            {
                Debug.LogError(MorningSave.LastError, this);
                ShowSaveDialog(GameLocalization.Text("save.load_failed_title"), GameLocalization.Text("save.try_again"), "", null);
            }
        });
    }

    private void ShowSaveDialog(string title, string text, string action, Action confirm)
    {
        if (saveDialog == null)
        {
            Debug.LogError("PauseMenuUI: assign the save confirmation dialog.", this);
            return;
        }
        // Focus before the dialog is kept so closing it goes back there, or to Resume if that
        // object is no longer active.
        GameObject previous = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
        mainPage.SetActive(false);
        saveDialog.Show(title, text, action, confirm, () =>
        {
            mainPage.SetActive(true);
            RefreshSaveButtons();
            Select(previous != null && previous.activeInHierarchy ? previous : resumeButton.gameObject);
        });
    }
    private void BackNow()
    {
        if (IsTransitioning) return;
        if (_settingsOpen)
        {
            _settingsOpen = false;
            Select(null);
            settingsPage.SetActive(false);
            mainPage.SetActive(true);
            PlayerPrefs.Save();
            // Leaving settings writes prefs and the profile, then focuses the Settings button.
            MorningSave.SaveProfile();
            Select(settingsButton.gameObject);
        }
        else
        {
            // Back on the main page resumes.
            ResumeNow();
        }
    }

    public void MainMenu()
    {
        RunButtonAction(MainMenuNow);
    }
    private void MainMenuNow()
    {
        if (!IsTransitioning) ShowSaveDialog(GameLocalization.Text("save.menu_title"), ExitSaveMessage(), GameLocalization.Text("menu.main_menu"), _controller.GoToMainMenu);
    }
    public void Quit()
    {
        RunButtonAction(QuitNow);
    }
    private void QuitNow()
    {
        if (!IsTransitioning) ShowSaveDialog(GameLocalization.Text("save.quit_title"), ExitSaveMessage(), GameLocalization.Text("menu.quit"), _controller.QuitGame);
    }

    private static string ExitSaveMessage()
    {
        if (!MorningSave.HasSave) return GameLocalization.Text("save.exit_no_save");
        return GameLocalization.Text("save.exit_body", MorningSave.CurrentDayLabel);
    }

    private void OnCancel(InputAction.CallbackContext context)
    {
        if (_controller != null && _controller.IsPaused) Back();
    }

    private void RunButtonAction(Action action)
    {
        // Presses are dropped during a transition or while the save dialog is open.
        if (IsTransitioning || (saveDialog != null && saveDialog.IsOpen)) return;
        float delay = MenuButtonDecoration.PlaySelectedPress();
        // With no press animation the action runs at once; with a 0.15 delay, input is blocked for
        // 0.15 s of unscaled time before it runs.
        if (delay <= 0f) { action(); return; }
        IsTransitioning = true;
        _pressEventSystem = EventSystem.current;
        if (_pressEventSystem != null)
        {
            _navigationWasEnabled = _pressEventSystem.sendNavigationEvents;
            // Navigation is turned off so selection cannot leave the pressed button during the
            // delay.
            _pressEventSystem.sendNavigationEvents = false;
        }
        _buttonPress = Tween.Delay(this, delay, () =>
        {
            IsTransitioning = false;
            RestoreButtonNavigation();
            action();
        }, useUnscaledTime: true);
    }

    private void RestoreButtonNavigation()
    {
        // Restores only when a press stored an event system, so repeated calls do nothing.
        if (_pressEventSystem != null) _pressEventSystem.sendNavigationEvents = _navigationWasEnabled;
        _pressEventSystem = null;
    }

    internal static void SetMasterVolume(float value)
    {
        // Out-of-range values clamp, so 1.4 becomes 1 before reaching the listener and
        // PlayerPrefs.
        value = Mathf.Clamp01(value);
        AudioListener.volume = value;
        PlayerPrefs.SetFloat(VolumeKey, value);
    }

    internal static void Select(GameObject target)
    {
        if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(target);
    }

    private void OnDestroy()
    {
        // Tweens are stopped and handlers detached so the cancel action and the slider stop
        // calling into this component.
        if (_buttonPress.isAlive) _buttonPress.Stop();
        RestoreButtonNavigation();
        if (_fade.isAlive) _fade.Stop();
        if (_cancelAction != null) _cancelAction.performed -= OnCancel;
        if (masterVolume != null) masterVolume.onValueChanged.RemoveListener(SetMasterVolume);
    }
}
