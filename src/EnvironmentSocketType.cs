/*
 * Enumerates five environment socket kinds: door, neighbor wall, window, radio, other.
 */
using PrimeTween;
using UnityEngine;
using UnityEngine.SceneManagement;

public enum EnvironmentSocketType { Door, NeighborWall, Window, Radio, Other }
