/*
 * Replacement item kinds: none, guitar, dumbbells or broom, with None zero.
 */
using PrimeTween;
using UnityEngine;

public enum ReplacementItemKind
{
    None,
    Guitar,
    Dumbbells,
    Broom
}
