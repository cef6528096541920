/*
 * Runs an in-game smartphone: a grid of app icons driven by the SmartPhone input actions, an
 * outline that marks the selected icon, a clock, punch-and-shake feedback on the phone body, and a
 * background fade. Enabling the component rebuilds the grid from the children of appGroup,
 * subscribes the input handlers and fades the background in. Disabling it unsubscribes the
 * handlers and marks the phone as putting away. Opening an app sets _appOpen, which blocks
 * navigation, selection and the Exit action until the app calls CloseApp. The selected row, the
 * selected column and the open-app flag are saved and restored through the save participant
 * members.
 */
using System;
using System.Collections.Generic;
using PrimeTween;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

public class SmartPhone_Main
    : MonoBehaviour, IMorningSaveParticipant {

    /// <summary>
    /// Holds one list per child of appGroup, containing that child's active and available icons.
    /// RefreshApps drops empty rows, so row lengths can differ.
    /// </summary>
    [SerializeField] private List<List<GameObject>> appsList = new();

    [SerializeField] private GameObject appGroup;
    [SerializeField] private GameObject outlineApp;

    [SerializeField] private Transform phoneBody;
    [Header("Shared feedback")]
    [SerializeField] private float tiltStrength = 5f;
    [SerializeField, Min(0.01f)] private float shakeDuration = 0.25f;
    [SerializeField] private Vector3 useRotation = new Vector3(9f, 0f, 3f);
    [SerializeField, Min(0f)] private float useShakeStrength = 3f;
    [SerializeField, Min(0f)] private float useScalePunch = 0.025f;
    [SerializeField] private PlayerInteractActive _playerInteract;
    [SerializeField] private UIManager _uiManager;
    [SerializeField] private Image fadeUIImage;
    [Header("Clock")]
    [SerializeField] private TMP_Text timeText;
    [Header("Audio (on an always-active object)")]
    [SerializeField] private CharacterAudio phoneAudio;
    private Sequence _phoneFeedback;
    /// <summary>
    /// Holds the pose of phoneBody captured just before a feedback sequence starts, so that
    /// StopFeedback can snap it back. It is meaningful only while _hasFeedbackPose is true.
    /// </summary>
    private Vector3 _feedbackPosition;
    private Vector3 _feedbackScale;
    private Quaternion _feedbackRotation;
    private bool _hasFeedbackPose;
    /// <summary>
    /// Holds the Time.time value before which PlayFeedback does nothing. SuspendFeedback sets it.
    /// </summary>
    private float _feedbackAllowedAt;
    public string SaveKey => SaveKeys.For(this);
    public int SaveOrder => 400;

    [Serializable]
    private sealed class PhoneSave {
        public int row;
        public int column;
        public bool appOpen;
        public int version = 1;
    }

    /// <summary>
    /// Only grid coordinates are saved, not which icon they pointed at.
    /// </summary>
    public string CaptureSave() => JsonUtility.ToJson(new PhoneSave {
        row = _currentRow, column = _currentCol, appOpen = _appOpen
    });

    public void RestoreSave(string json) {
        PhoneSave save = JsonUtility.FromJson<PhoneSave>(json);
        // Only negative indices are rejected here. Out-of-range values are clamped when
        // RefreshApps next rebuilds a non-empty grid.
        if (save == null || save.version != 1 || save.row < 0 || save.column < 0) {
            throw new InvalidOperationException("Invalid saved smartphone location.");
        }
        _currentRow = save.row;
        _currentCol = save.column;
        _appOpen = save.appOpen;
        _tutorialPhoneOpen = false;
        // Because -1 never equals a real minute count, the next RefreshClock redraws the text.
        _displayedMinute = -1;
    }

    private int _currentRow;
    private int _currentCol;
    private bool _appOpen;
    private bool _tutorialPhoneOpen;
    private int _appClosedFrame = -1;
    public bool IsPuttingAway { get; private set; }
    private int _displayedMinute = -1;
    private readonly DiscreteMoveGate _moveGate = new DiscreteMoveGate(0.1f);

    private void Awake() {
        if (timeText == null) {
            Transform clockTransform = transform.Find("Screen/Time");
            if (clockTransform != null) {
                timeText = clockTransform.GetComponent<TMP_Text>();
            }
        }
        // Builds the grid early, so it exists before any input arrives.
        RefreshApps();
    }

    private void OnEnable() {
        IsPuttingAway = false;
        // Availability is queried again every time the phone opens.
        RefreshApps();
        _displayedMinute = -1;
        RefreshClock();
        // While this flag is true, CloseApp returns the tutorial context to Phone.
        _tutorialPhoneOpen = true;
        if (GameManager.Instance != null) {
            // If the phone opens with _appOpen still true, for example after RestoreSave, the
            // tutorial context goes straight to PhoneApp.
            GameManager.Instance.SetTutorialContext(_appOpen
                ? TutorialContext.PhoneApp : TutorialContext.Phone);
        }
        _moveGate.Reset(InputManager.Controls.SmartPhone.Move);

        // Move listens to canceled as well as performed, so OnMove also runs when the stick is
        // released.
        InputManager.Controls.SmartPhone.Move.performed += OnMove;
        InputManager.Controls.SmartPhone.Move.canceled += OnMove;
        InputManager.Controls.SmartPhone.Use.performed += OnUse;
        InputManager.Controls.SmartPhone.Close.performed += OnCloseTab;
        InputManager.Controls.SmartPhone.Exit.performed += OnBack;

        FadeUI();
    }

    // The visible in-game clock belongs on the phone; this is cosmetic UI.
    private void LateUpdate() {
        RefreshClock();
    }

    private void RefreshClock() {
        TimeManager time = TimeManager.Instance;
        if (timeText == null || time == null) return;
        // Counts minutes since midnight, so 07:05 gives 425. The text is rebuilt only when this
        // count changes, not on every LateUpdate.
        int minute = time.currentHour * 60 + time.currentMinute;
        if (_displayedMinute == minute) return;
        _displayedMinute = minute;
        timeText.text = $"{time.currentHour:D2}:{time.currentMinute:D2}";
    }

    private void OnDisable() {
        IsPuttingAway = true;
        StopFeedback();
        _tutorialPhoneOpen = false;
        InputManager.Controls.SmartPhone.Move.performed -= OnMove;
        InputManager.Controls.SmartPhone.Move.canceled -= OnMove;
        InputManager.Controls.SmartPhone.Use.performed -= OnUse;
        InputManager.Controls.SmartPhone.Close.performed -= OnCloseTab;
        InputManager.Controls.SmartPhone.Exit.performed -= OnBack;
    }

    public void OnMove(InputAction.CallbackContext context) {
        // While phone apps are blocked by a call, all navigation input is ignored.
        if (PhoneCallManager.BlocksPhoneApps) return;
        if (!_moveGate.TryRead(context, out var dir)) return;
        if (_appOpen || IsPuttingAway || appsList.Count == 0)
            return;

        int previousRow = _currentRow;
        int previousColumn = _currentCol;
        // The dominant axis wins, and values at or below 0.5 are ignored. For example, (0.6, 0.8)
        // moves up one row.
        if (Mathf.Abs(dir.x) > Mathf.Abs(dir.y)) {
            if (Mathf.Abs(dir.x) > 0.5f) {
                MoveHorizontal((int)Mathf.Sign(dir.x));
            }
        } else if (Mathf.Abs(dir.y) > 0.5f) {
            MoveVertical((int)Mathf.Sign(dir.y));
        }

        // The tutorial signal fires only if the selection actually changed. A horizontal move in a
        // single-icon row wraps back to column 0 and reports nothing.
        if (_currentRow != previousRow || _currentCol != previousColumn) {
            GameManager.Instance.ReportTutorial(TutorialSignal.PhoneNavigated);
        }
    }

    public void OnUse(InputAction.CallbackContext context) {
        if (PhoneCallManager.BlocksPhoneApps) return;
        if (!context.performed || InputManager.IsUseBlocked || _appOpen || IsPuttingAway || appsList.Count == 0)
            return;

        // An icon without IApp, or an app that is not available, plays the error sound and leaves
        // the grid as it is.
        if (appsList[_currentRow][_currentCol].TryGetComponent(out IApp app) && app.IsAvailable) {
            _appOpen = true;
            // Use input is blocked for 0.2 s when an app opens, and again in CloseApp when the app
            // returns.
            InputManager.BlockUseFor(0.2f);
            ActionAnimate();
            PlaySound("Confirm");
            GameManager.Instance.SetTutorialContext(TutorialContext.PhoneApp);
            app.StartApp();
            GameManager.Instance.ReportTutorial(TutorialSignal.PhoneSelected);
        } else {
            PlaySound("Error");
        }
    }

    private void OnBack(InputAction.CallbackContext context) {
        // Exit is ignored while an app is open and during the frame in which CloseApp ran, so an
        // Exit press that closes an app does not also close the phone.
        if (_appOpen || _appClosedFrame == Time.frameCount || PhoneCallManager.BlocksPhoneApps) return;
        OnCloseTab(context);
    }

    private void OnCloseTab(InputAction.CallbackContext context) {
        if (!context.performed || IsPuttingAway) return;
        PlaySound("PhoneClose");
        ClosePhone();
        UnFadeUI();
    }

    private void MoveHorizontal(int direction) {
        int count = appsList[_currentRow].Count;
        // Moving left wraps to the right, so with 4 icons, column 0 and a direction of -1 give (0
        // - 1 + 4) % 4 = 3.
        _currentCol = (_currentCol + direction + count) % count;
        UpdateOutline();
        NavigationAnimate(new Vector2(direction, 0));
    }
    private void MoveVertical(int direction) {
        // Up (+1) lowers the row index, so with 3 rows, row 0 moving up gives (0 - 1 + 3) % 3 = 2.
        // The column is then clamped to the last index of the new row.
        int newRow = (_currentRow - direction + appsList.Count) % appsList.Count;
        _currentCol = Mathf.Min(_currentCol, appsList[newRow].Count - 1);
        _currentRow = newRow;
        UpdateOutline();
        NavigationAnimate(new Vector2(0, direction));
    }

    private void UpdateOutline() {
        if (appsList.Count == 0) return;
        GameObject selectedApp = appsList[_currentRow][_currentCol];
        outlineApp.transform.position = selectedApp.transform.position;
    }

    private void RefreshApps() {
        // Preserve the selected icon by identity: rows and columns can shift when
        // a service becomes available or disappears.
        GameObject selected = appsList.Count > _currentRow && appsList[_currentRow].Count > _currentCol
            ? appsList[_currentRow][_currentCol]
            : null;
        appsList.Clear();
        for (int i = 0; i < appGroup.transform.childCount; i++) {
            List<GameObject> row = new();
            Transform appGroupChild = appGroup.transform.GetChild(i);
            for (int k = 0; k < appGroupChild.childCount; k++) {
                GameObject app = appGroupChild.GetChild(k).gameObject;
                if (app.TryGetComponent(out IApp appComponent)) {
                    // Icons with an IApp are skipped while unavailable. Objects without one are
                    // kept whenever they are active.
                    appComponent.RefreshAvailability();
                    if (!appComponent.IsAvailable)
                        continue;
                }
                if (app.activeSelf)
                    row.Add(app);
            }
            if (row.Count > 0)
                appsList.Add(row);
        }
        if (appsList.Count == 0) return;
        // Clamping gives a valid fallback when the old icon is gone. The loop below overrides it
        // when the icon is found again.
        _currentRow = Mathf.Clamp(_currentRow, 0, appsList.Count - 1);
        _currentCol = Mathf.Clamp(_currentCol, 0, appsList[_currentRow].Count - 1);
        for (int row = 0; row < appsList.Count; row++) {
            int column = appsList[row].IndexOf(selected);
            if (column >= 0) { _currentRow = row; _currentCol = column; break; }
        }
        // Forces a layout pass so that the icons have their final positions before the outline
        // copies one.
        Canvas.ForceUpdateCanvases();
        UpdateOutline();
    }

    public void PlaySound(string id) => phoneAudio?.PlayCharacterSound(id);

    public void NavigationAnimate(Vector2 direction, bool playSound = true) {
        if (playSound)
            PlaySound("Navigate");
        // Vertical moves tilt around x and horizontal moves tilt around z. Moving right with
        // tiltStrength 5 gives (0, 0, -5), a shake strength of 1 and no scale punch.
        PlayFeedback(new Vector3(direction.y * tiltStrength, 0f, -direction.x * tiltStrength),
                     1f, 0f);
    }
    public void ActionAnimate(float strength = 1f) {
        // Strength is limited to the range 0 to 2, so all three effects scale together by at most
        // twice their configured size.
        strength = Mathf.Clamp(strength, 0f, 2f);
        PlayFeedback(useRotation * strength, useShakeStrength * strength,
                     useScalePunch * strength);
    }

    public void SuspendFeedback(float duration) {
        StopFeedback();
        // A negative duration counts as zero.
        _feedbackAllowedAt = Time.time + Mathf.Max(0f, duration);
    }

    private void StopFeedback() {
        if (_phoneFeedback.isAlive)
            _phoneFeedback.Stop();
        // The pose is restored only when a running sequence captured it and has not yet completed.
        if (!_hasFeedbackPose || phoneBody == null)
            return;
        phoneBody.localPosition = _feedbackPosition;
        phoneBody.localRotation = _feedbackRotation;
        phoneBody.localScale = _feedbackScale;
        _hasFeedbackPose = false;
    }

    private void PlayFeedback(Vector3 rotation, float shake, float scale) {
        if (!isActiveAndEnabled || phoneBody == null
            || !phoneBody.gameObject.activeInHierarchy
            || Time.time < _feedbackAllowedAt) return;
        StopFeedback();
        // Capturing the current pose before every sequence lets an interrupted sequence be
        // restored exactly.
        _feedbackPosition = phoneBody.localPosition;
        _feedbackRotation = phoneBody.localRotation;
        _feedbackScale = phoneBody.localScale;
        _hasFeedbackPose = true;
        _phoneFeedback = Sequence.Create()
            .Group(Tween.PunchLocalRotation(phoneBody, rotation, shakeDuration, 2f))
            .Group(Tween.ShakeLocalPosition(phoneBody, new Vector3(shake, shake, 0), shakeDuration, 20f));
        if (scale > 0f)
            _phoneFeedback.Group(Tween.PunchScale(phoneBody, _feedbackScale * scale, shakeDuration, 2f));
        // Clearing the flag on normal completion stops a later StopFeedback from snapping back to
        // an old pose.
        _phoneFeedback.ChainCallback(() => _hasFeedbackPose = false);
    }

    /// <summary>
    /// Unlike ClosePhone, this skips the player's close animation and the PhoneClosed tutorial
    /// signal, and it clears the fade instantly.
    /// </summary>
    public void HideForConversation() {
        IsPuttingAway = true;
        StopFeedback();
        _tutorialPhoneOpen = false;
        Tween.StopAll(fadeUIImage);
        Color color = fadeUIImage.color;
        color.a = 0f;
        fadeUIImage.color = color;
        _uiManager.ClosePhone(false, true);
        GameManager.Instance.SetTutorialContext(TutorialContext.World);
    }
    /// <summary>
    /// Sleeping closes the phone and then cuts the background fade to zero instead of tweening it
    /// out.
    /// </summary>
    public void CloseForSleep() { ClosePhone(true); Tween.StopAll(fadeUIImage); Color c = fadeUIImage.color; c.a = 0f; fadeUIImage.color = c; }
    private void ClosePhone(bool forSleep = false) {
        IsPuttingAway = true;
        StopFeedback();
        _tutorialPhoneOpen = false;
        _playerInteract.CloseSmartPhoneAnimation();
        _uiManager.ClosePhone(!forSleep, forSleep);
        GameManager.Instance.ReportTutorial(TutorialSignal.PhoneClosed);
        GameManager.Instance.SetTutorialContext(TutorialContext.World);
    }

    /// <summary>
    /// Fades the background overlay to half opacity over 1.5 s.
    /// </summary>
    private void FadeUI() => Tween.Alpha(fadeUIImage, 0.5f, 1.5f);

    /// <summary>
    /// The running fade-in is stopped first so that the two tweens do not compete over alpha.
    /// </summary>
    private void UnFadeUI() { Tween.StopAll(fadeUIImage); Tween.Alpha(fadeUIImage, 0, 0.5f); }

    public void CloseApp() {
        // Records the frame so that OnBack can ignore an Exit press arriving in this same frame.
        _appClosedFrame = Time.frameCount;
        InputManager.BlockUseFor(0.2f);
        _appOpen = false;
        // Rebuilds the grid on return, keeping the selected icon by identity where it still
        // exists.
        RefreshApps();
        // The flag is false once OnDisable, HideForConversation or ClosePhone has run, so an app
        // that closes after the phone has gone leaves the tutorial context untouched.
        if (_tutorialPhoneOpen) {
            GameManager.Instance.SetTutorialContext(TutorialContext.Phone);
        }
    }
}
