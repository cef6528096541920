/*
 * Forwards a knock animation event to the assigned encounter.
 */
using UnityEngine;

public sealed class SullivanAnimationEvents : MonoBehaviour
{
    [SerializeField] SullivanNeighborEvent encounter;
    public void Knock() { encounter?.PlayKnock(); }
}
