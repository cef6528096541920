/*
 * Meal contract: a readiness flag, plus consuming with an action id and chance multiplier.
 */
using PrimeTween;
using UnityEngine;
using UnityEngine.Audio;

public interface IMealConsumable { bool CanConsumeMeal { get; } bool ConsumeMeal(string timeActionId, float chanceMultiplier); }
