/// <summary>
/// Reasons sleep ends: naturally, by alarm, or by noise; Natural is zero.
/// </summary>
public enum SleepWakeReason { Natural, Alarm, Noise }
