/*
 * Runs a box-opening mini-game. The player steps between the points under `dummyPositionsPoints`
 * and strikes the selected one, which lowers that point's HP. A randomly chosen golden point takes
 * multiplied damage. Call `SetContents` before play, then `StartGame`. `StartGame` builds the UI,
 * subscribes input, shows a countdown and then starts the timer. Once every point reaches zero,
 * the win screen shows the time, stars and record, the stored contents are released and trash is
 * scattered. Closing the win screen calls `EndGame`, which unsubscribes input, invokes the
 * completion callback and destroys the UI; `CompleteWithoutPlaying` releases the contents with no
 * game at all.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using PrimeTween;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

public class DeliveryBoxMiniGame : MonoBehaviour, IMiniGame
{
    /// <summary>
    /// Free volume the game needs, centred just under one unit above the object's origin and drawn
    /// as a gizmo when the object is selected.
    /// </summary>
    [Header("Required free space")] [SerializeField]
    private MiniGameSpace spaceRequirements = new MiniGameSpace(new Bounds(new Vector3(0f, 0.99f, 0f),
        new Vector3(2f, 1.8f, 2f)));

    [SerializeField] private Transform dummyPositionsPoints;
    /// <summary>
    /// Starting HP of every point; also the divisor for segment fills and corner visuals, so it
    /// must be above zero.
    /// </summary>
    [SerializeField] private int pointBaseHP;

    [SerializeField] private GameObject dummyMesh;

    [SerializeField] private Animator dummyAnimator;

    [SerializeField] private Transform boxMesh;

    [SerializeField] private GameObject trashPrefab;
    /// <summary>
    /// Radius of the disc around the box in which trash positions are picked.
    /// </summary>
    [SerializeField] private float trashSpawnRadius = 1.5f;
    [Header("Safe item release")]
    [SerializeField] private LayerMask itemBlockingLayers = ~0;
    [SerializeField, Min(0.1f)] private float itemSpawnRadius = 1.5f;
    [SerializeField, Min(0.05f)] private float itemSpawnInterval = 0.15f;
    [SerializeField, Min(0f)] private float itemUpSpeed = 1.5f;
    [SerializeField, Min(0f)] private float itemSideSpeed = 0.5f;
    [SerializeField] private LayerMask groundLayer;

    [SerializeField] private ParticleSystem automaticOpenVFX;
    [SerializeField, Min(0f)] private float automaticOpenShakeStrength = 0.08f;

    [Header("VFX")] [SerializeField] private ParticleSystem vfxEffectHit;
    [SerializeField] private ParticleSystem vfxEffectWin;
    [SerializeField] private ParticleSystem vfxEffectChange;

    [Header("Audio")] [SerializeField] private CharacterAudio uiAudio;

    [SerializeField] private CharacterAudio boxAudio;

    [Header("UI")] [SerializeField] private GameObject uiPrefab;

    [SerializeField] private List<Sprite> countImages = new List<Sprite>();

    [SerializeField] private List<Image> segmentFills;

    [SerializeField] private RectTransform indicatorArrow;

    [Header("Golden Zone")]
    [SerializeField] private float goldenCheckInterval = 0.5f;
    [SerializeField] private float goldenChance = 0.15f;
    /// <summary>
    /// Colour a segment briefly takes on each hit before returning to its base colour.
    /// </summary>
    [SerializeField] private Color _segmentFlashColor;
    /// <summary>
    /// Damage dealt by a hit on the golden point; a normal hit deals 1.
    /// </summary>
    [SerializeField] private int goldenDamageMultiplier = 5;
    [SerializeField] private Color goldenColor;

    /// <summary>
    /// Objects released when the box opens; emptied after release.
    /// </summary>
    private readonly System.Collections.Generic.List<GameObject> _contents = new List<GameObject>();
    /// <summary>
    /// Index of the golden point, or -1 when there is none; at most one exists at a time.
    /// </summary>
    private int _goldenIndex = -1;
    private RectTransform _goldenCritIcon;
    private Image _golderCritFlash;

    private GameObject _uiInstance;

    /// <summary>
    /// One HP entry per child of `dummyPositionsPoints`, filled in `StartGame`; entries are clamped
    /// at zero.
    /// </summary>
    private List<int> pointsHP = new List<int>();

    /// <summary>
    /// Selected point; indexes both `pointsHP` and `segmentFills`, so the segments must follow the
    /// same order as the points.
    /// </summary>
    private int _currentIndex;
    private Action _onComplete;
    private Image _countUI;
    private TextMeshProUGUI _timerUI;

    private bool _isStarted;
    private float _gameTime;
    private Sequence _mainIndicatorSequence;
    private Vector3 _mainIndicatorBasePosition;
    private Vector3 _mainIndicatorBaseScale;
    private Color _segmentBaseColors;
    /// <summary>
    /// One flash sequence per segment so each segment's flash can be restarted on its own.
    /// </summary>
    private Sequence[] _flashSequences;
    /// <summary>
    /// Slot 0 holds the left-arrow bounce and slot 1 the right-arrow bounce.
    /// </summary>
    private Sequence[] _arrowSequences = new Sequence[2];
    private Vector3 _arrowBaseScales;
    private GameObject _winScreen;
    /// <summary>
    /// Set only once the stars have finished animating; the win screen cannot be closed before
    /// then.
    /// </summary>
    private bool _winScreenReady;
    private readonly DiscreteMoveGate _moveGate = new DiscreteMoveGate(0.1f);
    /// <summary>
    /// True once the contents have been released; blocks a second release and makes `ContainsItem`
    /// report false.
    /// </summary>
    private bool _contentsSpawned;
    private Tween _boxShakeTween;
    private Tween _boxPunchTween;
    private Vector3 _boxBaseLocalPosition;
    private Quaternion _boxBaseLocalRotation;
    private Vector3 _boxBaseScale;
    /// <summary>
    /// False until `ApplyCurrentPoint` first records a box pose, so `StopBoxFeedback` never writes
    /// default values onto the box.
    /// </summary>
    private bool _hasBoxPose;
    /// <summary>
    /// Non-null while a hit stop is lowering the time scale; it must be ended so the time scale
    /// returns to 1.
    /// </summary>
    private Coroutine _hitStopRoutine;
    public MiniGameSpace SpaceRequirements => spaceRequirements;

    private void OnDrawGizmosSelected()
    {
        spaceRequirements?.DrawGizmos(transform);
    }

    /// <summary>
    /// Asks whether any stored item matches, but only while the contents are still inside the box;
    /// a null predicate gives false.
    /// </summary>
    public bool ContainsItem(Predicate<GameObject> matches)
    {
        return !_contentsSpawned && matches != null && _contents.Exists(matches);
    }

    /// <summary>
    /// Replaces the stored items, ignoring null input, and marks them as not yet released so they
    /// can be spawned again.
    /// </summary>
    public void SetContents(IEnumerable<GameObject> contents)
    {
        _contents.Clear();
        if (contents != null)
            _contents.AddRange(contents);
        _contentsSpawned = false;
    }

    /// <summary>
    /// Order matters here: the UI is found first, then the segments fill `segmentFills`, then HP
    /// entries are made, and input is subscribed before the countdown. The named children looked up
    /// below must exist in the UI prefab.
    /// </summary>
    public void StartGame(Transform uiParent, Action onComplete)
    {
        _onComplete = onComplete;

        if (uiPrefab != null)
        {
            _uiInstance = Instantiate(uiPrefab, uiParent);
        }

        ControllerHintImage.Attach(_uiInstance);

        _countUI = _uiInstance.transform.Find("Minigame_Notify").GetComponent<Image>();
        _timerUI = _uiInstance.transform.Find("Minigame_Timer").GetChild(0).GetComponent<TextMeshProUGUI>();
        indicatorArrow = _uiInstance.transform.Find("Pointer").GetComponent<RectTransform>();
        _mainIndicatorBasePosition = indicatorArrow.GetChild(0).localPosition;
        _mainIndicatorBaseScale = indicatorArrow.GetChild(0).localScale;
        _arrowBaseScales = indicatorArrow.GetChild(1).localScale;
        _goldenCritIcon = _uiInstance.transform.Find("CritIcon").GetComponent<RectTransform>();
        _golderCritFlash = _uiInstance.transform.Find("CritEffect").GetComponent<Image>();

        _winScreen = _uiInstance.transform.Find("WinScreen").gameObject;

        // Every child of the first child of `HP_Lines` becomes one segment; the colour of the
        // first segment is taken as the base colour for all of them.
        for (int i = 0; i < _uiInstance.transform.Find("HP_Lines").GetChild(0).childCount; i++)
        {
            segmentFills.Add(_uiInstance.transform.Find("HP_Lines").GetChild(0).GetChild(i).GetComponent<Image>());
        }

        _segmentBaseColors = segmentFills[0].color;
        _flashSequences = new Sequence[segmentFills.Count];

        // Resets the move gate so input held before the game does not count as a step.
        _moveGate.Reset(InputManager.Controls.MiniGames.Move);
        InputManager.Controls.MiniGames.Use1.performed += OnUse;
        InputManager.Controls.MiniGames.Move.performed += OnMove;
        InputManager.Controls.MiniGames.Move.canceled += OnMove;

        for (int i = 0; i < dummyPositionsPoints.childCount; i++)
        {
            pointsHP.Add(pointBaseHP);
        }

        // Forces a layout pass so the segment positions read by the instant indicator placement
        // are current.
        Canvas.ForceUpdateCanvases();
        UpdateIndicator(true);

        UpdateTimerDisplay();

        // `StartCoroutine` runs `PlayCountdown` up to its first yield at once, so the count image
        // is already active when `GoldenZoneRoutine` first checks its loop condition.
        StartCoroutine(PlayCountdown());
        StartCoroutine(GoldenZoneRoutine());
        ApplyCurrentPoint();
    }

    /// <summary>
    /// Shows each count sprite for 0.7 seconds, popping it in from zero scale. The last sprite
    /// plays the "go" sound and the others a tick. The game is enabled only after the last sprite.
    /// </summary>
    IEnumerator PlayCountdown()
    {
        _countUI.gameObject.SetActive(true);
        for (int i = 0; i < countImages.Count; i++)
        {
            _countUI.sprite = countImages[i];
            _countUI.transform.localScale = Vector3.zero;
            if (uiAudio != null) uiAudio.PlayCharacterSound(i == countImages.Count - 1 ? "paper_countdown_go" : "paper_countdown_tick");
            Tween.Scale(_countUI.transform, Vector3.one, 0.3f, Ease.OutBack);
            yield return new WaitForSeconds(0.7f);
        }

        _countUI.gameObject.SetActive(false);
        EnableMiniGame();
    }

    /// <summary>
    /// Shows the timer and sets `_isStarted`, which opens up moves, hits and golden-zone rolls.
    /// </summary>
    private void EnableMiniGame()
    {
        _timerUI.transform.parent.gameObject.SetActive(true);
        _isStarted = true;

        StartCoroutine(TimerRoutine());
    }

    /// <summary>
    /// The gate sees every move event, cancels and the countdown included, before the started
    /// check; only the reads it lets through go any further.
    /// </summary>
    private void OnMove(InputAction.CallbackContext context)
    {
        if (!_moveGate.TryRead(context, out var v))
        {
            return;
        }

        if (!_isStarted) return;

        // Sideways input weaker than half a unit is ignored, so small or mostly vertical stick
        // motion does not change the point.
        if (Mathf.Abs(v.x) < 0.5f) return;

        int direction = (int)Mathf.Sign(v.x);
        // Wraps in both directions: with 4 points, index 0 and direction -1 give (0 - 1 + 4) % 4 =
        // 3.
        _currentIndex = (_currentIndex + direction + dummyPositionsPoints.childCount) % dummyPositionsPoints.childCount;

        ApplyCurrentPoint();
        vfxEffectChange.Play();
        if (uiAudio != null) uiAudio.PlayCharacterSound("unbox_ui_move");
        CameraManager.Instance.ShakeCamera(.15f, .3f);

        UpdateIndicator();
        PlayDirectionArrowEffect(direction);
    }

    /// <summary>
    /// Moves the dummy and hit VFX onto the selected point and the box onto that point's first
    /// child. The box's resulting local pose becomes the base that shake and punch feedback return
    /// to.
    /// </summary>
    void ApplyCurrentPoint()
    {
        // Restores the box to its previous base pose first, so an unfinished shake or punch is not
        // carried to the new point.
        StopBoxFeedback();

        if (!_hasBoxPose)
        {
            // The scale is captured only once, because it does not change between points, unlike
            // position and rotation.
            _boxBaseScale = boxMesh.localScale;
        }

        var dummyPoint = dummyPositionsPoints.GetChild(_currentIndex);
        var boxPoint = dummyPoint.GetChild(0);

        dummyMesh.transform.SetPositionAndRotation(dummyPoint.position, dummyPoint.rotation);
        vfxEffectHit.transform.SetPositionAndRotation(dummyPoint.position, dummyPoint.rotation);
        boxMesh.SetPositionAndRotation(boxPoint.position, boxPoint.rotation);
        _boxBaseLocalPosition = boxMesh.localPosition;
        _boxBaseLocalRotation = boxMesh.localRotation;
        _hasBoxPose = true;
    }

    /// <summary>
    /// Stops the box tweens and puts the box back to its last recorded base position, rotation and
    /// scale.
    /// </summary>
    private void StopBoxFeedback()
    {
        if (_boxShakeTween.isAlive) _boxShakeTween.Stop();
        if (_boxPunchTween.isAlive) _boxPunchTween.Stop();

        if (!_hasBoxPose || boxMesh == null) return;
        boxMesh.localPosition = _boxBaseLocalPosition;
        boxMesh.localRotation = _boxBaseLocalRotation;
        boxMesh.localScale = _boxBaseScale;
    }

    /// <summary>
    /// Restores the time scale if a hit stop is running when the object is disabled.
    /// </summary>
    private void OnDisable()
    {
        if (_hitStopRoutine != null) ResetHitStop();
        StopBoxFeedback();
    }

    /// <summary>
    /// Ignores the press if it is not performed, use is blocked, the game is not running, or the
    /// selected point is already at zero. Otherwise it deals 1 or `goldenDamageMultiplier` damage.
    /// Example: a golden hit of 5 on a point with 3 HP gives max(0, -2) = 0, and the tear sound
    /// replaces the crit sound.
    /// </summary>
    void OnUse(InputAction.CallbackContext context)
    {
        if (!context.performed || InputManager.IsUseBlocked || !_isStarted) return;
        if (pointsHP[_currentIndex] <= 0) return;

        dummyAnimator.SetTrigger("trUse");
        bool isCrit = _currentIndex == _goldenIndex;
        int damage = isCrit ? goldenDamageMultiplier : 1;
        pointsHP[_currentIndex] = Mathf.Max(0, pointsHP[_currentIndex] - damage);
        if (uiAudio != null) uiAudio.PlayCharacterSound("unbox_ui_draw");
        if (boxAudio != null)
        {
            string boxSound = isCrit ? "unbox_crit" : "unbox_hit";
            if (pointsHP[_currentIndex] == 0) boxSound = "unbox_tear";
            boxAudio.PlayCharacterSound(boxSound);
        }

        if (isCrit)
        {
            // The golden colour is removed before the flash, so the segment then returns to the
            // base colour.
            ClearGoldenZone();
            PlayCritEffect();
        }

        UpdateCornerVisual(_currentIndex);
        PlayHitEffect();
        UpdateHealthBar();
        PlayIndicatorHitEffect();

        // On the last clearing hit the win screen starts first, which stops the timer and blocks
        // further hits. The effects and spawns then use the box position before the box is hidden.
        if (AllPointCleared())
        {
            StartWinScreen();
            vfxEffectWin.transform.position = boxMesh.position;
            vfxEffectWin.Play();
            SpawnDeliveryOrder(boxMesh.position);
            SpawnTrash(boxMesh.position);
            boxMesh.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Unsubscribes all game input, invokes the callback and then destroys the UI; the hit stop and
    /// box feedback are reset first so no slowed time scale or displaced box remains.
    /// </summary>
    public void EndGame()
    {
        _isStarted = false;
        ResetHitStop();
        StopBoxFeedback();
        InputManager.Controls.MiniGames.Use1.performed -= OnUse;
        InputManager.Controls.MiniGames.Move.performed -= OnMove;
        InputManager.Controls.MiniGames.Move.canceled -= OnMove;
        _onComplete?.Invoke();

        if (_uiInstance != null)
            Destroy(_uiInstance);
    }

    /// <summary>
    /// True when no point has HP left; an empty list also counts as cleared.
    /// </summary>
    private bool AllPointCleared()
    {
        foreach (int point in pointsHP)
        {
            if (point > 0) return false;
        }

        return true;
    }

    /// <summary>
    /// Restarts the positional shake from the base position so repeated hits do not drift the box.
    /// </summary>
    private void PlayHitEffect()
    {
        if (_boxShakeTween.isAlive) _boxShakeTween.Stop();

        boxMesh.localPosition = _boxBaseLocalPosition;
        _boxShakeTween = Tween.ShakeLocalPosition(boxMesh, Vector3.one * 0.1f, 0.2f, 20f);
        vfxEffectHit.Play();
        CameraManager.Instance.ShakeCamera(.05f, .2f);
    }

    /// <summary>
    /// Shows a share of the corner's children in proportion to remaining HP, rounded up. Example: 3
    /// of 10 HP with 4 children gives ceil(1.2) = 2 visible, and 0 HP hides all of them. The box
    /// child with the same index as the point is treated as its corner.
    /// </summary>
    void UpdateCornerVisual(int cornerIndex)
    {
        var corner = boxMesh.GetChild(cornerIndex);
        int childCount = corner.childCount;

        int activeCount = Mathf.CeilToInt((float)pointsHP[cornerIndex] / pointBaseHP * childCount);

        for (int i = 0; i < childCount; i++)
        {
            corner.GetChild(i).gameObject.SetActive(i < activeCount);
        }
    }

    /// <summary>
    /// Adds frame time while the game runs; the loop ends on the frame after `_isStarted` turns
    /// false, leaving `_gameTime` as the final time.
    /// </summary>
    IEnumerator TimerRoutine()
    {
        _gameTime = 0f;

        while (_isStarted)
        {
            _gameTime += Time.deltaTime;
            UpdateTimerDisplay();
            yield return null;
        }
    }

    /// <summary>
    /// Formats as minutes:seconds:centiseconds, each two digits; 62.5 seconds shows as 01:02:50.
    /// </summary>
    private void UpdateTimerDisplay()
    {
        int minutes = Mathf.FloorToInt(_gameTime) / 60;
        int seconds = Mathf.FloorToInt(_gameTime % 60f);
        int centiseconds = Mathf.FloorToInt((_gameTime * 100f) % 100f);

        _timerUI.text = $"{minutes:D2}:{seconds:D2}:{centiseconds:D2}";
    }

    /// <summary>
    /// Each segment's fill is its point's HP over `pointBaseHP`, for example 3 of 10 gives 0.3.
    /// </summary>
    private void UpdateHealthBar()
    {
        for (int i = 0; i < segmentFills.Count; i++)
        {
            float targetFill = (float)pointsHP[i] / pointBaseHP;
            segmentFills[i].fillAmount = targetFill;
        }
    }

    /// <summary>
    /// Places the indicator 40 units below the selected segment; `instant` snaps it there,
    /// otherwise it eases over 0.2 seconds.
    /// </summary>
    private void UpdateIndicator(bool instant = false)
    {
        RectTransform targetRect = segmentFills[_currentIndex].rectTransform;

        // 1. Trouver la position de la cible dans le repère du parent de l'indicateur
        Vector2 targetPos = indicatorArrow.parent.InverseTransformPoint(targetRect.position);

        // 2. Décaler vers le bas selon votre besoin
        targetPos += Vector2.down * 40f;

        if (instant)
        {
            indicatorArrow.anchoredPosition = targetPos;
        }
        else
        {
            // Déplacement fluide de l'indicateur grâce à PrimeTween
            Tween.UIAnchoredPosition(indicatorArrow, targetPos, 0.2f, Ease.OutBack);
        }
    }

    private void PlayIndicatorHitEffect()
    {
        // 1. On récupère le premier enfant de l'indicateur
        var child = indicatorArrow.GetChild(0);

        // 2. On arrête l'animation d'indicateur précédente si elle est encore en cours (évite les bugs)
        if (_mainIndicatorSequence.isAlive) _mainIndicatorSequence.Stop();

        // 3. On remet l'enfant dans son état de base pour partir de zéro
        child.localPosition = _mainIndicatorBasePosition;
        child.localScale = _mainIndicatorBaseScale;

        // 4. Création de la Séquence d'animation
        _mainIndicatorSequence = Sequence.Create()
            // --- ÉTAPE 1 : Le "Squash" (Écrasement) ---
            .Group(Tween.LocalPosition(child, child.localPosition + Vector3.up * 20f, 0.08f, Ease.OutSine))
            .Group(Tween.Scale(child, new Vector3(1.2f, 0.8f, 1f), 0.08f, Ease.OutSine))

            // --- ÉTAPE 2 : Le "Stretch" (Rebond élastique) ---
            .Chain(Tween.LocalPosition(child, child.localPosition, 0.15f, Ease.OutBack))
            .Group(Tween.Scale(child, Vector3.one, 0.15f, Ease.OutBack));

        // The segments' grandparent is shaken so the whole HP bar jolts on each hit.
        var root = segmentFills[0].transform.parent.parent;

        Tween.ShakeLocalPosition(root, Vector3.one * 10f, 0.2f, 20f);

        FlashSegment(_currentIndex);
    }

    /// <summary>
    /// Stops any running flash on this segment first, so rapid hits restart the flash and still end
    /// on the base colour.
    /// </summary>
    void FlashSegment(int index)
    {
        var segmentFill = segmentFills[index];
        if (_flashSequences[index].isAlive) _flashSequences[index].Stop();

        _flashSequences[index] = Sequence.Create()
            .Chain(Tween.Color(segmentFill, _segmentFlashColor, 0.08f, Ease.OutSine))
            .Chain(Tween.Color(segmentFill, _segmentBaseColors, 0.15f, Ease.InSine));
    }

    /// <summary>
    /// A rightward move bounces the third child of the indicator using slot 1, and a leftward move
    /// bounces the second child using slot 0; the scale is reset before each bounce.
    /// </summary>
    void PlayDirectionArrowEffect(int direction)
    {
        int sequenceIndex = direction > 0 ? 1 : 0;
        var child = direction > 0 ? indicatorArrow.GetChild(2) : indicatorArrow.GetChild(1);

        if (_arrowSequences[sequenceIndex].isAlive) _arrowSequences[sequenceIndex].Stop();
        child.localScale = _arrowBaseScales;

        // Séquence de petit bond
        _arrowSequences[sequenceIndex] = Sequence.Create()
            .Group(Tween.Scale(child, Vector3.one * 1.4f, 0.1f, Ease.OutBack))
            .Group(Tween.ShakeLocalPosition(child, Vector3.one * 5f, 0.2f, 15f))
            .Chain(Tween.Scale(child, _arrowBaseScales[sequenceIndex], 0.15f, Ease.OutSine));
    }

    /// <summary>
    /// The loop keeps running through the countdown and the game, and exits once both have ended.
    /// During the countdown each check is skipped. While no golden point exists, each check picks
    /// one with probability `goldenChance`.
    /// </summary>
    private IEnumerator GoldenZoneRoutine()
    {
        while (_isStarted || _countUI.gameObject.activeSelf)
        {
            yield return new WaitForSeconds(goldenCheckInterval);

            if (!_isStarted) continue;

            if (_goldenIndex == -1 && UnityEngine.Random.value < goldenChance)
            {
                SetGoldenZone(GetRandomAliveIndex());
            }
        }
    }

    /// <summary>
    /// Picks uniformly among points that still have HP, or -1 when none are left.
    /// </summary>
    private int GetRandomAliveIndex()
    {
        System.Collections.Generic.List<int> candidates = new System.Collections.Generic.List<int>();

        for (int i = 0; i < pointsHP.Count; i++)
        {
            if (pointsHP[i] > 0) candidates.Add(i);
        }

        if (candidates.Count == 0) return -1;
        return candidates[UnityEngine.Random.Range(0, candidates.Count)];
    }

    /// <summary>
    /// An index of -1 leaves the state unchanged, so a roll with no live points does nothing.
    /// </summary>
    private void SetGoldenZone(int index)
    {
        if (index == -1) return;
        _goldenIndex = index;
        segmentFills[index].color = goldenColor;
    }

    /// <summary>
    /// Restores the golden segment's base colour and frees the slot so the routine can roll a new
    /// golden point.
    /// </summary>
    private void ClearGoldenZone()
    {
        if (_goldenIndex == -1) return;
        segmentFills[_goldenIndex].color = _segmentBaseColors;
        _goldenIndex = -1;
    }

    /// <summary>
    /// A golden hit slows gameplay time to 0.1 for 0.1 real seconds and adds a stronger camera
    /// shake. It also plays a scale punch, a star burst, a screen flash and a shake of the whole
    /// UI.
    /// </summary>
    void PlayCritEffect()
    {
        BeginHitStop(0.1f, 0.1f);
        CameraManager.Instance.ShakeCamera(0.4f, 0.3f);

        if (_boxPunchTween.isAlive) _boxPunchTween.Stop();

        // Resetting the scale before punching keeps back-to-back crits from stacking their growth.
        boxMesh.localScale = _boxBaseScale;

        _boxPunchTween = Tween.PunchScale(boxMesh, Vector3.one * 0.3f, 0.3f, 3f);

        PlayGoldenStarBurst(_currentIndex);
        PlayGoldenScreenFlash();
        PlayFullUIShake();
    }

    private void PlayFullUIShake()
    {
        Tween.ShakeLocalPosition(_uiInstance.transform, Vector3.one * 15f, 0.3f, 25f);
        Tween.PunchLocalRotation(_uiInstance.transform, new Vector3(0f, 0f, 3f), 0.3f, 2f);
    }

    /// <summary>
    /// Moves the star onto the struck segment, pops it from zero scale in 0.05 seconds and then
    /// fades it out over 0.2 seconds.
    /// </summary>
    private void PlayGoldenStarBurst(int index)
    {
        // 1. Position de départ (sur la barre d'HP)
        RectTransform targetRect = segmentFills[index].rectTransform;
        Vector2 targetPos = _goldenCritIcon.parent.InverseTransformPoint(targetRect.position);

        // 2. Préparation de l'étoile
        Image starImg = _goldenCritIcon.GetComponent<Image>();
        _goldenCritIcon.anchoredPosition = targetPos;
        _goldenCritIcon.transform.localScale = Vector3.zero;

        // The alpha is set back to 1 because the previous burst left the star fully transparent.
        Color c = starImg.color;
        c.a = 1f;
        starImg.color = c;

        // 3. Animation de l'étoile (Agrandissement + Fondu)
        Sequence.Create()
            .Group(Tween.Scale(_goldenCritIcon.transform, Vector3.one, 0.05f, Ease.OutBack))
            .Chain(Tween.Alpha(starImg, 0f, 0.2f, Ease.InSine));
    }

    /// <summary>
    /// Only one hit stop runs at a time; a new one replaces the old coroutine, and the old one
    /// never reaches its own reset.
    /// </summary>
    private void BeginHitStop(float duration, float timeScale)
    {
        if (_hitStopRoutine != null) StopCoroutine(_hitStopRoutine);

        _hitStopRoutine = StartCoroutine(HitStop(duration, timeScale));
    }

    private IEnumerator HitStop(float duration, float timeScale)
    {
        PauseController.SetGameplayTimeScale(timeScale);

        // The wait uses real time because scaled time would stretch it by the slowed time scale.
        yield return new WaitForSecondsRealtime(duration);

        _hitStopRoutine = null;
        PauseController.SetGameplayTimeScale(1f);
    }

    /// <summary>
    /// Stops any hit stop and sets the time scale to 1 whether or not one was running.
    /// </summary>
    private void ResetHitStop()
    {
        if (_hitStopRoutine != null) StopCoroutine(_hitStopRoutine);

        _hitStopRoutine = null;
        PauseController.SetGameplayTimeScale(1f);
    }

    private void PlayGoldenScreenFlash()
    {
        // On fait un clignotement rapide du voile doré
        // On monte l'opacité rapidement (0.1f) en 0.08 seconde, puis on le fait disparaître lentement (0f) en 0.25 seconde
        var tween = Tween.Alpha(
            _golderCritFlash,
            endValue: 0.1f,
            duration: 0.08f,
            Ease.OutSine);

        tween.OnComplete(() =>
        {
            Tween.Alpha(_golderCritFlash, 0f, 0.25f, Ease.InSine);
        });
    }

    /// <summary>
    /// Stops the game, and with it the timer, before reading `_gameTime`, so the win screen, record
    /// and stars all use the same final time. The screen scales in over 1 second and then starts
    /// the stars.
    /// </summary>
    private void StartWinScreen()
    {
        _isStarted = false;
        ResetHitStop();
        StopBoxFeedback();
        _winScreen.SetActive(true);
        if (uiAudio != null) uiAudio.PlayCharacterSound("unbox_ui_result");
        var timerText = _winScreen.transform.Find("Timer").GetChild(0).GetComponent<TextMeshProUGUI>();
        var starParent = _winScreen.transform.Find("WinStars");
        bool newRecord = CheckAndUpdateRecord();
        var newRecordText = _winScreen.transform.Find("Record").gameObject;

        newRecordText.SetActive(newRecord);
        SetTimerText(timerText, _gameTime);

        _winScreen.transform.localScale = Vector3.zero;
        var starCount = GetStarCount(_gameTime);

        Sequence.Create()
            .Group(Tween.Scale(_winScreen.transform, Vector3.one, 1f, Ease.OutBack))
            .ChainCallback(() => { StartCoroutine(PlayWinStars(starParent, starCount)); });

        CameraManager.Instance.ShakeCamera(.3f, .3f);

        // The same use action now closes the win screen; `OnCloseWinScreen` waits until
        // `_winScreenReady` is set.
        InputManager.Controls.MiniGames.Use1.performed += OnCloseWinScreen;
    }


    /// <summary>
    /// A stored time of zero or less counts as no record, so the first finish always counts as a
    /// new record; otherwise only a strictly faster time replaces it.
    /// </summary>
    bool CheckAndUpdateRecord()
    {
        bool isNewRecord = SceneVariables.Instance.deliveryBoxMiniGameTime <= 0f ||
                           _gameTime < SceneVariables.Instance.deliveryBoxMiniGameTime;

        if (isNewRecord)
            SceneVariables.Instance.deliveryBoxMiniGameTime = _gameTime;

        return isNewRecord;
    }

    /// <summary>
    /// Example: 15 seconds or less gives 3 stars, 15 to 30 seconds inclusive gives 2, and anything
    /// slower gives 1.
    /// </summary>
    int GetStarCount(float time)
    {
        if (time <= 15f)
            return 3;

        if (time <= 30f)
            return 2;

        return 1;
    }

    void SetTimerText(TextMeshProUGUI text, float time)
    {
        int minutes = Mathf.FloorToInt(time) / 60;
        int seconds = Mathf.FloorToInt(time % 60f);
        int centiseconds = Mathf.FloorToInt((time * 100f) % 100f);

        text.text = $"{minutes:D2}:{seconds:D2}:{centiseconds:D2}";
    }

    /// <summary>
    /// Shows the first `starCount` stars under the parent, one every 0.3 seconds, shaking the win
    /// screen for each. After a further 0.2 seconds the screen can be closed.
    /// </summary>
    IEnumerator PlayWinStars(Transform starParent, int starCount)
    {
        for (int i = 0; i < starCount; i++)
        {
            var star = starParent.GetChild(i);
            star.gameObject.SetActive(true);
            if (uiAudio != null) uiAudio.PlayCharacterSound("unbox_ui_star");

            star.localScale = Vector3.zero;

            Sequence.Create()
                .Group(Tween.Scale(star, Vector3.one, 0.25f, Ease.OutBack))
                .Group(Tween.ShakeLocalPosition(_winScreen.transform, Vector3.one * 5f, 0.2f, 15f));


            yield return new WaitForSeconds(0.3f);
        }

        yield return new WaitForSeconds(0.2f);

        _winScreenReady = true;
    }

    /// <summary>
    /// Unsubscribes itself before ending the game so the close runs once, then passes
    /// "OpenDelivery" to `GameManager.TryGetHappyById` and calls `EndGame`.
    /// </summary>
    void OnCloseWinScreen(InputAction.CallbackContext context)
    {
        if (!context.performed || InputManager.IsUseBlocked || !_winScreenReady) return;

        InputManager.Controls.MiniGames.Use1.performed -= OnCloseWinScreen;
        _winScreen.SetActive(false);

        GameManager.Instance.TryGetHappyById("OpenDelivery", 1f, 1f);

        EndGame();
    }

    /// <summary>
    /// The flag makes every call after the first do nothing until `SetContents` runs again.
    /// </summary>
    private void SpawnDeliveryOrder(Vector3 spawnPosition)
    {
        if (_contentsSpawned)
        {
            return;
        }

        _contentsSpawned = true;
        DeliveryItemRelease.Spawn(_contents, spawnPosition, groundLayer, itemBlockingLayers,
            itemSpawnRadius, itemSpawnInterval, itemUpSpeed, itemSideSpeed, gameObject.scene);
        _contents.Clear();
    }

    /// <summary>
    /// `Random.Range(2, 5)` gives 2 to 4 tries. Each casts down 5 units from 2 units above a random
    /// point in the disc, and only a ground hit spawns trash, so fewer pieces can appear.
    /// </summary>
    private void SpawnTrash(Vector3 centerPosition)
    {
        int trashCount = UnityEngine.Random.Range(2, 5);

        for (int i = 0; i < trashCount; i++)
        {
            Vector2 randomOffset = UnityEngine.Random.insideUnitCircle * trashSpawnRadius;

            if (Physics.Raycast(centerPosition + new Vector3(randomOffset.x, 2f, randomOffset.y), Vector3.down, out RaycastHit hit, 5f, groundLayer))
            {
                Quaternion randomRotation = UnityEngine.Quaternion.Euler(0, UnityEngine.Random.Range(0f, 360f), 0);
                SaveAssets.Spawn(trashPrefab, hit.point, randomRotation);
            }
        }
    }

    /// <summary>
    /// Opens the box with no game: it plays the effect one unit above the given position, shakes
    /// the camera, releases the contents at that raised point and scatters trash around the
    /// original position.
    /// </summary>
    public void CompleteWithoutPlaying(Vector3 worldPosition)
    {
        var openEffectPosition = worldPosition + Vector3.up;

        if (automaticOpenVFX != null)
        {
            Instantiate(automaticOpenVFX, openEffectPosition, automaticOpenVFX.transform.rotation);
        }

        CameraManager.Instance.ShakeCamera(automaticOpenShakeStrength, 0.3f);

        SpawnDeliveryOrder(openEffectPosition);
        SpawnTrash(worldPosition);
    }
}
