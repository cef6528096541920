/*
 * Tracks one planted seed in a pot: Plant consumes a seed pack from the plant point and records
 * its kind, and Water raises growth by one at most once per day number from TimeManager.
 * RefreshPresentation shows one stage object from the array for the planted kind and swaps which
 * interact point is active. CaptureWorld and RestoreWorld copy this state to and from SaveData
 * keyed by the pot's hierarchy path.
 */
using System;
using UnityEngine;

/// <summary>
/// A pot by the window: a seed pack used on the plant point plants it; the water point waters it
/// once a day, and each watered day grows it one stage.
/// </summary>
public class PlantPot : MonoBehaviour
{
    [SerializeField] private InteractPoint plantPoint;
    [SerializeField] private InteractPoint waterPoint;
    [Tooltip("Growth stages for ordinary seeds, from sprout to grown.")]
    [SerializeField] private GameObject[] plantStages;
    [Tooltip("Growth stages for mushroom spores.")]
    [SerializeField] private GameObject[] mushroomStages;

    private bool _planted;
    private PlantSeedKind _kind;
    private int _growth;
    /// <summary>
    /// -1 matches no day number, so a fresh plant can be watered at once.
    /// </summary>
    private int _wateredDay = -1;

    public bool HasPlant => _planted;
    public bool CanWaterToday => _planted && _wateredDay != Today;

    /// <summary>
    /// Month 3, day 5 gives 3 * 32 + 5 = 101. Without a TimeManager every day is 0, so after one
    /// watering CanWaterToday stays false.
    /// </summary>
    private static int Today => TimeManager.Instance != null
        ? TimeManager.Instance.currentMonth * 32 + TimeManager.Instance.currentDay : 0;

    private void Awake()
    {
        // Plant receives the used item; Water takes none.
        if (plantPoint != null) plantPoint.Setup(null, Plant);
        if (waterPoint != null) waterPoint.Setup(Water, null);
        RefreshPresentation();
    }

    private InteractionResult Plant(GameObject item)
    {
        // A default result reports failure; the pack is consumed only after the other checks pass.
        if (_planted || item == null || !item.TryGetComponent(out SeedPack pack) || !pack.TryConsume())
            return default;
        _planted = true;
        _kind = pack.SeedKind;
        _growth = 0;
        _wateredDay = -1;
        GameManager.Instance.SpendTime(ActionIds.PlantSeed);
        GameManager.Instance.TryGetHappyById(ActionIds.PlantSeed);
        RefreshPresentation();
        return new InteractionResult { success = true, consumeHeldItem = true };
    }

    private InteractionResult Water()
    {
        if (!CanWaterToday) return default;
        _wateredDay = Today;
        _growth++;
        GameManager.Instance.SpendTime(ActionIds.WaterPlant);
        GameManager.Instance.TryGetHappyById(ActionIds.WaterPlant);
        RefreshPresentation();
        return new InteractionResult { success = true };
    }

    private void RefreshPresentation()
    {
        Show(plantStages, _planted && _kind == PlantSeedKind.Ordinary);
        Show(mushroomStages, _planted && _kind == PlantSeedKind.Mushroom);
        // The plant point shows only while the pot is empty, the water point only while planted.
        if (plantPoint != null) plantPoint.gameObject.SetActive(!_planted);
        if (waterPoint != null) waterPoint.gameObject.SetActive(_planted);
    }

    private void Show(GameObject[] stages, bool visible)
    {
        if (stages == null) return;
        // Growth past the last stage keeps the last one: 5 waterings with 3 stages shows index 2.
        // An empty array gives -1 and nothing shows.
        int stage = Mathf.Min(_growth, stages.Length - 1);
        for (int i = 0; i < stages.Length; i++)
            if (stages[i] != null) stages[i].SetActive(visible && i == stage);
    }

    public SaveData CaptureWorld()
    {
        return new SaveData { pot = SaveKeys.For(transform), planted = _planted, kind = (int)_kind, growth = _growth, wateredDay = _wateredDay };
    }

    public void RestoreWorld(SaveData data)
    {
        // A negative growth or unknown kind throws before any field changes; wateredDay is taken
        // as saved.
        if (data.growth < 0 || !Enum.IsDefined(typeof(PlantSeedKind), data.kind))
            throw new InvalidOperationException("Invalid saved plant pot: " + data.pot);
        _planted = data.planted;
        _kind = (PlantSeedKind)data.kind;
        _growth = data.growth;
        _wateredDay = data.wateredDay;
        RefreshPresentation();
    }

    [Serializable]
    public sealed class SaveData
    {
        public string pot;
        public bool planted;
        public int kind;
        public int growth;
        public int wateredDay;
    }
}
