/*
 * Runs a three-reel slot panel inside the phone. When Use is pressed, the chosen bet is taken from
 * the shared wallet and CasinoRules.Roll fixes the outcome before anything moves. Update then
 * cycles random sprites through the nine cells until each column stops on precomputed symbols, and
 * Settle credits the payout. Left and right move input steps through the bet table, Back scales
 * the panel shut, and OnDisable restores every tweened transform and color. Spins build up into a
 * series whose averaged happiness multiplier is reported once through FlushSeries. The morning
 * save records the open flag, bet, last result and cell sprites as JSON, and refuses to capture
 * while a spin or series is unfinished.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using PrimeTween;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

/// <summary>Playable three-reel casino app inside the player's phone.</summary>
public class CasinoUI : MonoBehaviour, IMorningSaveParticipant
{
    /// <summary>
    /// One bet-menu entry: the stake taken from the wallet, and the weight that spin adds to the
    /// series happiness average. The Min attributes only limit the inspector, so OnUse still
    /// requires a finite positive amount and treats a non-finite multiplier as 0.
    /// </summary>
    [Serializable]
    private class Bet
    {
        [Min(0.01f)]
        public float amount;

        [Min(0f)]
        public float happinessMultiplier = 1f;

        public Bet(float amount, float happinessMultiplier)
        {
            this.amount = amount;
            this.happinessMultiplier = happinessMultiplier;
        }
    }

    /// <summary>
    /// JSON shape of the saved view. RestoreSave accepts only version 1. symbols holds one index
    /// per cell into the symbols array, or -1 where the cell was missing or its sprite was not
    /// found there.
    /// </summary>
    [Serializable]
    private sealed class CasinoViewSave
    {
        public int version = 1;
        public bool open;
        public int betIndex;
        public int resultSymbol;
        public int[] symbols;
        public double resultMultiplier;
        public float paidStake;
    }

    public string SaveKey => SaveKeys.For(this);
    public int SaveOrder => 430;

    /// <summary>
    /// The stake of a pending spin and the spins of an unrewarded series are not part of the saved
    /// shape, so capture throws instead of losing them. Array.IndexOf maps each cell's sprite back
    /// to its position, e.g. a cell showing symbols[2] is saved as 2.
    /// </summary>
    public string CaptureSave()
    {
        if (_pending || _seriesSpins != 0)
            throw new InvalidOperationException(
                "Finish the casino spin/reward before saving the morning.");
        int[] symbolIndices = new int[cells.Length];
        for (int index = 0; index < cells.Length; index++)
            symbolIndices[index] = cells[index] != null
                ? Array.IndexOf(symbols, cells[index].sprite) : -1;
        return JsonUtility.ToJson(new CasinoViewSave
        {
            open = gameObject.activeSelf, betIndex = _betIndex,
            resultSymbol = _result.SymbolIndex,
            resultMultiplier = _result.PayoutMultiplier, paidStake = _paidStake,
            symbols = symbolIndices
        });
    }

    /// <summary>
    /// The header fields are checked before anything is assigned. Then all transient round and
    /// series state is cleared, so the restored panel is idle and shows the saved payout in
    /// winText.
    /// </summary>
    public void RestoreSave(string json)
    {
        CasinoViewSave saved = JsonUtility.FromJson<CasinoViewSave>(json);
        if (saved == null || saved.version != 1 || saved.betIndex < 0
            || saved.symbols == null || saved.symbols.Length != cells.Length
            || double.IsNaN(saved.resultMultiplier)
            || double.IsInfinity(saved.resultMultiplier)
            || saved.resultMultiplier < 0 || float.IsNaN(saved.paidStake)
            || float.IsInfinity(saved.paidStake) || saved.paidStake < 0)
            throw new InvalidOperationException("Invalid saved casino location.");
        // The menu can be downsized independently of old save files.
        _betIndex = Mathf.Clamp(saved.betIndex, 0, Mathf.Max(0, bets.Length - 1));
        _paidStake = saved.paidStake;
        // Rebuilds the last result from the saved symbol, multiplier and stake, so RefreshPayout
        // shows the same winnings text as before the save.
        _result = new CasinoSpinResult(
            saved.resultSymbol, saved.resultMultiplier, saved.paidStake, false);
        _pending = _closing = false;
        _seriesSpins = _seriesTarget = 0;
        _seriesMultiplierSum = 0;
        for (int index = 0; index < saved.symbols.Length; index++)
        {
            int symbol = saved.symbols[index];
            // -1 is accepted and leaves that cell's current sprite untouched. Any other index must
            // point into symbols.
            if (symbol < -1 || symbol >= symbols.Length)
                throw new InvalidOperationException("Invalid saved casino symbol.");
            if (symbol >= 0 && cells[index] != null) cells[index].sprite = symbols[symbol];
        }
        // If the panel was active and the save says closed, this triggers OnDisable with
        // activeSelf already false. wasClosing is then true, so smartphone.CloseApp runs too;
        // Settle does nothing because _pending was just cleared.
        gameObject.SetActive(saved.open);
    }

    public SmartPhone_Main Smartphone => smartphone;

    /// <summary>
    /// Fatigue may only cut in between spins, while panel and phone are both active and not
    /// closing, and after the open transition's input delay has passed.
    /// </summary>
    public bool CanInterruptForFatigue =>
        isActiveAndEnabled && !_closing && !_pending && smartphone != null
        && smartphone.isActiveAndEnabled && !smartphone.IsPuttingAway
        && Time.unscaledTime >= _allowInputAt;

    /// <summary>
    /// Hands out happiness for a partial series before the fatigue interruption, scaled down by the
    /// attention fraction in FlushSeries.
    /// </summary>
    public void PrepareForFatigue() { FlushSeries(); }

    [SerializeField] private SmartPhone_Main smartphone;

    [Header("Existing UI")]
    [SerializeField] private TMP_Text balanceText;
    [SerializeField] private TMP_Text betText;
    [SerializeField] private TMP_Text winText;
    [SerializeField] private Image spinButton;
    [SerializeField] private Image addButton;
    [SerializeField] private Image subtractButton;
    [SerializeField] private Image winningLine;
    [SerializeField] private Image resultFlash;
    /// <summary>
    /// Passed to SpendTime only when the spin paid back more than its stake; every other spin
    /// passes 0.
    /// </summary>
    [SerializeField, Min(0f)] private float winTimePopupDelay = 0.3f;

    [Header("Win VFX")]
    [SerializeField] private CasinoWinVFX winVFXPrefab;

    /// <summary>
    /// Cells are indexed row * 3 + column, so the middle row is indices 3, 4 and 5.
    /// MakeFinalSymbols and the win effects rely on exactly nine entries.
    /// </summary>
    [Tooltip("Nine images in row order. The middle row determines the result.")]
    [SerializeField] private Image[] cells = new Image[9];
    /// <summary>
    /// HasSymbols needs at least two non-null sprites, because a losing row swaps one symbol for a
    /// different one.
    /// </summary>
    [SerializeField] private Sprite[] symbols = new Sprite[6];

    /// <summary>
    /// The default table has six stakes, and the happiness weight rises with the stake, from 0.25
    /// at 5 to 1.6 at 300.
    /// </summary>
    [Header("Bets and happiness")]
    [SerializeField] private Bet[] bets = new[]
    {
        new Bet(5f, 0.25f), new Bet(10f, 0.4f), new Bet(50f, 0.7f),
        new Bet(100f, 1f), new Bet(200f, 1.3f), new Bet(300f, 1.6f)
    };
    [SerializeField] private string actionId = "CasinoSpin";
    /// <summary>
    /// Length of a happiness series: the reward is reported once per this many spins. Every read
    /// also wraps it in Mathf.Max(1, …).
    /// </summary>
    [SerializeField, Min(1)] private int spinsPerReward = 6;
    [SerializeField] private CasinoRulesSettings rules = new CasinoRulesSettings();

    [Header("Animation")]
    [SerializeField, Min(0.1f)] private float spinDuration = 1.1f;
    [SerializeField, Min(0.05f)] private float columnStopDelay = 0.2f;
    [SerializeField, Min(0.02f)] private float symbolChangeInterval = 0.065f;
    [SerializeField, Min(0.01f)] private float transitionDuration = 0.22f;
    /// <summary>
    /// A payout multiplier at or above this value plays the big-win sound instead of the normal win
    /// sound.
    /// </summary>
    [SerializeField, Min(1f)] private float bigWinMultiplier = 5f;
    /// <summary>
    /// Peak flash alpha is this times the caller's strength, clamped to 0–1. For a loss that is 0.2
    /// * 0.75 = 0.15.
    /// </summary>
    [SerializeField, Range(0f, 1f)] private float resultFlashOpacity = 0.2f;
    [SerializeField] private Color winFlashColor = new Color(0.72f, 0.65f, 0.3f);
    [SerializeField] private Color lossFlashColor = new Color(0.6f, 0.23f, 0.19f);

    [Header("Input tips")]
    [SerializeField] private TMP_Text spinTip;
    [SerializeField] private TMP_Text backTip;
    [SerializeField] private TMP_SpriteAsset inputSprites;

    private readonly System.Random _random = new System.Random();
    /// <summary>
    /// Move callbacks must get through _moveGate.TryRead before they can change the bet.
    /// </summary>
    private readonly DiscreteMoveGate _moveGate = new DiscreteMoveGate(0.1f);
    private readonly List<InputControl> _hintControls = new List<InputControl>();
    /// <summary>
    /// Landing sprite index for each cell, in the same row * 3 + column layout as cells. It is
    /// filled once per spin before the reels start.
    /// </summary>
    private readonly int[] _finalSymbols = new int[9];
    /// <summary>
    /// Rest scale of every transform that gets punched or squashed, taken the first time it is
    /// seen. Each punch restarts from it, and OnDisable restores it.
    /// </summary>
    private readonly Dictionary<Transform, Vector3> _scales = new Dictionary<Transform, Vector3>();
    /// <summary>
    /// At most one running punch per transform; a new punch stops the old one first, so scale
    /// offsets never stack.
    /// </summary>
    private readonly Dictionary<Transform, Tween> _punches = new Dictionary<Transform, Tween>();
    /// <summary>
    /// Rest local position of each reel cell, taken the first time that cell is kicked and restored
    /// in OnDisable.
    /// </summary>
    private readonly Dictionary<Transform, Vector3> _positions = new Dictionary<Transform, Vector3>();
    private readonly Dictionary<Transform, Sequence> _reelKicks = new Dictionary<Transform, Sequence>();
    private RectTransform _rect;
    private Vector3 _homeScale;
    private Vector3 _homePosition;
    private Color _spinColor;
    private Color _lineColor;
    private Color _flashColor;
    private Tween _transition;
    private Tween _flashFeedback;
    private Tween _panelShake;
    private Sequence _spinPress;
    private Sequence _lineFeedback;
    private CasinoSpinResult _result;
    /// <summary>
    /// The wallet that was charged in OnUse. Settle credits the payout to this same instance.
    /// </summary>
    private SceneVariables _wallet;
    private int _betIndex;
    private int _stoppedColumns;
    /// <summary>
    /// AcceptInput ignores the frame the panel opened on, so the press that opened the app cannot
    /// also spin.
    /// </summary>
    private int _openedFrame;
    private float _elapsed;
    private float _nextSymbolAt;
    private float _paidStake;
    private float _happyMultiplier;
    private float _allowInputAt;
    /// <summary>
    /// NaN never equals a finite amount, so the first RefreshNumbers after enabling always rewrites
    /// both texts.
    /// </summary>
    private float _displayedBalance = float.NaN;
    private float _displayedBet = float.NaN;
    /// <summary>
    /// True from the moment the stake is taken until Settle credits the payout.
    /// </summary>
    private bool _pending;
    private bool _closing;
    private bool _quitting;
    /// <summary>
    /// Series counters: spins settled so far, spins needed for the reward, and the sum of their
    /// happiness multipliers.
    /// </summary>
    private int _seriesSpins;
    private int _seriesTarget;
    private double _seriesMultiplierSum;

    /// <summary>
    /// Takes the panel's home scale, position and colors before any tween can change them. The
    /// flash starts fully transparent and ignores raycasts so it does not catch UI pointer hits.
    /// </summary>
    private void Awake()
    {
        _rect = (RectTransform)transform;
        _homeScale = _rect.localScale;
        _homePosition = _rect.localPosition;
        if (spinButton != null) _spinColor = spinButton.color;
        if (winningLine != null) _lineColor = winningLine.color;
        if (resultFlash != null)
        {
            _flashColor = resultFlash.color;
            resultFlash.raycastTarget = false;
            resultFlash.color = new Color(_flashColor.r, _flashColor.g, _flashColor.b, 0f);
        }
        Remember(spinButton != null ? spinButton.transform : null);
        Remember(addButton != null ? addButton.transform : null);
        Remember(subtractButton != null ? subtractButton.transform : null);
        Remember(betText != null ? betText.transform : null);
        Remember(winText != null ? winText.transform : null);
        Remember(winningLine != null ? winningLine.transform : null);
        if (cells != null)
            foreach (Image image in cells) Remember(image != null ? image.transform : null);
    }

    public void Open()
    {
        // Enable first so OnEnable subscribes before this frame's Use action changes it.
        gameObject.SetActive(true);
        _closing = false;
        _openedFrame = Time.frameCount;
        // Input stays blocked for exactly the open animation's length.
        _allowInputAt = Time.unscaledTime + transitionDuration;
        InputManager.BlockUseFor(transitionDuration);
        StopTransition();
        // The panel starts flattened to zero height and grows back to its home scale.
        _rect.localScale = new Vector3(_homeScale.x, 0f, _homeScale.z);
        _transition = Tween.Scale(_rect, _homeScale, transitionDuration, Ease.OutSine);
    }

    /// <summary>
    /// Resubscribes input, device and localization events on every enable, and clears the
    /// displayed-number cache so the texts are written fresh.
    /// </summary>
    private void OnEnable()
    {
        _closing = false;
        _openedFrame = Time.frameCount;
        _displayedBalance = float.NaN;
        _displayedBet = float.NaN;
        _moveGate.Reset(InputManager.Controls.SmartPhone.Move);
        InputManager.Controls.SmartPhone.Move.performed += OnMove;
        InputManager.Controls.SmartPhone.Move.canceled += OnMove;
        InputManager.Controls.SmartPhone.Use.performed += OnUse;
        InputManager.Controls.SmartPhone.Exit.performed += OnBack;
        InputManager.Controls.SmartPhone.Close.performed += OnPhoneClose;
        InputManager.ActiveDeviceChanged += RefreshTips;
        GameLocalization.Changed += RefreshTips;
        InputSystem.onActionChange += OnActionChange;
        RefreshTips();
        RefreshNumbers();
        RefreshSpinButton();
        RefreshPayout();
    }

    /// <summary>
    /// Stops all feedback and puts scales, positions and colors back to rest. Only a real close,
    /// not a disabled parent, also deactivates the panel and notifies the phone.
    /// </summary>
    private void OnDisable()
    {
        // Read before _closing is forced on: true when Back began closing or when this object
        // itself was deactivated, not just a parent.
        bool wasClosing = _closing || !gameObject.activeSelf;
        _closing = true;
        InputManager.Controls.SmartPhone.Move.performed -= OnMove;
        InputManager.Controls.SmartPhone.Move.canceled -= OnMove;
        InputManager.Controls.SmartPhone.Use.performed -= OnUse;
        InputManager.Controls.SmartPhone.Exit.performed -= OnBack;
        InputManager.Controls.SmartPhone.Close.performed -= OnPhoneClose;
        InputManager.ActiveDeviceChanged -= RefreshTips;
        GameLocalization.Changed -= RefreshTips;
        InputSystem.onActionChange -= OnActionChange;
        // A spin cut off mid-animation is settled here, so the stake taken at roll start gets its
        // payout credited.
        Settle(false);
        FlushSeries();
        StopTransition();
        if (_lineFeedback.isAlive) _lineFeedback.Stop();
        if (_flashFeedback.isAlive) _flashFeedback.Stop();
        if (_panelShake.isAlive) _panelShake.Stop();
        if (_spinPress.isAlive) _spinPress.Stop();
        foreach (KeyValuePair<Transform, Sequence> kick in _reelKicks)
            if (kick.Value.isAlive) kick.Value.Stop();
        _reelKicks.Clear();
        foreach (KeyValuePair<Transform, Tween> punch in _punches)
            if (punch.Value.isAlive) punch.Value.Stop();
        _punches.Clear();
        // Restored after the tweens are stopped, so no running tween can overwrite the rest values
        // afterwards.
        foreach (KeyValuePair<Transform, Vector3> scale in _scales)
            if (scale.Key != null) scale.Key.localScale = scale.Value;
        foreach (KeyValuePair<Transform, Vector3> position in _positions)
            if (position.Key != null) position.Key.localPosition = position.Value;
        if (winningLine != null) winningLine.color = _lineColor;
        if (spinButton != null) spinButton.color = _spinColor;
        if (resultFlash != null) resultFlash.color = _flashColor;
        if (_rect != null)
        {
            _rect.localScale = _homeScale;
            _rect.localPosition = _homePosition;
        }
        // When only a parent was disabled, the panel keeps activeSelf and stays open as the
        // current app.
        if (!wasClosing) return;
        if (gameObject.activeSelf) gameObject.SetActive(false);
        if (smartphone != null) smartphone.CloseApp();
    }

    private void OnApplicationQuit() { _quitting = true; }

    /// <summary>
    /// Input is refused while a phone call blocks apps, during closing or pause, on the opening
    /// frame, before the open delay ends, while Use is blocked, or while the phone is being put
    /// away.
    /// </summary>
    private bool AcceptInput =>
        !PhoneCallManager.BlocksPhoneApps && !_closing && Time.timeScale > 0f
        && Time.frameCount != _openedFrame && Time.unscaledTime >= _allowInputAt
        && !InputManager.IsUseBlocked
        && (smartphone == null || !smartphone.IsPuttingAway);

    /// <summary>
    /// The sign of x picks the direction. At the end of the table the clamp leaves the index
    /// unchanged, e.g. index 5 of 6 plus right, so it returns without any feedback.
    /// </summary>
    private void OnMove(InputAction.CallbackContext context)
    {
        if (!_moveGate.TryRead(context, out Vector2 move) || !AcceptInput
            || _pending || move.x == 0f || bets == null || bets.Length == 0)
            return;
        int next = Mathf.Clamp(_betIndex + (move.x > 0f ? 1 : -1), 0, bets.Length - 1);
        if (next == _betIndex) return;
        _betIndex = next;
        RefreshNumbers();
        RefreshSpinButton();
        Punch(betText != null ? betText.transform : null, 0.14f);
        Image control = move.x > 0f ? addButton : subtractButton;
        Punch(control != null ? control.transform : null, 0.12f);
        smartphone?.ActionAnimate(0.4f);
        smartphone?.PlaySound("CasinoBet");
    }

    /// <summary>
    /// The index is clamped at read time, so a stale _betIndex still maps to a valid entry.
    /// </summary>
    private Bet CurrentBet =>
        bets != null && bets.Length > 0
            ? bets[Mathf.Clamp(_betIndex, 0, bets.Length - 1)] : null;

    /// <summary>
    /// Spin is allowed only with a finite positive stake and a finite balance that covers it.
    /// </summary>
    private bool CanPay =>
        CurrentBet != null && IsFinite(CurrentBet.amount) && CurrentBet.amount > 0f
        && SceneVariables.Instance != null && IsFinite(SceneVariables.Instance.currentMoney)
        && SceneVariables.Instance.currentMoney >= CurrentBet.amount;

    /// <summary>
    /// Charges now and pays in Settle. Example: balance 100, bet 10 leaves 90 and net -10; a payout
    /// of 30 in Settle brings it to 120 and net +20.
    /// </summary>
    private void OnUse(InputAction.CallbackContext context)
    {
        if (!context.performed || !AcceptInput || _pending) return;
        GameManager game = GameManager.Instance;
        if (!CanPay || !HasSymbols() || game == null || game.IsDayTransitionActive)
        {
            ErrorFeedback();
            return;
        }
        _wallet = SceneVariables.Instance;
        if (!_wallet.casinoInitialized)
        {
            // Preserve pre-release saves' balance instead of calling them a loss.
            _wallet.casinoReferenceBalance = _wallet.currentMoney;
            _wallet.casinoNetResult = 0f;
            _wallet.casinoInitialized = true;
        }
        _paidStake = CurrentBet.amount;
        _happyMultiplier = IsFinite(CurrentBet.happinessMultiplier)
            ? Mathf.Max(0f, CurrentBet.happinessMultiplier) : 0f;
        // The outcome is fixed here, before the reels move. Roll sees the net result from before
        // this stake is subtracted.
        _result = CasinoRules.Roll(rules, _wallet.casinoReferenceBalance,
            _wallet.casinoNetResult, _paidStake, _random, symbols.Length);
        _wallet.currentMoney -= _paidStake;
        _wallet.casinoNetResult -= _paidStake;
        // The first spin of a series sets the series target.
        if (_seriesTarget == 0) _seriesTarget = Mathf.Max(1, spinsPerReward);
        _pending = true;
        _elapsed = _nextSymbolAt = 0f;
        _stoppedColumns = 0;
        // Must follow the Roll call, because the landing row depends on _result.SymbolIndex.
        MakeFinalSymbols();
        RefreshPayout();
        if (_lineFeedback.isAlive) _lineFeedback.Stop();
        if (_flashFeedback.isAlive) _flashFeedback.Stop();
        if (winningLine != null) winningLine.color = _lineColor;
        if (resultFlash != null)
            resultFlash.color = new Color(_flashColor.r, _flashColor.g, _flashColor.b, 0f);
        RefreshNumbers();
        RefreshSpinButton();
        PressSpinButton();
        smartphone?.ActionAnimate(1.1f);
        smartphone?.PlaySound("CasinoSpinStart");
    }

    /// <summary>
    /// Numbers are refreshed every frame, but the text is only rewritten when a value changed.
    /// While idle, the spin button tracks whether the balance still covers the bet.
    /// </summary>
    private void Update()
    {
        RefreshNumbers();
        if (!_pending)
        {
            RefreshSpinButton();
            return;
        }
        // Other modals may pause time; resume the round from the saved scaled timer.
        if (Time.timeScale <= 0f) return;
        // deltaTime is scaled, so the reel timing follows game speed.
        _elapsed += Time.deltaTime;
        if (_elapsed >= _nextSymbolAt)
        {
            _nextSymbolAt = _elapsed + Mathf.Max(0.02f, symbolChangeInterval);
            // Only columns that have not stopped yet keep cycling random sprites.
            for (int column = _stoppedColumns; column < 3; column++)
                for (int row = 0; row < 3; row++)
                    cells[row * 3 + column].sprite =
                        symbols[_random.Next(symbols.Length)];
        }

        // A while loop rather than an if: one long frame can stop several columns at once. For
        // example, elapsed jumping from 1.0 to 1.35 stops columns 0 and 1 together.
        while (_stoppedColumns < 3
            && _elapsed >= Mathf.Max(0.1f, spinDuration)
            + _stoppedColumns * Mathf.Max(0.05f, columnStopDelay))
        {
            for (int row = 0; row < 3; row++)
            {
                Image image = cells[row * 3 + _stoppedColumns];
                image.sprite = symbols[_finalSymbols[row * 3 + _stoppedColumns]];
                KickReelCell(image.transform);
            }
            _stoppedColumns++;
            smartphone?.PlaySound("CasinoReelStop");
        }
        if (_stoppedColumns == 3) Settle(feedback: true);
    }

    /// <summary>
    /// Exactly nine non-null cells are needed for the index math, and at least two sprites so a
    /// losing row can be made to differ.
    /// </summary>
    private bool HasSymbols()
    {
        if (symbols == null || symbols.Length < 2 || cells == null || cells.Length != 9)
            return false;
        foreach (Sprite symbol in symbols) if (symbol == null) return false;
        foreach (Image cell in cells) if (cell == null) return false;
        return true;
    }

    /// <summary>
    /// Fills all nine cells at random. A win forces the middle row to the result symbol, and a loss
    /// breaks any accidental triple.
    /// </summary>
    private void MakeFinalSymbols()
    {
        for (int index = 0; index < 9; index++)
            _finalSymbols[index] = _random.Next(symbols.Length);
        if (_result.SymbolIndex >= 0)
        {
            _finalSymbols[3] = _finalSymbols[4] = _finalSymbols[5] = _result.SymbolIndex;
            return;
        }
        // A loss must not show three matching symbols on the middle row.
        if (_finalSymbols[3] == _finalSymbols[4] && _finalSymbols[4] == _finalSymbols[5])
            _finalSymbols[5] = (_finalSymbols[5] + 1
                + _random.Next(symbols.Length - 1)) % symbols.Length;
    }

    /// <summary>
    /// The _pending guard makes repeated calls harmless. Settling early from OnBack, OnPhoneClose
    /// or OnDisable snaps the cells to their final sprites and skips feedback.
    /// </summary>
    private void Settle(bool feedback)
    {
        if (!_pending) return;
        _pending = false;
        RefreshPayout();
        // The stake was deducted at roll start.
        if (_wallet != null)
        {
            _wallet.currentMoney += (float)_result.Payout;
            _wallet.casinoNetResult += (float)_result.Payout;
        }
        for (int index = 0; index < 9; index++)
            if (cells[index] != null) cells[index].sprite = symbols[_finalSymbols[index]];
        RefreshNumbers();
        RefreshSpinButton();

        GameManager game = GameManager.Instance;
        // The popup delay applies only when the payout exceeds the stake and the panel will still
        // show feedback.
        bool winPopup = feedback && !_closing && isActiveAndEnabled
            && _result.Payout > _paidStake;
        if (!_quitting && game != null)
        {
            if (_seriesTarget == 0) _seriesTarget = Mathf.Max(1, spinsPerReward);
            _seriesSpins++;
            _seriesMultiplierSum += _happyMultiplier;
            // The series is flushed before SpendTime, so the happiness report goes out before this
            // spin's time is spent.
            if (_seriesSpins >= _seriesTarget) FlushSeries();
            game.SpendTime(actionId,
                winPopup ? Mathf.Max(0f, winTimePopupDelay) : 0f);
        }

        if (!isActiveAndEnabled || !feedback || _closing) return;
        // There are three feedback tiers: no payout gives the loss flash and shake; a payout no
        // higher than the stake (e.g. stake 10, payout 10) gets only a small winText punch;
        // anything above that gets the full win effects.
        if (_result.Payout <= 0)
        {
            FlashResult(lossFlashColor, 0.75f);
            ShakePanel(2.5f);
            return;
        }
        bool material = _result.Payout > _paidStake;
        bool big = _result.PayoutMultiplier >= bigWinMultiplier;
        Punch(winText != null ? winText.transform : null, material ? 0.2f : 0.08f);
        if (!material) return;
        // Used as the lerp factor below. Mathf.Lerp clamps it to 0–1, so every intensity stays
        // within its listed range.
        float strength = CasinoWinVFX.GetStrength(
            (float)_result.PayoutMultiplier);
        if (winVFXPrefab != null)
        {
            CasinoWinVFX effect = Instantiate(winVFXPrefab, transform);
            effect.Play((float)_result.PayoutMultiplier, cells[3].transform,
                cells[4].transform, cells[5].transform,
                winText != null ? winText.transform : null,
                winningLine != null ? winningLine.rectTransform : null);
        }
        smartphone?.PlaySound(big ? "CasinoBigWin" : "CasinoWin");
        smartphone?.ActionAnimate(Mathf.Lerp(0.8f, 1.4f, strength));
        FlashResult(winFlashColor, Mathf.Lerp(0.65f, 1f, strength));
        // Indices 3 to 5 are the middle-row cells, despite the loop variable's name.
        for (int column = 3; column < 6; column++)
            Punch(cells[column].transform, Mathf.Lerp(0.22f, 0.35f, strength));
        if (winningLine != null)
        {
            Punch(winningLine.transform, Mathf.Lerp(0.04f, 0.085f, strength));
            Color vivid = new Color(_lineColor.r, _lineColor.g, _lineColor.b, 1f);
            // The line drops to low alpha, flashes fully opaque, then eases back to its original
            // color.
            winningLine.color = new Color(_lineColor.r, _lineColor.g, _lineColor.b, 0.2f);
            _lineFeedback = Sequence.Create()
                .Chain(Tween.Color(winningLine, vivid, 0.07f, Ease.OutSine))
                .Chain(Tween.Color(winningLine, _lineColor, 0.35f, Ease.OutSine));
        }
    }

    /// <summary>One happiness reward per series of spins, not per spin.</summary>
    private void FlushSeries()
    {
        // Averages the multipliers and scales attention by how much of the series was completed.
        // Example: target 6, three spins at 0.4, 0.4 and 1.0 give multiplier 0.6 and attention
        // 0.5. Counters are cleared before the report.
        if (_seriesSpins == 0) return;
        float multiplier = (float)(_seriesMultiplierSum / _seriesSpins);
        float attention = Mathf.Clamp01((float)_seriesSpins / Mathf.Max(1, _seriesTarget));
        _seriesSpins = _seriesTarget = 0;
        _seriesMultiplierSum = 0;
        if (!_quitting && GameManager.Instance != null)
            GameManager.Instance.TryGetHappyById(actionId, multiplier, attention);
    }

    /// <summary>
    /// _closing is set first, so the SetActive(false) at the end of the tween makes OnDisable treat
    /// it as a close and call smartphone.CloseApp.
    /// </summary>
    private void OnBack(InputAction.CallbackContext context)
    {
        if (!context.performed || !AcceptInput) return;
        _closing = true;
        Settle(false);
        FlushSeries();
        if (!isActiveAndEnabled) return;
        smartphone?.PlaySound("Back");
        smartphone?.ActionAnimate(0.5f);
        StopTransition();
        _transition = Tween.Scale(_rect, new Vector3(_homeScale.x, 0f, _homeScale.z),
            transitionDuration, Ease.InSine).OnComplete(() => gameObject.SetActive(false));
    }

    /// <summary>
    /// Skips AcceptInput, so even mid-transition a phone close pays out and rewards the series.
    /// Hiding the panel is left to the phone.
    /// </summary>
    private void OnPhoneClose(InputAction.CallbackContext context)
    {
        if (!context.performed || !isActiveAndEnabled) return;
        Settle(false);
        FlushSeries();
    }

    /// <summary>
    /// Shows 0 while a spin is in progress, so the result is not revealed early.
    /// </summary>
    private void RefreshPayout()
    {
        if (winText != null) winText.text = Money(_pending ? 0f : (float)_result.Payout);
    }

    /// <summary>
    /// The cached values keep text from being rebuilt every frame while nothing changes.
    /// </summary>
    private void RefreshNumbers()
    {
        SceneVariables wallet = SceneVariables.Instance;
        if (wallet != null && !_displayedBalance.Equals(wallet.currentMoney))
        {
            _displayedBalance = wallet.currentMoney;
            if (balanceText != null) balanceText.text = Money(_displayedBalance);
        }
        if (betText != null && CurrentBet != null && !_displayedBet.Equals(CurrentBet.amount))
        {
            _displayedBet = CurrentBet.amount;
            betText.text = Money(_displayedBet);
        }
    }

    /// <summary>
    /// Darkens the RGB channels to 65% and keeps alpha, while spinning or when the bet can't be
    /// paid.
    /// </summary>
    private void RefreshSpinButton()
    {
        if (spinButton == null) return;
        Color color = _spinColor;
        if (_pending || !CanPay)
        {
            color.r *= 0.65f;
            color.g *= 0.65f;
            color.b *= 0.65f;
        }
        spinButton.color = color;
    }

    private void ErrorFeedback()
    {
        Punch(spinButton != null ? spinButton.transform : null, 0.08f);
        smartphone?.ActionAnimate(0.35f);
        smartphone?.PlaySound("CasinoError");
    }

    /// <summary>
    /// Squashes the button to 76% height and 106% width, then eases it back, starting from its rest
    /// scale after stopping any running punch.
    /// </summary>
    private void PressSpinButton()
    {
        if (spinButton == null) return;
        Transform target = spinButton.transform;
        Remember(target);
        if (_punches.TryGetValue(target, out Tween punch) && punch.isAlive) punch.Stop();
        if (_spinPress.isAlive) _spinPress.Stop();
        Vector3 original = _scales[target];
        target.localScale = original;
        _spinPress = Sequence.Create()
            .Chain(Tween.Scale(target,
                new Vector3(original.x * 1.06f, original.y * 0.76f, original.z),
                0.045f, Ease.OutSine))
            .Chain(Tween.Scale(target, original, 0.17f, Ease.OutSine));
    }

    /// <summary>
    /// Each stopped cell dips 4 units and returns, plus a wide-and-flat scale punch. Any earlier
    /// tween on the same cell is stopped so repeated stops start from rest.
    /// </summary>
    private void KickReelCell(Transform target)
    {
        if (target == null) return;
        if (!_positions.ContainsKey(target))
            _positions.Add(target, target.localPosition);
        // Old inertia would jerkily compound repeated spins.
        if (_reelKicks.TryGetValue(target, out Sequence previous) && previous.isAlive)
            previous.Stop();
        Vector3 original = _positions[target];
        target.localPosition = original;
        _reelKicks[target] = Sequence.Create()
            .Chain(Tween.LocalPosition(target, original + new Vector3(0f, -4f, 0f),
                0.045f, Ease.OutSine))
            .Chain(Tween.LocalPosition(target, original, 0.15f, Ease.OutSine));
        Remember(target);
        if (_punches.TryGetValue(target, out Tween punch) && punch.isAlive) punch.Stop();
        target.localScale = _scales[target];
        Vector3 home = _scales[target];
        _punches[target] = Tween.PunchScale(target,
            new Vector3(home.x * 0.14f, -home.y * 0.22f, 0f), 0.26f, 3f);
    }

    /// <summary>
    /// Sets the flash to its peak alpha at once, then fades only the alpha to zero over 0.38
    /// seconds.
    /// </summary>
    private void FlashResult(Color color, float strength)
    {
        if (resultFlash == null) return;
        if (_flashFeedback.isAlive) _flashFeedback.Stop();
        color.a = Mathf.Clamp01(resultFlashOpacity * strength);
        resultFlash.color = color;
        color.a = 0f;
        _flashFeedback = Tween.Color(resultFlash, color, 0.38f, Ease.OutSine);
    }

    /// <summary>
    /// Restarts from the home position so repeated shakes don't drift.
    /// </summary>
    private void ShakePanel(float strength)
    {
        if (_panelShake.isAlive) _panelShake.Stop();
        _rect.localPosition = _homePosition;
        _panelShake = Tween.ShakeLocalPosition(_rect,
            new Vector3(strength, strength * 0.4f, 0f), 0.22f, 14f);
    }

    /// <summary>
    /// Only the first value seen is kept, so later calls made in the middle of a tween can't save a
    /// distorted scale.
    /// </summary>
    private void Remember(Transform target)
    {
        if (target != null && !_scales.ContainsKey(target)) _scales.Add(target, target.localScale);
    }

    /// <summary>
    /// The punch size is proportional to the rest scale, e.g. strength 0.2 on a unit scale punches
    /// by 0.2.
    /// </summary>
    private void Punch(Transform target, float strength)
    {
        if (target == null) return;
        Remember(target);
        if (_punches.TryGetValue(target, out Tween punch) && punch.isAlive) punch.Stop();
        target.localScale = _scales[target];
        _punches[target] = Tween.PunchScale(target, _scales[target] * strength,
            0.24f, 2f);
    }

    private void StopTransition()
    {
        if (_transition.isAlive) _transition.Stop();
    }

    private static bool IsFinite(float value)
    {
        return !float.IsNaN(value) && !float.IsInfinity(value);
    }

    /// <summary>
    /// Invariant culture with at most two decimals: 12.5 becomes "12.5", 100 becomes "100", 3.456
    /// becomes "3.46".
    /// </summary>
    private static string Money(float value)
    {
        return value.ToString("0.##", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Rebinding controls can change which glyph applies, so the tips are rebuilt.
    /// </summary>
    private void OnActionChange(object sender, InputActionChange change)
    {
        if (change == InputActionChange.BoundControlsChanged) RefreshTips();
    }

    private void RefreshTips()
    {
        SetTip(spinTip, InputManager.Controls.SmartPhone.Use, "hint.spin_button");
        SetTip(backTip, InputManager.Controls.SmartPhone.Exit, "hint.back_button");
    }

    /// <summary>
    /// Uses the first hint control's sprite, found by a keyboard_ or gamepad_ prefix plus the
    /// control name. If no matching sprite exists, it falls back to the action's button label text.
    /// </summary>
    private void SetTip(TMP_Text label, InputAction action, string key)
    {
        if (label == null) return;
        label.richText = true;
        label.spriteAsset = ControllerGlyphs.TextAsset(inputSprites);
        InputManager.GetHintControls(action, _hintControls);
        string glyph = InputManager.GetButtonLabel(action);
        if (_hintControls.Count > 0 && label.spriteAsset != null)
        {
            InputControl control = _hintControls[0];
            string prefix = control.device is Keyboard ? "keyboard_" : "gamepad_";
            int index = label.spriteAsset.GetSpriteIndexFromName(prefix + control.name);
            if (index >= 0) glyph = $"<sprite index={index}>";
        }
        label.text = GameLocalization.Text(key, glyph);
    }
}
