/*
 * Sets up the title menu in Awake: restores master volume, attaches the settings layout, controls
 * page, difficulty picker and saved-date labels, hooks the UI cancel action to Back, and selects
 * New game. Continue and Load run a MorningSave prepare step, then load the scene it made pending,
 * or gameScene when none is. _leaving blocks further actions once a load or quit starts. Back
 * closes the innermost open layer first: difficulty dialog, then controls page, then settings
 * page.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

/// <summary>
/// The title menu: New game asks for the difficulty first, Continue loads the latest saved
/// morning and Load the earliest (both only with a save), Settings opens the settings page,
/// Quit leaves. Back or Escape closes the innermost page.
/// </summary>
public sealed class MainMenuUI : MonoBehaviour
{
    [SerializeField] private string gameScene = "Flat";
    [SerializeField] private GameObject mainPage;
    [SerializeField] private GameObject settingsPage;
    [SerializeField] private InputSystemUIInputModule uiInputModule;
    [SerializeField] private Button newGameButton;
    [SerializeField] private Button continueButton;
    [SerializeField] private Button loadButton;
    [SerializeField] private Button settingsButton;
    [SerializeField] private Slider masterVolume;

    private DifficultySelectionUI _difficulty;
    private ControlsSettingsUI _controls;
    private InputAction _cancel;
    private bool _leaving;

    private void Awake()
    {
        // The stored value is clamped to the 0 to 1 range the slider is given below.
        float volume = Mathf.Clamp01(PlayerPrefs.GetFloat(SteamReviewMode.VolumeKey, 1f));
        masterVolume.minValue = 0f;
        masterVolume.maxValue = 1f;
        // Set without notify so setup does not call SetMasterVolume; the volume is applied
        // directly on the next line.
        masterVolume.SetValueWithoutNotify(volume);
        AudioListener.volume = volume;
        masterVolume.onValueChanged.AddListener(PauseMenuUI.SetMasterVolume);

        _controls = ControlsSettingsUI.Attach(settingsPage, uiInputModule);
        MenuSettingsLayout.Attach(mainPage, settingsPage, masterVolume);
        _difficulty = DifficultySelectionUI.Attach(mainPage, newGameButton);
        SavedDayButtonDate.Attach(continueButton, false);
        SavedDayButtonDate.Attach(loadButton, true);
        // The cancel action may be unassigned, in which case only the Back method closes pages.
        _cancel = uiInputModule.cancel != null ? uiInputModule.cancel.action : null;
        if (_cancel != null) _cancel.performed += OnCancel;
        // The settings page starts hidden, so Back does nothing until it is opened.
        settingsPage.SetActive(false);
        RefreshSaveButtons();
        PauseMenuUI.Select(newGameButton.gameObject);
    }

    private void OnDestroy()
    {
        if (_cancel != null) _cancel.performed -= OnCancel;
        masterVolume.onValueChanged.RemoveListener(PauseMenuUI.SetMasterVolume);
    }

    private void RefreshSaveButtons()
    {
        continueButton.gameObject.SetActive(MorningSave.HasSave);
        loadButton.gameObject.SetActive(MorningSave.HasSave);
    }

    public void NewGame()
    {
        if (_leaving || _difficulty.IsOpen) return;
        // Confirming starts the game with no prepare step; cancelling puts the selection back on
        // New game.
        _difficulty.Show(() => Play(null), () => PauseMenuUI.Select(newGameButton.gameObject));
    }

    public void Continue() => Play(MorningSave.PrepareRestart);

    public void Load() => Play(MorningSave.PrepareRewind);

    private void Play(System.Func<bool> prepare)
    {
        if (_leaving) return;
        // A failed prepare leaves the menu open and refreshes the buttons, since the save may be
        // gone.
        if (prepare != null && !prepare())
        {
            Debug.LogError(MorningSave.LastError, this);
            RefreshSaveButtons();
            return;
        }
        // Set before LoadScene so further clicks during the load are ignored.
        _leaving = true;
        PlayerPrefs.Save();
        // PendingScene is the scene of the morning chosen by the prepare step.
        SceneManager.LoadScene(MorningSave.PendingScene ?? gameScene);
    }

    public void OpenSettings()
    {
        if (_leaving) return;
        mainPage.SetActive(false);
        settingsPage.SetActive(true);
        PauseMenuUI.Select(masterVolume.gameObject);
    }

    public void Back()
    {
        if (_difficulty.HandleBack()) return;
        if (_controls != null && _controls.HandleBack()) return;
        if (!settingsPage.activeSelf) return;
        settingsPage.SetActive(false);
        mainPage.SetActive(true);
        // Settings and the profile are written each time the settings page closes.
        PlayerPrefs.Save();
        MorningSave.SaveProfile();
        PauseMenuUI.Select(settingsButton.gameObject);
    }

    public void Quit()
    {
        if (_leaving) return;
        PlayerPrefs.Save();
        MorningSave.SaveProfile();
        Application.Quit();
    }

    private void OnCancel(InputAction.CallbackContext context) => Back();
}
