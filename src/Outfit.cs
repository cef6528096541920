using UnityEngine;

/// <summary>
/// Pairs a named outfit with the body and head objects it uses.
/// </summary>
[System.Serializable]
public class Outfit
{
    public string outfitName;
    public GameObject bodyObj;   // child GameObject with that body SMR
    public GameObject headObj;
}
