/*
 * Tracks the status effects on one character and turns their modifiers into gameplay multipliers
 * and additions. Each entry in StatusEffectState stays alive while it has an independent
 * application (timed, end-of-day or other lifetime) or at least one holding source. AdvanceMinutes
 * and BeginDay end applications and chain each definition's afterExpiryEffect, while BeforeSleep
 * records sleep transitions that AfterSleep later performs, so those two must be called in that
 * order. StatusEffectManager wraps the state as a Unity component: it forwards clock ticks, saves
 * and restores independent applications as JSON, and keeps one presentation prefab instance for
 * each independently applied definition.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public sealed class StatusEffectState
{
    /// <summary>
    /// A read-only wrapper over _active, created once in the constructor, so callers always see the
    /// current list.
    /// </summary>
    public IReadOnlyList<ActiveEffect> Active { get; }
    public event Action Changed;
    readonly List<ActiveEffect> _active = new();
    /// <summary>
    /// Filled by BeforeSleep and consumed by AfterSleep; RestoreMorning and Clear discard it.
    /// </summary>
    readonly List<(StatusEffectDefinition applied, StatusEffectDefinition replacement)> _sleepTransitions = new();

    public StatusEffectState() { Active = _active.AsReadOnly(); }
    public bool HasGuaranteedSleep => HasSleepRule(d => d.guaranteedSleep);
    public bool HasEarlySleepiness => HasSleepRule(d => d.earlySleepiness);
    public bool PreventsNoiseWake => HasSleepRule(d => d.preventsNoiseWake);
    /// <summary>
    /// Entries with a null definition never satisfy a rule.
    /// </summary>
    bool HasSleepRule(Func<StatusEffectDefinition, bool> rule) { foreach (var active in _active) if (active.Definition != null && rule(active.Definition)) return true; return false; }
    public bool Contains(StatusEffectDefinition definition) { foreach (var active in _active) if (active.Definition == definition) return true; return false; }
    /// <summary>
    /// Only independent applications are saved, and held sources are never written, so an effect
    /// kept alive only by holders is left out.
    /// </summary>
    internal List<SavedStatusEffect> CaptureMorning()
    {
        var data=new List<SavedStatusEffect>();
        foreach(var active in _active)if(active.HasIndependentApplication)data.Add(new SavedStatusEffect{definition=SaveAssets.Id(active.Definition),remaining=active.RemainingMinutes,duration=active.DurationMinutes,lifetime=active.Lifetime});
        return data;
    }
    internal void RestoreMorning(List<SavedStatusEffect> data)
    {
        // Everything is validated into a separate list first, so a bad entry throws before the
        // current effects are touched.
        var restored=new List<ActiveEffect>();var used=new HashSet<StatusEffectDefinition>();
        foreach(var saved in data)
        {
            var definition=SaveAssets.Get<StatusEffectDefinition>(saved.definition);
            // The used set rejects a definition that appears twice, because the list assumes one
            // entry per definition.
            if(definition==null||!used.Add(definition)||saved.remaining<0||saved.duration<1)throw new InvalidOperationException("Invalid saved status effect.");
            restored.Add(new ActiveEffect(definition){HasIndependentApplication=true,RemainingMinutes=saved.remaining,DurationMinutes=saved.duration,Lifetime=saved.lifetime});
        }
        // Restoring drops every held source and any pending sleep transition along with the old
        // entries.
        _sleepTransitions.Clear();_active.Clear();_active.AddRange(restored);Changed?.Invoke();
    }
    public bool Apply(StatusEffectDefinition definition) => Apply(definition, null, false);
    public bool ApplyTimed(StatusEffectDefinition definition, int durationMinutes) => Apply(definition, durationMinutes, true);

    /// <summary>
    /// Returns false only for a null definition. An existing entry for the definition is refreshed
    /// in place, and otherwise a new entry is added.
    /// </summary>
    bool Apply(StatusEffectDefinition definition, int? durationMinutes, bool keepLonger)
    {
        if (definition == null) return false;
        // Remove only clears an independent application, so a counter-effect that is held by
        // sources stays in the list.
        if (definition.removesOnApply!=null && definition.removesOnApply!=definition) Remove(definition.removesOnApply);
        foreach (var active in _active)
            if (active.Definition == definition)
            {
                active.Refresh(durationMinutes, keepLonger);
                Changed?.Invoke();
                return true;
            }
        var added = new ActiveEffect(definition); added.Refresh(durationMinutes, keepLonger);
        _active.Add(added); Changed?.Invoke(); return true;
    }
    /// <summary>
    /// This only succeeds when the entry is independently applied. The entry stays in the list
    /// while sources still hold it. Returning right after the removal keeps the foreach from
    /// continuing over a changed list.
    /// </summary>
    public bool Remove(StatusEffectDefinition definition)
    {
        foreach (var active in _active)
            if (active.Definition==definition && active.HasIndependentApplication) { active.HasIndependentApplication=false; active.RemainingMinutes=0; if(active.Sources.Count==0) _active.Remove(active); Changed?.Invoke(); return true; }
        return false;
    }
    /// <summary>
    /// A new entry created here has no independent application and exists only through its holders.
    /// Adding the same source twice returns false.
    /// </summary>
    public bool Hold(StatusEffectDefinition definition, object source)
    {
        if (definition==null || source==null) return false;
        ActiveEffect active=null; foreach(var candidate in _active) if(candidate.Definition==definition) {active=candidate;break;}
        if(active==null) {active=new ActiveEffect(definition);_active.Add(active);}
        if(!active.Sources.Add(source))return false;Changed?.Invoke();return true;
    }
    public bool Release(StatusEffectDefinition definition, object source)
    {
        foreach(var active in _active)
            if(active.Definition==definition&&active.Sources.Remove(source)) { if(!active.HasIndependentApplication&&active.Sources.Count==0)_active.Remove(active);Changed?.Invoke();return true; }
        return false;
    }
    public bool HasIndependentApplication(StatusEffectDefinition definition) { foreach (var active in _active) if (active.Definition == definition) return active.HasIndependentApplication; return false; }
    /// <summary>
    /// Time moves forward in steps that end at the next GameMinutes expiry, so effects chained on
    /// expiry start at the right moment. For example, 30 minutes with A at 10 and B at 25 gives a
    /// 10-minute step in which A expires and B drops to 15, then a 15-minute step in which B
    /// expires, then the loop stops once nothing is timed.
    /// </summary>
    public void AdvanceMinutes(int minutes)
    {
        if (minutes <= 0) return;
        bool changed = false; var expired = new List<StatusEffectDefinition>(); var done = new HashSet<StatusEffectDefinition>();
        while (minutes > 0)
        {
            int step = minutes; bool timed = false;
            foreach (var active in _active)
                if (active.HasIndependentApplication && active.Lifetime == StatusEffectLifetime.GameMinutes) { step = Math.Min(step, Mathf.Max(1, active.RemainingMinutes)); timed = true; }
            if (!timed) break;
            expired.Clear();
            // Walking the list backwards lets RemoveAt run without skipping entries.
            for (int i=_active.Count-1;i>=0;i--)
            {
                var active=_active[i];
                if (active.HasIndependentApplication && active.Lifetime == StatusEffectLifetime.GameMinutes)
                {
                    active.RemainingMinutes = Mathf.Max(0, active.RemainingMinutes-step);
                    if (active.RemainingMinutes <= 0)
                    {
                        active.HasIndependentApplication=false;
                        // A held entry survives as held-only and fires no expiry effect.
                        if(active.Sources.Count==0){_active.RemoveAt(i);expired.Add(active.Definition);}
                        changed=true;
                    }
                }
            }
            minutes -= step;
            // Expiry effects run after the step. The done set lets each definition chain at most
            // once per call, even if effects expire into each other.
            foreach (var d in expired) if (done.Add(d)) ApplyExpiryEffect(d);
        }
        if (changed) Changed?.Invoke();
    }
    /// <summary>
    /// Ends every UntilEndOfDay application. Entries still held by sources stay, and only the ones
    /// actually removed chain their expiry effect.
    /// </summary>
    public void BeginDay()
    {
        bool changed = false; var expired=new List<StatusEffectDefinition>();
        for (int i=_active.Count-1;i>=0;i--)
        {
            var active=_active[i];
            if(active.HasIndependentApplication&&active.Lifetime==StatusEffectLifetime.UntilEndOfDay)
            { active.HasIndependentApplication=false;active.RemainingMinutes=0;if(active.Sources.Count==0){_active.RemoveAt(i);expired.Add(active.Definition);}changed=true; }
        }
        foreach (var d in expired) ApplyExpiryEffect(d);
        if (changed) Changed?.Invoke();
    }
    /// <summary>
    /// A definition that names itself as its expiry effect is ignored.
    /// </summary>
    void ApplyExpiryEffect(StatusEffectDefinition definition){if(definition!=null&&definition.afterExpiryEffect!=null&&definition.afterExpiryEffect!=definition)Apply(definition.afterExpiryEffect);}
    public void Clear()
    {
        // This drops held entries too. Changed is raised only when something was removed.
        _sleepTransitions.Clear(); if (_active.Count == 0) return; _active.Clear(); Changed?.Invoke();
    }
    public void BeforeSleep()
    {
        _sleepTransitions.Clear();
        foreach(var active in _active)
        {
            var applied=active.Definition;
            // If consumeAfterSleep is set but there is no afterSleepEffect, the pair carries a
            // null replacement, so AfterSleep only removes the effect because Apply(null) returns
            // false.
            if(active.HasIndependentApplication&&applied!=null&&(applied.afterSleepEffect!=null||applied.consumeAfterSleep))
                _sleepTransitions.Add((applied,applied.afterSleepEffect));
        }
    }
    public void AfterSleep()
    {
        // A copy is taken and the list cleared before acting, so Apply and Remove raising Changed
        // cannot affect the loop.
        var transitions=_sleepTransitions.ToArray();_sleepTransitions.Clear();
        foreach(var transition in transitions){Remove(transition.applied);Apply(transition.replacement);}
    }
    internal static float SafeValue(float value)
    {
        // NaN and infinity become 0, and every other value is clamped to ±10000.
        return float.IsNaN(value)||float.IsInfinity(value) ? 0f : Mathf.Clamp(value,-10000,10000);
    }
    public float GetMultiplier(StatusParameter parameter)
    {
        // Starts at 1, so with no matching modifiers the result is 1. Each factor is floored at
        // 0.05, so modifiers of 2 and 0.5 give 1, and a modifier of 0 gives 0.05. NaN and infinite
        // values are skipped instead of floored.
        double product = 1;
        foreach (var active in _active)
        {
            var def = active.Definition; if (def==null||def.modifiers==null) continue;
            foreach (var modifier in def.modifiers)
                if (modifier.parameter == parameter && !float.IsNaN(modifier.value) && !float.IsInfinity(modifier.value))
                {
                    float value=SafeValue(modifier.value);
                    // Wheel-count factors are whole numbers of at least 1, so 0.4 becomes 1.
                    if(parameter==StatusParameter.HappinessWheelCount) value=Mathf.Max(1,Mathf.RoundToInt(value));
                    product *= Math.Max(0.05d, value);
                }
        }
        // The final product is clamped to the range 0.05 to 1000.
        return (float)Math.Max(0.05d, Math.Min(1000d, product));
    }
    public float GetAddition(StatusParameter parameter)
    {
        double sum = 0;
        // Non-finite values add 0 through SafeValue.
        foreach (var active in _active) { var def=active.Definition; if(def==null||def.modifiers==null)continue; foreach(var modifier in def.modifiers) if(modifier.parameter==parameter)sum+=SafeValue(modifier.value); }
        return (float)Math.Max(-1000000d, Math.Min(1000000d, sum));
    }
    /// <summary>
    /// A negative base counts as 0. For example, base 5 with a total addition of 2.6 rounds to 3,
    /// giving 8, which is then clamped to 0..cap.
    /// </summary>
    public int GetHappyLimit(int baseLimit,int cap)=>Mathf.Clamp(Mathf.Max(0,baseLimit)+Mathf.RoundToInt(GetAddition(StatusParameter.MaxHappyPoints)),0,Mathf.Max(0,cap));
    /// <summary>
    /// A multiplier of 2.4 rounds to 2, and the result is clamped to the range 1..maximum, with
    /// maximum treated as at least 1.
    /// </summary>
    public int GetWheelCount(int maximum)=>Mathf.Clamp(Mathf.RoundToInt(GetMultiplier(StatusParameter.HappinessWheelCount)),1,Mathf.Max(1,maximum));

    public sealed class ActiveEffect
    {
        public StatusEffectDefinition Definition { get; }
        public int RemainingMinutes { get; internal set; }
        public int DurationMinutes { get; internal set; }
        public StatusEffectLifetime Lifetime { get; internal set; }
        public bool HasIndependentApplication { get; internal set; }
        /// <summary>
        /// Holders are compared with the default object equality.
        /// </summary>
        internal readonly HashSet<object> Sources=new();
        internal ActiveEffect(StatusEffectDefinition definition) { Definition = definition; }
        internal void Refresh(int? durationMinutes, bool keepLonger)
        {
            // Without an explicit duration, the definition's duration and lifetime are used. An
            // explicit duration always means GameMinutes. The duration is at least 1.
            int duration=Mathf.Max(1,durationMinutes??Definition.durationMinutes);
            var lifetime=durationMinutes==null?Definition.lifetime:StatusEffectLifetime.GameMinutes;
            // Only ApplyTimed keeps a longer timer. With 40 minutes left, a 30-minute
            // reapplication changes nothing, while a 50-minute one resets the timer to 50.
            if (keepLonger&&HasIndependentApplication&&Lifetime==lifetime&&RemainingMinutes>=duration) return;
            HasIndependentApplication=true;Lifetime=lifetime;DurationMinutes=RemainingMinutes=duration;
        }
    }
}

[DisallowMultipleComponent]
public class StatusEffectManager : MonoBehaviour, IMorningSaveParticipant
{
    public string SaveKey => SaveKeys.For(this);
    public int SaveOrder => 0;
    [Serializable] sealed class SavedStatusList { public List<SavedStatusEffect> effects = new(); }
    public string CaptureSave() { return JsonUtility.ToJson(new SavedStatusList{effects=State.CaptureMorning()}); }
    /// <summary>
    /// A null result or a null list throws instead of clearing the current effects.
    /// </summary>
    public void RestoreSave(string json) { var saved=JsonUtility.FromJson<SavedStatusList>(json); if(saved==null||saved.effects==null)throw new InvalidOperationException("Invalid saved effects.");State.RestoreMorning(saved.effects); }
    [SerializeField][Range(1,32)] int maximumWheelsPerAction=8;
    [Tooltip("Optional parent for status audio/VFX prefabs; defaults to this object.")][SerializeField] Transform presentationRoot;
    readonly Dictionary<StatusEffectDefinition, GameObject> _presentations=new();
    /// <summary>
    /// A reused scratch list, so the dictionary is not modified while it is being iterated.
    /// </summary>
    readonly List<StatusEffectDefinition> _expired=new();
    public StatusEffectState State { get; } = new();
    public event Action Changed;
    public int WheelCount => State.GetWheelCount(maximumWheelsPerAction);
    /// <summary>
    /// Subscribing in Awake and unsubscribing in OnDestroy keeps state changes flowing while the
    /// component is disabled, and OnChanged skips visuals in that case.
    /// </summary>
    void Awake() { State.Changed += OnChanged; }
    /// <summary>
    /// The clock only drives this state while the component is enabled. Presentations destroyed in
    /// OnDisable are rebuilt here.
    /// </summary>
    void OnEnable() { TimeManager.MinutesAdvanced += OnMinutesAdvanced; SyncPresentations(); }
    void OnDisable() { TimeManager.MinutesAdvanced -= OnMinutesAdvanced; ClearPresentations(); }
    void OnDestroy() { State.Changed -= OnChanged; }
    void OnMinutesAdvanced(int minutes) { State.AdvanceMinutes(minutes); }
    public bool Apply(StatusEffectDefinition definition) { return State.Apply(definition); }
    public bool ApplyTimed(StatusEffectDefinition definition, int durationMinutes) { return State.ApplyTimed(definition, durationMinutes); }
    public bool Remove(StatusEffectDefinition definition) { return State.Remove(definition); }
    public bool Hold(StatusEffectDefinition definition, object source) { return State.Hold(definition, source); }
    public bool Release(StatusEffectDefinition definition, object source) { return State.Release(definition, source); }
    public void BeginDay() { State.BeginDay(); }
    public void BeforeSleep() { State.BeforeSleep(); }
    public void AfterSleep() { State.AfterSleep(); }
    public void Clear() { State.Clear(); }
    void OnChanged() { if (isActiveAndEnabled) SyncPresentations(); Changed?.Invoke(); }
    void SyncPresentations()
    {
        _expired.Clear();
        // Presentations of entries that are no longer independently applied, including held-only
        // ones, are removed. SetActive(false) hides them at once, because Destroy is deferred
        // until the end of the frame.
        foreach(var pair in _presentations)if(!State.HasIndependentApplication(pair.Key)){if(pair.Value!=null){pair.Value.SetActive(false);Destroy(pair.Value);}_expired.Add(pair.Key);}
        foreach(var definition in _expired)_presentations.Remove(definition);
        foreach (var active in State.Active)
        {
            var definition=active.Definition; if (!active.HasIndependentApplication||definition==null||definition.presentationPrefab==null||_presentations.ContainsKey(definition)) continue;
            // Instances are parented under presentationRoot if set, otherwise under this object.
            var instance=Instantiate(definition.presentationPrefab,presentationRoot!=null?presentationRoot:transform); _presentations.Add(definition,instance); instance.SetActive(true);
        }
    }
    void ClearPresentations(){foreach(var pair in _presentations)if(pair.Value!=null){pair.Value.SetActive(false);Destroy(pair.Value);}_presentations.Clear();}
}

/// <summary>
/// Public serializable fields only, so Unity's serializer can write every value; no logic is
/// attached.
/// </summary>
[Serializable] public sealed class SavedEnvironmentEntry { public string title,prefab,effect; public int socket; public long start,end; public EnvironmentEventRunState state; public bool immediate,canWakeSleepingPlayer; }
