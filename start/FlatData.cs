// The data assets of the flat: the action table (Data/actions.tsv), the status effects and the
// player's animator controller (states, triggers and clip events).
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

public sealed class FlatData
{
    public ActionTimeDatabase Actions;
    public StatusEffectDefinition SugarRush, SugarCrash, Full, AntiDepressant, SleepDeprivation;

    public static FlatData Load()
    {
        var actions = ScriptableObject.CreateInstance<ActionTimeDatabase>();
        actions.entries = new List<ActionTimeData>();
        foreach (var line in File.ReadAllLines(Path.Combine(Data.Folder, "actions.tsv")))
        {
            if (line.StartsWith("#") || line.Trim().Length == 0) continue;
            var f = line.Split('\t');
            actions.entries.Add(new ActionTimeData
            {
                id = f[0], timeCost = int.Parse(f[1], CultureInfo.InvariantCulture),
                baseChance = float.Parse(f[2], CultureInfo.InvariantCulture),
                decayPerUse = float.Parse(f[3], CultureInfo.InvariantCulture),
                usagePerUse = int.Parse(f[4], CultureInfo.InvariantCulture)
            });
        }
        var data = new FlatData { Actions = actions };
        data.SugarCrash = Effect("Sugar crash", StatusEffectLifetime.GameMinutes, 60, new StatusModifier(StatusParameter.MovementSpeed, 0.5f));
        data.SugarRush = Effect("Sugar rush", StatusEffectLifetime.GameMinutes, 30, new StatusModifier(StatusParameter.MovementSpeed, 1.5f));
        data.SugarRush.afterExpiryEffect = data.SugarCrash;
        data.Full = Effect("Full", StatusEffectLifetime.UntilEndOfDay, 0, new StatusModifier(StatusParameter.InteractionPower, 2f));
        data.AntiDepressant = Effect("Antidepressant", StatusEffectLifetime.GameMinutes, 720, new StatusModifier(StatusParameter.MaxHappyPoints, 2f));
        data.SleepDeprivation = Effect("Sleep deprived", StatusEffectLifetime.GameMinutes, 240, new StatusModifier(StatusParameter.SleepChanceMultiplier, 1.5f), new StatusModifier(StatusParameter.MovementSpeed, 0.8f));
        return data;
    }

    private static StatusEffectDefinition Effect(string title, StatusEffectLifetime lifetime, int minutes, params StatusModifier[] modifiers)
    {
        var effect = ScriptableObject.CreateInstance<StatusEffectDefinition>();
        effect.name = effect.title = title;
        effect.lifetime = lifetime;
        effect.durationMinutes = Mathf.Max(1, minutes);
        effect.modifiers = modifiers;
        return effect;
    }

    private static AnimationClip Clip(string name, float length, params (float time, string function, string argument)[] events)
    {
        var clip = new AnimationClip { name = name, length = length };
        var list = new List<AnimationEvent>();
        foreach (var (time, function, argument) in events)
            list.Add(new AnimationEvent { time = time, functionName = function, stringParameter = argument ?? "" });
        clip.events = list.ToArray();
        return clip;
    }

    private static AnimatorTransitionData On(string to, string trigger) => new AnimatorTransitionData
    {
        to = to, conditions = { (trigger, AnimatorConditionMode.If, 0f) }
    };
    private static AnimatorTransitionData When(string to, string parameter, bool value) => new AnimatorTransitionData
    {
        to = to, conditions = { (parameter, value ? AnimatorConditionMode.If : AnimatorConditionMode.IfNot, 0f) }
    };
    private static AnimatorTransitionData AtEnd(string to) => new AnimatorTransitionData { to = to, exitTime = 1f };

    /// <summary>
    /// Idle; Use (a fill of the target at 0.3 s); Throw (drop at 0.2 s); Eat (the item's own use,
    /// "Use" at 0.3 s and "Finish" at 0.8 s); Phone (hands the phone to the UI at 0.3 s);
    /// WakeUp.
    /// </summary>
    public static RuntimeAnimatorController PlayerController()
    {
        var controller = new RuntimeAnimatorController { name = "Player" };
        foreach (var trigger in new[] { "trUse", "trTrow", "trEat", "trWakeup" })
            controller.parameters.Add(new AnimatorControllerParameter { name = trigger, type = AnimatorControllerParameterType.Trigger });
        controller.parameters.Add(new AnimatorControllerParameter { name = "blPhone", type = AnimatorControllerParameterType.Bool });
        controller.parameters.Add(new AnimatorControllerParameter { name = "blPhoneCall", type = AnimatorControllerParameterType.Bool });
        controller.parameters.Add(new AnimatorControllerParameter { name = "HoldType", type = AnimatorControllerParameterType.Int });
        controller.parameters.Add(new AnimatorControllerParameter { name = "InteractionSpeed", type = AnimatorControllerParameterType.Float, defaultFloat = 1f });

        var layer = new AnimatorLayerData { name = "Base Layer" };
        var idle = new AnimatorStateData { name = "Idle", clip = Clip("Idle", 1f) };
        idle.clip.isLooping = true;
        var use = new AnimatorStateData { name = "Use", speedParameter = "InteractionSpeed", clip = Clip("Use", 0.5f, (0.3f, "AnimationUse", null)) };
        var drop = new AnimatorStateData { name = "Throw", speedParameter = "InteractionSpeed", clip = Clip("Throw", 0.4f, (0.2f, "AnimationDrop", null)) };
        var eat = new AnimatorStateData { name = "Eat", speedParameter = "InteractionSpeed", clip = Clip("Eat", 1f, (0.3f, "onAnimationEvent", "Use"), (0.8f, "onAnimationEvent", "Finish")) };
        eat.behaviours.Add(ScriptableObject.CreateInstance<SoloUseStateBehaviour>());
        var phone = new AnimatorStateData { name = "Phone", clip = Clip("Phone", 0.5f, (0.3f, "ActivateSmartPhoneUI", null)) };
        var wake = new AnimatorStateData { name = "WakeUp", clip = Clip("WakeUp", 1.5f) };
        idle.transitions.Add(On("Use", "trUse"));
        idle.transitions.Add(On("Throw", "trTrow"));
        idle.transitions.Add(On("Eat", "trEat"));
        idle.transitions.Add(When("Phone", "blPhone", true));
        layer.anyState.Add(On("WakeUp", "trWakeup"));
        use.transitions.Add(AtEnd("Idle"));
        drop.transitions.Add(AtEnd("Idle"));
        eat.transitions.Add(AtEnd("Idle"));
        phone.transitions.Add(When("Idle", "blPhone", false));
        wake.transitions.Add(AtEnd("Idle"));
        layer.states.AddRange(new[] { idle, use, drop, eat, phone, wake });
        controller.layers.Add(layer);
        return controller;
    }
}
