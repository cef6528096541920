/*
 * Shows the end-of-demo screen and returns to the main menu. Show records the ending, then either
 * hands title, statistics and unlock flag to an active results UI, or fades in its own title,
 * switches input to game-over mode and waits for Submit. Both paths freeze time scale and audio;
 * OnDisable unhooks Submit and restores the saved time and audio state unless a scene load or the
 * results path took over.
 */
using System.Collections;
using PrimeTween;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.SceneManagement;

#nullable disable
/// <summary>End of demo message.</summary>
public class DemoEndUI : MonoBehaviour
{
  [Header("Visual")]
  [SerializeField]
  private GameObject root;
  [SerializeField]
  private CanvasGroup content;
  [SerializeField]
  private GameObject continueHint;
  [SerializeField]
  private TMP_Text endingTitle;
  [Header("Shared ending results")]
  [SerializeField]
  private EndingResultsUI resultsUI;
  [SerializeField]
  private EndingsManager endingsManager;
  [Header("Scene")]
  [SerializeField]
  private string mainMenuScene = "MainMenu";
  [SerializeField]
  [Min(0.5f)]
  private float confirmDelay = 1f;
  [Header("Input")]
  [SerializeField]
  private InputSystemUIInputModule uiInputModule;
  private InputAction _submit;
  private Coroutine _confirmRoutine;
  private Tween _revealTween;
  private bool _shown;
  private bool _canConfirm;
  private bool _returning;
  private bool _usingResults;
  /// <summary>
  /// Saved so OnDisable can put back the Submit action's initial state check setting.
  /// </summary>
  private bool _previousInitialStateCheck;
  private float _timeScaleBeforeShow;
  private bool _audioPauseBeforeShow;
  private string _endingId;
  private string _fallbackTitle;

  private void OnEnable() => GameLocalization.Changed += this.RefreshLocalizedTitle;

  private void Awake()
  {
    this.root.SetActive(false);
  }

  /// <summary>Shows the dialog and blocks game input until the button is pressed.</summary>
  public void Show(string title) => this.Show(title, null);

  /// <summary>Shows the dialog for a specific ending and records it globally.</summary>
  public void Show(string title, string endingId)
  {
    // A second Show while already shown is ignored, so the first ending wins.
    if (this._shown)
      return;
    // A call without an id but with this exact title is mapped to the "depression" id.
    if (string.IsNullOrEmpty(endingId) && title == "Ending: Depression")
      endingId = "depression";
    this._endingId = endingId;
    this._fallbackTitle = title;
    bool newlyUnlocked = MorningSave.UnlockEnding(endingId);
    if (this.resultsUI != null && this.resultsUI.isActiveAndEnabled)
    {
      this._shown = this._usingResults = true;
      this._timeScaleBeforeShow = Time.timeScale;
      this._audioPauseBeforeShow = AudioListener.pause;
      Time.timeScale = 0.0f;
      AudioListener.pause = true;
      this.transform.SetAsLastSibling();
      this.root.SetActive(true);
      this.content.alpha = 1f;
      this.content.interactable = this.content.blocksRaycasts = false;
      this.continueHint.SetActive(false);
      if (this.endingTitle != null)
        this.endingTitle.gameObject.SetActive(false);
      this.resultsUI.Show(title, this.endingsManager != null ? this.endingsManager.CaptureStatistics() : new EndingStatistics(), endingId, newlyUnlocked);
    }
    else
    {
      this._shown = true;
      this._canConfirm = false;
      this._returning = false;
      InputManager.EnterGameOverMode();
      // Gameplay and UI input are shut off, including the UI input module, so only the Submit
      // action enabled below can act.
      InputManager.Controls.Global.Disable();
      InputManager.Controls.UI.Disable();
      this.uiInputModule.enabled = false;
      if (EventSystem.current != null)
        EventSystem.current.SetSelectedGameObject(null);
      this._timeScaleBeforeShow = Time.timeScale;
      this._audioPauseBeforeShow = AudioListener.pause;
      Time.timeScale = 0.0f;
      AudioListener.pause = true;
      this.RefreshLocalizedTitle();
      this.transform.SetAsLastSibling();
      this.root.SetActive(true);
      this.content.alpha = 0.0f;
      this.continueHint.SetActive(false);
      this._submit = InputManager.Controls.UI.Submit;
      this._previousInitialStateCheck = this._submit.wantsInitialStateCheck;
      // With an initial state check, Submit reacts to a button already held when it is enabled;
      // WaitForConfirmation then waits for release, so a press carried over from gameplay cannot
      // confirm instantly.
      this._submit.wantsInitialStateCheck = true;
      this._submit.performed += this.OnConfirm;
      this._submit.Enable();
      // Unscaled time is needed because the time scale was just set to zero.
      this._revealTween = PrimeTween.Tween.Alpha(this.content, 1f, 0.4f, Ease.OutSine, useUnscaledTime: true);
      this._confirmRoutine = this.StartCoroutine(this.WaitForConfirmation());
    }
  }

  private IEnumerator WaitForConfirmation()
  {
    // A real-time wait is used because scaled waits would never finish at time scale zero;
    // afterwards the button must also be released before confirming is allowed.
    yield return new WaitForSecondsRealtime(this.confirmDelay);
    while (this._submit.IsPressed())
      yield return null;
    this._canConfirm = true;
    this.continueHint.SetActive(true);
    this._confirmRoutine = null;
  }

  private void RefreshLocalizedTitle()
  {
    if (!this._shown || this._usingResults || this.endingTitle == null)
      return;
    this.endingTitle.text = GameLocalization.Text("ending.label") + "\n" + LocalizedEnding.Title(this._endingId, this._fallbackTitle);
  }

  private void OnConfirm(InputAction.CallbackContext context)
  {
    if (!this._canConfirm || this._returning)
      return;
    // If the menu scene cannot be loaded, only an error is logged and the dialog stays open for
    // another press.
    if (!Application.CanStreamedLevelBeLoaded(this.mainMenuScene))
    {
      Debug.LogError("Сцена '" + this.mainMenuScene + "' недоступна. Проверь название и список сцен сборки.");
    }
    else
    {
      this._returning = true;
      this._canConfirm = false;
      this._submit.Disable();
      // Prefs are saved and time and audio unfrozen before loading, since both settings are global
      // and would otherwise stay frozen in the menu scene.
      PlayerPrefs.Save();
      Time.timeScale = 1f;
      AudioListener.pause = false;
      SceneManager.LoadScene(this.mainMenuScene, LoadSceneMode.Single);
    }
  }

  private void OnDisable()
  {
    GameLocalization.Changed -= this.RefreshLocalizedTitle;
    if (this._revealTween.isAlive)
      this._revealTween.Stop();
    if (this._confirmRoutine != null)
    {
      this.StopCoroutine(this._confirmRoutine);
      this._confirmRoutine = null;
    }
    if (this._submit != null)
    {
      this._submit.performed -= this.OnConfirm;
      this._submit.Disable();
      this._submit.wantsInitialStateCheck = this._previousInitialStateCheck;
      this._submit = null;
    }
    // Restoring is skipped after OnConfirm, which already set time scale 1 and unpaused audio, and
    // on the results path.
    if (this._shown && !this._returning && !this._usingResults)
    {
      Time.timeScale = this._timeScaleBeforeShow;
      AudioListener.pause = this._audioPauseBeforeShow;
    }
    this._shown = false;
    this._usingResults = false;
    this._canConfirm = false;
  }
}
