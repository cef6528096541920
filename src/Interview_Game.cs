/*
 * Runs a memory minigame. Enabling the object builds a random arrow sequence whose length shrinks
 * as the interview level rises. A connecting screen with cycling dots runs while an arrow sheet
 * slides up, stays for a while and slides away. The player then enters the arrows by directional
 * input: a correct arrow fills the next slot, and a wrong one costs an attempt. Finishing the
 * sequence or running out of attempts plays a closing animation, marks the day's action, raises
 * the level, spends time, closes the app and disables the object. OnDisable undoes all
 * subscriptions, coroutines and screens, which is also how a cancellation through pC_Main ends the
 * game.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using TMPro;
using PrimeTween;

public class Interview_Game : MonoBehaviour
{
    [SerializeField] private PC_Main pC_Main;
    [SerializeField] private GameObject arrowSheet;
    [SerializeField] private Transform arrowContainer;
    [SerializeField] private List<Sprite> arrowSprites;
    [SerializeField] private GameObject arrowIconPrefab;
    [SerializeField] private Animator dummy;

    // Connection
    [Header("Connecting Screen")]
    [SerializeField] private GameObject connectingScreen;
    [SerializeField] private TextMeshProUGUI connectingText;

    // Input
    [Header("Input Screen")]
    [SerializeField] private GameObject inputScreen;
    [SerializeField] private Transform inputSlotContainer;
    [SerializeField] private GameObject slotPrefab;

    [SerializeField] private Transform attemptContainer;
    [SerializeField] private GameObject attemptDotPrefab;

    [SerializeField] private List<Sprite> arrowButtonSprites;
    [SerializeField] private Sprite emptyDot;

    // Scene toggles
    [SerializeField] private GameObject interviewScreen;

    // Outcome settings
    [SerializeField] private int minSequenceLength = 3;
    [SerializeField] private int maxSequenceLength = 8;
    [SerializeField] private float sheetShowDuration = 5f;
    [SerializeField] private float connectingDuration = 2f;
    [SerializeField] private Color errorColor = Color.red;
    [SerializeField] private Color normalColor = Color.white;
    [SerializeField] private Color successColor = Color.green;

    [SerializeField] private int maxAttempts = 3;

    private List<UnityEngine.UI.Image> _inputSlots = new List<UnityEngine.UI.Image>();
    /// <summary>
    /// Reset at the start of each input phase; OnMove drops any callback this gate does not let
    /// through.
    /// </summary>
    private readonly DiscreteMoveGate _moveGate = new DiscreteMoveGate(0.1f);
    private List<UnityEngine.UI.Image> _attemptDots = new List<Image>();

    /// <summary>
    /// Index of the next slot to fill; it advances only on a correct arrow.
    /// </summary>
    private int _currentInputIndex = 0;
    private int _attemptsLeft = 0;

    /// <summary>
    /// Captured once in Awake, so every run slides the sheet back to the same resting position,
    /// wherever a stopped tween left it.
    /// </summary>
    private Vector2 _arrowSheetHomePosition;
    private Tween _sheetTween;
    private Tween _inputTween;
    private string _connectionDots = string.Empty;
    /// <summary>
    /// Set by FinishInterview and cleared on enable; it blocks further moves and a second finish.
    /// </summary>
    private bool _finishing;
    /// <summary>
    /// Kept so StopFeedback can stop any shake or colour sequences still running when the game ends
    /// or is disabled.
    /// </summary>
    private readonly List<Sequence> _feedbackSequences = new List<Sequence>();

    private List<int> _generatedSequence = new List<int>();

    private void Awake()
    {
        _arrowSheetHomePosition = arrowSheet.GetComponent<RectTransform>().anchoredPosition;
    }

    private void OnEnable()
    {
        // A language change while connecting redraws the text with the current dots.
        GameLocalization.Changed += RefreshConnectingText;
        pC_Main.RegisterAppCancellation(this, CancelGame);
        // Reset here because the previous run ended with it set.
        _finishing = false;
        inputScreen.SetActive(false);
        interviewScreen.SetActive(false);
        StartGame();
    }

    private void OnDisable()
    {
        GameLocalization.Changed -= RefreshConnectingText;
        // Also unsubscribed here, because a disable during the input phase bypasses
        // FinishInterview; removing a handler that is not attached has no effect.
        InputManager.Controls.SmartPhone.Move.performed -= OnMove;
        InputManager.Controls.SmartPhone.Move.canceled -= OnMove;
        // Stops the connecting, sheet and ending coroutines, so a cancelled game never reaches
        // GameEnd and spends no time.
        StopAllCoroutines();
        if (_sheetTween.isAlive) _sheetTween.Stop();
        if (_inputTween.isAlive) _inputTween.Stop();
        StopFeedback();

        arrowSheet.SetActive(false);
        connectingScreen.SetActive(false);
        inputScreen.SetActive(false);
        interviewScreen.SetActive(false);
        dummy.SetBool("blPCTalk", false);
        if (pC_Main != null)
        {
            pC_Main.UnregisterAppCancellation(this);
        }
    }

    private void CancelGame()
    {
        // Disabling triggers OnDisable, which performs all cleanup.
        gameObject.SetActive(false);
    }

    private void StopFeedback()
    {
        foreach (var sequence in _feedbackSequences)
        {
            if (sequence.isAlive)
            {
                sequence.Stop();
            }
        }
        _feedbackSequences.Clear();
    }

    private void GameEnd()
    {
        pC_Main.CloseApp();
        // Closing the app first and then disabling runs the same OnDisable cleanup as a
        // cancellation.
        gameObject.SetActive(false);
    }

    private void StartGame()
    {
        var sequenceLength = CalculateSequenceLength();
        GenerateSequence(sequenceLength);
        // Both coroutines run in parallel, and input starts only from the sheet coroutine, after
        // its slide-in, sheetShowDuration and slide-out.
        StartCoroutine(ConnectingSequence());
        StartCoroutine(ShowArrowSheetSequence());
    }

    // Sequence length decreases with each interview
    private int CalculateSequenceLength()
    {
        // With max 8 and min 3, level 2 gives 6 arrows and level 7 or higher is clamped to 3.
        return Mathf.Clamp(
            maxSequenceLength - SceneVariables.Instance.inverviewLevel,
            minSequenceLength,
            maxSequenceLength
        );
    }

    private void GenerateSequence(int length)
    {
        _generatedSequence.Clear();
        for (int i = 0; i < length; i++)
        {
            // The upper bound is exclusive, so values are 0–3. They index both sprite lists and
            // match GetDirectionFromInput: 0 is positive y, 1 negative y, 2 negative x, 3 positive
            // x.
            _generatedSequence.Add(UnityEngine.Random.Range(0, 4));
        }
    }

    private void ShowArrowSheet()
    {
        foreach (Transform child in arrowContainer)
        {
            // Destroy is deferred to the end of the frame, so the new icons are added alongside
            // old ones that vanish shortly after.
            Destroy(child.gameObject);
        }

        foreach (var direction in _generatedSequence)
        {
            var iconObj = Instantiate(arrowIconPrefab, arrowContainer);
            iconObj.GetComponent<Image>().sprite = arrowSprites[direction];
        }

        arrowSheet.SetActive(true);
    }

    private IEnumerator ConnectingSequence()
    {
        _connectionDots = string.Empty;
        RefreshConnectingText();
        connectingScreen.SetActive(true);
        // One step every 0.4 s, wrapping from "..." back to "". A 2 s connection shows about five
        // steps.
        string[] dots = { "", ".", "..", "..." };
        int dotIndex = 0;
        float dotTimer = 0f;
        float elapsed = 0f;

        while (elapsed < connectingDuration)
        {
            elapsed += Time.deltaTime;
            dotTimer += Time.deltaTime;

            if (dotTimer >= 0.4f)
            {
                // The timer is zeroed rather than reduced by 0.4, so leftover time is dropped and
                // steps can drift slightly longer.
                dotTimer = 0f;
                dotIndex = (dotIndex + 1) % dots.Length;
                _connectionDots = dots[dotIndex];
                RefreshConnectingText();
            }

            yield return null;
        }

        connectingScreen.SetActive(false);
        interviewScreen.SetActive(true);
        dummy.SetBool("blPCTalk", true);
    }

    private void RefreshConnectingText()
    {
        if (connectingText != null)
        {
            connectingText.text = GameLocalization.Text("pc.interview.connecting", _connectionDots);
        }
    }

    private IEnumerator ShowArrowSheetSequence()
    {
        ShowArrowSheet();

        var sheetRect = arrowSheet.GetComponent<RectTransform>();
        var targetPos = _arrowSheetHomePosition;
        // Off-screen means 600 units below the home position in anchored coordinates.
        var outOfScreen = targetPos + Vector2.down * 600f;
        sheetRect.anchoredPosition = outOfScreen;

        _sheetTween = Tween.UIAnchoredPosition(
            sheetRect,
            targetPos,
            0.4f,
            Ease.OutBack
        );

        yield return _sheetTween.ToYieldInstruction();
        yield return new WaitForSeconds(sheetShowDuration);

        // Slide out
        var slidedown = targetPos + Vector2.down * 600f;
        _sheetTween = Tween.UIAnchoredPosition(
            sheetRect,
            slidedown,
            0.3f,
            Ease.InSine
        );

        yield return _sheetTween.ToYieldInstruction();
        arrowSheet.SetActive(false);
        // Input begins only once the sheet is hidden, so the player must recall the sequence.
        StartInputPhase();
    }

    private void StartInputPhase()
    {
        interviewScreen.SetActive(true);
        dummy.SetBool("blPCTalk", true);
        SetupInputSlots();
        SetupAttemptDots();
        _currentInputIndex = 0;
        _attemptsLeft = maxAttempts;

        PlayInputScreenOpenEffect();

        // Both performed and canceled go to OnMove, so the stick returning to centre also reaches
        // the gate.
        _moveGate.Reset(InputManager.Controls.SmartPhone.Move);
        InputManager.Controls.SmartPhone.Move.performed += OnMove;
        InputManager.Controls.SmartPhone.Move.canceled += OnMove;
    }

    private void PlayInputScreenOpenEffect()
    {
        var rect = inputScreen.GetComponent<RectTransform>();
        // The screen starts flattened vertically, and the tween opens it to full height.
        rect.localScale = new Vector3(1f, 0f, 1f);
        inputScreen.SetActive(true);
        _inputTween = Tween.Scale(
            rect,
            Vector3.one,
            0.3f,
            Ease.OutBack
        );
    }

    private void SetupInputSlots()
    {
        foreach (Transform child in inputSlotContainer)
        {
            Destroy(child.gameObject);
        }

        _inputSlots.Clear();

        for (int i = 0; i < _generatedSequence.Count; i++)
        {
            var slotObj = Instantiate(slotPrefab, inputSlotContainer);
            // The arrow icon is the slot's first child; the slot's own Image is the background
            // that the feedback effects reach through transform.parent.
            var image = slotObj.transform.GetChild(0).GetComponent<UnityEngine.UI.Image>();
            image.enabled = false;
            _inputSlots.Add(image);
        }
    }

    private void SetupAttemptDots()
    {
        foreach (Transform child in attemptContainer)
        {
            Destroy(child.gameObject);
        }

        _attemptDots.Clear();

        for (int i = 0; i < maxAttempts; i++)
        {
            var dotObj = Instantiate(attemptDotPrefab, attemptContainer);
            _attemptDots.Add(dotObj.GetComponent<Image>());
        }
    }

    private void OnMove(InputAction.CallbackContext context)
    {
        // The input system can still deliver callbacks after the object is disabled or the game
        // has finished.
        if (_finishing || !isActiveAndEnabled)
        {
            return;
        }

        if (!_moveGate.TryRead(context, out var move))
        {
            return;
        }

        var direction = GetDirectionFromInput(move);
        if (!direction.HasValue)
        {
            return;
        }

        ProcessInput(direction.Value);
    }

    private int? GetDirectionFromInput(Vector2 move)
    {
        // The dominant axis decides, and values under 0.5 are ignored. For example, (0.3, 0.2)
        // gives null and (0.6, -0.7) gives 1. A tie goes to the y branch.
        if (Mathf.Abs(move.x) > Mathf.Abs(move.y))
        {
            if (Mathf.Abs(move.x) < 0.5f)
            {
                return null;
            }

            return move.x > 0 ? 3 : 2;
        }

        if (Mathf.Abs(move.y) < 0.5f)
        {
            return null;
        }

        return move.y > 0 ? 0 : 1;
    }

    private void ProcessInput(int direction)
    {
        // The index stays below Count while handlers are attached, because reaching Count finishes
        // the game and unsubscribes.
        var expectedDirection = _generatedSequence[_currentInputIndex];

        if (direction == expectedDirection)
        {
            FillSlot(_currentInputIndex, direction);
            _currentInputIndex++;

            if (_currentInputIndex >= _generatedSequence.Count)
            {
                FinishInterview(true);
            }
        }
        else
        {
            // A miss keeps the index, so the player retries the same slot.
            PlayErrorEffect(_currentInputIndex);
            LoseAttempt();
        }
    }

    private void FillSlot(int index, int direction)
    {
        var slot = _inputSlots[index];

        slot.sprite = arrowButtonSprites[direction];
        slot.enabled = true;
        slot.color = normalColor;

        var backgroundImage = slot.transform.parent.GetComponent<UnityEngine.UI.Image>();
        backgroundImage.color = normalColor;

        CameraManager.Instance.ShakeCamera(0.01f, 0.2f);

        // The shake runs alongside the flash to successColor, and the background then fades back
        // to normalColor.
        _feedbackSequences.Add(Sequence.Create()
            .Group(Tween.ShakeLocalPosition(
                backgroundImage.transform,
                Vector3.one * 8f,
                0.25f,
                frequency: 20f,
                enableFalloff: true
            ))
            .Chain(Tween.Color(backgroundImage, successColor, 0.1f))
            .Chain(Tween.Color(backgroundImage, normalColor, 0.2f)));
    }

    private void PlayErrorEffect(int index)
    {
        var backgroundImage = _inputSlots[index].transform.parent.GetComponent<UnityEngine.UI.Image>();
        // The flash returns to the colour the background had when the error began.
        var originalColor = backgroundImage.color;

        CameraManager.Instance.ShakeCamera(0.1f, 0.2f);

        backgroundImage.color = normalColor;

        _feedbackSequences.Add(Sequence.Create()
            .Group(Tween.ShakeLocalPosition(
                backgroundImage.transform,
                Vector3.one * 8f,
                0.25f,
                frequency: 20f,
                enableFalloff: true
            ))
            .Chain(Tween.Color(backgroundImage, errorColor, 0.1f))
            .Chain(Tween.Color(backgroundImage, originalColor, 0.2f)));
    }

    private void LoseAttempt()
    {
        _attemptsLeft--;

        // Dim one dot
        var dotIndex = maxAttempts - _attemptsLeft - 1;
        if (dotIndex >= 0 && dotIndex < _attemptDots.Count)
        {
            _attemptDots[dotIndex].sprite = emptyDot;
        }

        if (_attemptsLeft <= 0)
        {
            FinishInterview(false);
        }
    }

    private void FinishInterview(bool success)
    {
        // Any second call returns here, so the ending runs once.
        if (_finishing)
        {
            return;
        }

        _finishing = true;
        // Unsubscribed immediately, so no input is read during the closing animation.
        InputManager.Controls.SmartPhone.Move.performed -= OnMove;
        InputManager.Controls.SmartPhone.Move.canceled -= OnMove;
        StartCoroutine(EndInterviewSequence(success));
    }

    private IEnumerator EndInterviewSequence(bool success)
    {
        var rect = inputScreen.GetComponent<RectTransform>();

        // A still-running open tween is stopped so two scale tweens do not drive the same rect.
        if (_inputTween.isAlive) _inputTween.Stop();
        _inputTween = Tween.Scale(rect, new Vector3(1f, 0f, 1f), 0.2f, Ease.InSine);
        yield return _inputTween.ToYieldInstruction();

        StopFeedback();
        inputScreen.SetActive(false);

        yield return new WaitForSeconds(1.5f);

        interviewScreen.SetActive(false);
        dummy.SetBool("blPCTalk", false);
        SceneVariables.Instance.MarkTodayAction("PC_Review");
        // The level rises after every interview, so CalculateSequenceLength gives a shorter
        // sequence next time.
        SceneVariables.Instance.inverviewLevel++;
        GameManager.Instance.SpendTime("PC_Review");
        GameEnd();
    }
}
