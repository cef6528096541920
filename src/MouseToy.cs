/*
 * A squeaky toy held by the player. Each accepted Use event counts a use, plays a
 * squash-and-release scale sequence on the visual transform, plays the "Squeeze" sound and spends
 * game time under "MouseToyPlay". A Drop event snaps the visual back to rest and passes the use
 * count to the HeldActivityReward, which clears it. The count is saved and restored through
 * CaptureWorld and RestoreWorld.
 */
using UnityEngine;

/// <summary>
/// A pet's squeaking mouse. Each use squashes the toy and plays its squeeze
/// sound; the uses count toward happiness when the toy is dropped.
/// </summary>
[RequireComponent(typeof(Rigidbody))]
public sealed class MouseToy : PickupableItem, IInteractable, IPickupable
{
    [SerializeField] private Transform visual;
    [SerializeField] private CharacterAudio toyAudio;
    [SerializeField] private HeldActivityReward reward = new();
    [SerializeField] private Vector3 squeezedScale = new(0.8f, 0.8f, 1.08f);
    [SerializeField][Min(0.01f)] private float squeezeDuration = 0.07f;
    [SerializeField][Min(0.01f)] private float releaseDuration = 0.22f;

    public InteractionType reqInteractType => InteractionType.Default;
    public GameObject mainObject => gameObject;
    public float needInteractPoints => 1f;
    public float baseScore => 0f;
    public Material instancedMaterial { get; private set; }
    public bool HasSoloUse => true;
    public string AnimationTrigger => "trBSqush";
    public HoldType HoldType => HoldType.Big;
    public HoldSocket HoldSoc => HoldSocket.Big;
    public InteractionType usingInteractType => InteractionType.None;

    private Vector3 _restScale;
    private bool _hasRestScale;
    private PrimeTween.Sequence _squeeze;
    private int _uses;
    private int _lastUseFrame = -1;

    private void Awake()
    {
        if (visual == null)
            visual = transform;
        // The rest scale is captured once here and every squeeze is computed from it, so a squeeze
        // interrupted midway never becomes the new baseline.
        _restScale = visual.localScale;
        _hasRestScale = true;
        var renderer = visual.GetComponentInChildren<Renderer>(true);
        if (renderer != null)
            instancedMaterial = renderer.material;
    }

    public InteractionResult Interact(GameObject interactedObj = null)
    {
        return new InteractionResult { success = true };
    }

    public InteractionResult Using(string eventName)
    {
        if (eventName == "Drop")
        {
            ResetSquash();
            reward.Finish("MouseToyPlay", ref _uses);
            return default;
        }
        if (eventName != "Use" || _lastUseFrame == Time.frameCount)
            return default;
        var gm = GameManager.Instance;
        if (gm == null || gm.IsDayTransitionActive || gm.IsGameOverActive)
            return default;

        _lastUseFrame = Time.frameCount;
        _uses++;
        // Any running sequence is stopped and the scale reset first, so rapid uses restart the
        // squash from rest. The target multiplies per axis: a rest scale of (1, 1, 1) goes to
        // (0.8, 0.8, 1.08), then back over the release duration.
        ResetSquash();
        _squeeze = PrimeTween.Sequence.Create()
            .Chain(PrimeTween.Tween.Scale(visual, Vector3.Scale(_restScale, squeezedScale),
                squeezeDuration, PrimeTween.Ease.OutSine))
            .Chain(PrimeTween.Tween.Scale(visual, _restScale,
                releaseDuration, PrimeTween.Ease.OutSine));

        toyAudio?.PlayCharacterSound("Squeeze");
        gm.SpendTime("MouseToyPlay");
        return new InteractionResult { success = true };
    }

    private void ResetSquash()
    {
        if (_squeeze.isAlive)
            _squeeze.Stop();
        if (_hasRestScale && visual != null)
            visual.localScale = _restScale;
    }

    protected override void OnDisable()
    {
        // Disabling mid-squeeze would otherwise leave the toy at a partly squashed scale.
        ResetSquash();
        base.OnDisable();
    }

    private void OnDestroy()
    {
        // The material instance created by reading renderer.material in Awake is released half a
        // second after the toy is destroyed.
        if (instancedMaterial != null)
            Destroy(instancedMaterial, 0.5f);
    }

    public void CaptureWorld(WorldSaveState.Item state) => state.mouseToyUses = _uses;
    /// <summary>
    /// Negative saved counts are clamped to zero.
    /// </summary>
    public void RestoreWorld(WorldSaveState.Item state) =>
        _uses = Mathf.Max(0, state.mouseToyUses);
}
