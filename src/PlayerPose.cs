/*
 * Five player poses: standing, lying, busy, carrying and bed roll.
 */
using PrimeTween;
using UnityEngine;

public enum PlayerPose { Standing, Lying, Busy, Carrying, BedRoll }
