using System.Collections.Generic;
using PrimeTween;
using Project.Utilities;
using UnityEngine;
using UnityEngine.InputSystem;

// <summary>Runs the in-room PC app grid and its close, back, and navigation input.</summary>
public class PC_Main : MonoBehaviour
{
    // <summary>Rows of apps currently navigable in the screen.</summary>
    [SerializeField]
    private List<List<GameObject>> appsList = new List<List<GameObject>>();
    // <summary>The root holding the app rows.</summary>
    [SerializeField]
    private GameObject appGroup; 
    // <summary>The focus outline tweened across the app grid.</summary>
    [SerializeField]
    private GameObject outlineApp;
    // <summary>The computer model that opens and closes.</summary>
    [SerializeField]
    private PC_Model pC_Model;
    // <summary>The whole screen display, faded on and off with the tutorial computer.</summary>
    [SerializeField]
    private CanvasGroup screen;
    // <summary>The body whose Animator drives the using-pc pose.</summary>
    [SerializeField]
    private Animator dummy;
    // <summary>The keyboard, which punches on each keypress.</summary>
    [SerializeField]
    private Transform keyboard;
    // <summary>Vertical punch applied to the keyboard per keypress.</summary>
    [SerializeField]
    private float keyboardPunchStrength = 5f;
    // <summary>Shake strength added to the keyboard per keypress.</summary>
    [SerializeField]
    private float keyboardShakeStrength = 3f;
    // <summary>How far an app icon pops forward when it gains focus.</summary>
    [SerializeField]
    private float appIconPunchScale = 0.2f;

    // <summary>Plays the running app-icon pop effect.</summary>
    private Sequence _appIconSequence;
    // <summary>The icon currently popped out, restored to rest on the next move.</summary>
    private GameObject _lastSelectedApp;
    // <summary>Plays the running keyboard punch effect.</summary>
    private Sequence _keyboardSequence;
    // <summary>The keyboard's rest position, restored before each fresh punch of the effect.</summary>
    private Vector3 _keyboardBasePosition;
    // <summary>Row of the focused app.</summary>
    private int _currentRow = 0;
    // <summary>Column of the focused app.</summary>
    private int _currentCol = 0;
    // <summary>Whether an app is currently open over the grid.</summary>
    private bool _appOpen = false;
    // <summary>Whether this tutorial computer is the active browsing session.</summary>
    private bool _tutorialComputerOpen;
    // <summary>Behaviour that owns the temporary app currently using this computer.</summary>
    private MonoBehaviour _activeAppOwner;
    // <summary>Stops the temporary app without changing the player's computer mode.</summary>
    private System.Action _cancelActiveApp;
    // <summary>Keeps an app opened inside another app from fighting for back input.</summary>
    private bool _activeAppHandlesBack;
    // <summary>The running fade of the whole screen, kept active while one is playing.</summary>
    private Tween _screenTween;
    // <summary>Stick-as-dpad filter for computer navigation.</summary>
    private readonly DiscreteMoveGate _moveGate = new DiscreteMoveGate(0.1f);
    // <summary>Frame on which an app closed, so the same back press doesn't also close the computer.</summary>
    private int _appClosedFrame = -1;
    // <summary>SFX played when an app icon is press-rejected as unavailable.</summary>
    [SerializeField]
    private string unavailableSoundId = "Error";
    // <summary>Voice that plays the computer's sounds.</summary>
    [Header("Audio")]
    [SerializeField]
    private CharacterAudio pcAudio;

    // <summary>Whether this computer is enabled and in use.</summary>
    public bool IsOpen => isActiveAndEnabled && _tutorialComputerOpen;

    // <summary>Caches the keyboard's rest position and the app icons by row.</summary>
    private void Awake()
    {
        // Rows are the children of appGroup and columns their children, in hierarchy order. An
        // empty row would break the modulo wrap in MoveHorizontal.
        _keyboardBasePosition = keyboard.localPosition;
        for (int i = 0; i < appGroup.transform.childCount; i++)
        {
            appsList.Add(new List<GameObject>());
            for (int j = 0; j < appGroup.transform.GetChild(i).childCount; j++)
            {
                appsList[i].Add(appGroup.transform.GetChild(i).GetChild(j).gameObject);
            }
        }
    }

    // <summary>Refreshes app availability whenever a new day begins.</summary>
    private void OnEnable()
    {
        // Static event: the matching unsubscribe in OnDisable keeps a disabled computer from being
        // refreshed.
        GameManager.OnNewDayStarted += RefreshAppAvailability;
    }

    // <summary>Releases the app refresh handler.</summary>
    private void OnDisable()
    {
        GameManager.OnNewDayStarted -= RefreshAppAvailability;
        UnsubscribeInput();
        // Cancels a running external app so its owner can restore its own state, such as returning
        // food.
        CancelActiveApp();
        _tutorialComputerOpen = false;
        if (_screenTween.isAlive) _screenTween.Stop();
    }

    /// <summary>Opens the computer into its navigation mode.</summary>
    public void StartPC()
    {
        if (_tutorialComputerOpen) return;
        // Enters phone mode before subscribing so SmartPhone actions are live when the handlers
        // attach.
        InputManager.EnterPhoneMode();
        _tutorialComputerOpen = true;
        GameManager.Instance.SetTutorialContext(_appOpen
            ? TutorialContext.ComputerApp
            : TutorialContext.Computer);
        // Resets the gate so a stick already held when the computer opens does not move focus
        // straight away.
        _moveGate.Reset(InputManager.Controls.SmartPhone.Move);
        InputManager.Controls.SmartPhone.Move.performed += OnMove;
        InputManager.Controls.SmartPhone.Move.canceled += OnMove;
        InputManager.Controls.SmartPhone.Use.performed += OnUse;
        InputManager.Controls.SmartPhone.Close.performed += OnCloseTab;
        InputManager.Controls.SmartPhone.Exit.performed += OnBack;
        ShowScreen(true);
        dummy.SetBool("blPC", true);
        UpdateOutline();
        // <summary>Recompute app gates so changes since the last day start show at once.</summary>
        RefreshAppAvailability();
    }

    /// <summary>Closes the computer and gives input back.</summary>
    public void ClosePC()
    {
        ClosePC(true);
    }

    /// <summary>Closes the computer and optionally gives input back.</summary>
    public void ClosePC(bool restoreInput)
    {
        if (!_tutorialComputerOpen) return;
        _tutorialComputerOpen = false;
        // Unsubscribes first so no input arrives while the app and screen shut down.
        UnsubscribeInput();
        CancelActiveApp();
        // Callers pass false when another system is already tearing input down, for example at a
        // day edge.
        if (restoreInput) InputManager.ExitPhoneMode();
        GameManager.Instance.ReportTutorial(TutorialSignal.ComputerClosed);
        GameManager.Instance.SetTutorialContext(TutorialContext.World);
        dummy.SetBool("blPC", false);
        ShowScreen(false);
        pC_Model.ClosePC();
    }

    private void UnsubscribeInput()
    {
        InputManager.Controls.SmartPhone.Move.performed -= OnMove;
        InputManager.Controls.SmartPhone.Move.canceled -= OnMove;
        InputManager.Controls.SmartPhone.Use.performed -= OnUse;
        InputManager.Controls.SmartPhone.Close.performed -= OnCloseTab;
        InputManager.Controls.SmartPhone.Exit.performed -= OnBack;
    }

    /// <summary>Registers an opened external app so closing its own UI stops video playback.</summary>
    public void RegisterAppCancellation(
        MonoBehaviour owner,
        System.Action cancel,
        bool handlesBack = false)
    {
        _activeAppOwner = owner;
        _cancelActiveApp = cancel;
        _activeAppHandlesBack = handlesBack;
    }

    /// <summary>Keeps another app in the computer's app context while it owns video playback.</summary>
    public void BeginExternalApp(MonoBehaviour owner, System.Action cancel)
    {
        _appOpen = true;
        RegisterAppCancellation(owner, cancel);
        InputManager.BlockUseFor(0.2f);
        GameManager.Instance.SetTutorialContext(TutorialContext.ComputerApp);
    }

    /// <summary>Clears cancellation when the owning app closes itself normally.</summary>
    public void UnregisterAppCancellation(MonoBehaviour owner)
    {
        // Only the registered owner may clear the registration, so a stale owner cannot drop a
        // newer app's cancel.
        if (_activeAppOwner != owner) return;
        _activeAppOwner = null;
        _cancelActiveApp = null;
        _activeAppHandlesBack = false;
    }

    /// <summary>Stops a temporary app before its close animation can call the app owner.</summary>
    private void CancelActiveApp()
    {
        // Clears the fields before invoking so a cancel that calls back into ClosePC or
        // UnregisterAppCancellation sees nothing to cancel again.
        System.Action cancel = _cancelActiveApp;
        _activeAppOwner = null;
        _cancelActiveApp = null;
        _activeAppHandlesBack = false;
        _appOpen = false;
        cancel?.Invoke();
    }

    /// <summary>Fades the whole screen display in or out with the computer session.</summary>
    private void ShowScreen(bool visible)
    {
        // Stops any running fade so a quick close and reopen does not leave two tweens fighting
        // over alpha.
        int alpha = visible ? 1 : 0;
        if (_screenTween.isAlive) _screenTween.Stop();
        _screenTween = Tween.Alpha(screen, alpha, 0.5f, Ease.InSine);
    }

    /// <summary>Finalizes navigation once per directional commitment.</summary>
    public void OnMove(InputAction.CallbackContext context)
    {
        // The gate lets through one step per stick push, so holding a direction does not move
        // focus every frame.
        if (!_moveGate.TryRead(context, out Vector2 inputVector)) return;
        if (_appOpen) return;

        int oldRow = _currentRow;
        int oldCol = _currentCol;
        ActionAnimate();
        // The dominant axis wins, and it must exceed 0.5 to count. For example, (0.6, 0.4) moves
        // right, while (0.4, 0.3) does nothing.
        if (Mathf.Abs(inputVector.x) > Mathf.Abs(inputVector.y))
        {
            if (Mathf.Abs(inputVector.x) > 0.5f)
            {
                MoveHorizontal((int)Mathf.Sign(inputVector.x));
            }
        }
        else
        {
            if (Mathf.Abs(inputVector.y) > 0.5f)
            {
                MoveVertical((int)Mathf.Sign(inputVector.y));
            }
        }

        if (_currentRow != oldRow || _currentCol != oldCol)
        {
            GameManager.Instance.ReportTutorial(TutorialSignal.ComputerNavigated);
        }
    }

    /// <summary>Opens the focused app when its availability gate allows it, and stands off otherwise.</summary>
    public void OnUse(InputAction.CallbackContext context)
    {
        // The use block skips the press that opened the computer or closed an app in the last
        // 0.2s.
        if (!context.performed || InputManager.IsUseBlocked || _appOpen) return;
        ActionAnimate();
        if (!appsList[_currentRow][_currentCol].TryGetComponent(out IApp app))
        {
            PlayPCSound(unavailableSoundId);
            return;
        }
        // <summary>Refresh at the press so a change since the day started is seen.</summary>
        app.RefreshAvailability();
        if (!app.IsAvailable)
        {
            // <summary>The dimmed icon also shows why; a failure buzz confirms the press itself.</summary>
            PlayPCSound(unavailableSoundId);
            return;
        }
        PlayAppIconPunch();
        _appOpen = true;
        InputManager.BlockUseFor(0.2f);
        GameManager.Instance.SetTutorialContext(TutorialContext.ComputerApp);
        app.StartApp();
        GameManager.Instance.ReportTutorial(TutorialSignal.ComputerSelected);
    }

    /// <summary>Moves focus left or right, wrapping within the row.</summary>
    private void MoveHorizontal(int direction)
    {
        int appsCount = appsList[_currentRow].Count;
        // Adding appsCount keeps the result non-negative. For example, column 0 moving -1 in a row
        // of 4 wraps to 3.
        _currentCol = (_currentCol + direction + appsCount) % appsCount;
        UpdateOutline();
        PlayAppIconPunch();
    }

    /// <summary>Moves focus up or down, wrapping across rows and clamping the column into a shorter row.</summary>
    private void MoveVertical(int direction)
    {
        // Direction is subtracted because up is positive y while row 0 is the top row. For
        // example, row 0 moving up with 3 rows wraps to row 2.
        int newRow = (_currentRow - direction + appsList.Count) % appsList.Count;
        // Clamps the column so moving into a shorter row cannot index past its last app.
        _currentCol = Mathf.Min(_currentCol, appsList[newRow].Count - 1);
        _currentRow = newRow;
        UpdateOutline();
        PlayAppIconPunch();
    }

    /// <summary>Moves the outline onto the focused app.</summary>
    private void UpdateOutline()
    {
        GameObject currentApp = appsList[_currentRow][_currentCol];
        Tween.Position(outlineApp.transform, currentApp.transform.position, 0.15f, Ease.OutBack);
    }

    // <summary>Closes the focused app, or the whole computer when none is open.</summary>
    private void OnBack(InputAction.CallbackContext context)
    {
        if (!context.performed ||
            !_tutorialComputerOpen || _appClosedFrame == Time.frameCount) return;
        if (_appOpen)
        {
            // Apps that handle back themselves keep the press, and they close through CloseApp.
            if (_activeAppHandlesBack) return;
            CancelActiveApp();
            CloseApp();
        }
        else
        {
            ClosePC();
        }
    }

    // <summary>Ends the tutorial computer from the onscreen close command.</summary>
    private void OnCloseTab(InputAction.CallbackContext context)
    {
        ClosePC();
    }

    // <summary>Plays the press feedback shared by keys and icon focus changes.</summary>
    public void ActionAnimate()
    {
        dummy.SetTrigger("trPCUse");
        PlayKeyboardEffect();
        CameraManager.Instance.ShakeCamera(0.01f, 0.2f);
    }

    /// <summary>Punches the keyboard down-up and then leaves it with a low-amplitude settling shake.</summary>
    private void PlayKeyboardEffect()
    {
        // Restarting from the rest position stops rapid presses from piling offsets onto each
        // other and drifting the keyboard.
        if (_keyboardSequence.isAlive) _keyboardSequence.Stop();
        keyboard.localPosition = _keyboardBasePosition;
        _keyboardSequence = Sequence.Create()
            .Chain(Tween.LocalPosition(keyboard, _keyboardBasePosition
                + Vector3.up * keyboardPunchStrength, 0.06f, Ease.OutSine))
            .Chain(Tween.LocalPosition(keyboard, _keyboardBasePosition, 0.1f, Ease.OutBack))
            .Chain(Tween.ShakeLocalPosition(keyboard, Vector3.one * keyboardShakeStrength, 0.15f));
    }

    /// <summary>Pops the focused app icon forward and resets the previous one.</summary>
    private void PlayAppIconPunch()
    {
        GameObject app = appsList[_currentRow][_currentCol];
        if (_appIconSequence.isAlive) _appIconSequence.Stop();
        // Resets the previously popped icon because the stopped sequence may have left it scaled
        // up.
        if (_lastSelectedApp != null) _lastSelectedApp.transform.localScale = Vector3.one;
        app.transform.localScale = Vector3.one;
        _lastSelectedApp = app;
        _appIconSequence = Sequence.Create()
            .Group(Tween.Scale(app.transform, Vector3.one * (1f + appIconPunchScale), 0.1f, Ease.OutBack))
            .Chain(Tween.Scale(app.transform, Vector3.one, 0.15f, Ease.OutSine));
    }

    /// <summary>Returns keyboard control to the apps and blocks the close press that may follow this back.</summary>
    public void CloseApp()
    {
        // Records the frame that OnBack checks against to ignore the same press.
        _appClosedFrame = Time.frameCount;
        InputManager.BlockUseFor(0.2f);
        _appOpen = false;
        if (_tutorialComputerOpen)
            GameManager.Instance.SetTutorialContext(TutorialContext.Computer);
        // <summary>App state may have changed while the app was open; settle tiles on return.</summary>
        RefreshAppAvailability();
    }

    /// <summary>Asks every app on the grid to refresh its availability.</summary>
    private void RefreshAppAvailability()
    {
        foreach (List<GameObject> row in appsList)
        {
            foreach (GameObject app in row)
            {
                if (app.TryGetComponent(out IApp registered)) registered.RefreshAvailability();
            }
        }
    }
    
    /// <summary>Plays the press-rejection SFX through the PC's own voice. Its absence silences
    /// the cue rather than failing the press, so an unwired prefab never brings the computer down.</summary>
    public void PlayPCSound(string soundId)
    {
        if (pcAudio != null) pcAudio.PlayCharacterSound(soundId);
    }
}
