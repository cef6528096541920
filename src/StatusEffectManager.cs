/*
 * Eight status parameters, and two lifetimes: until the end of day, or measured in game minutes.
 */
using UnityEngine;

public enum StatusParameter { MovementSpeed, InteractionAnimationSpeed, InteractionPower, MaxHappyPoints, HappinessSuccessChance, HappinessGoldChance, HappinessWheelCount, SleepChanceMultiplier }
public enum StatusEffectLifetime { UntilEndOfDay, GameMinutes }
