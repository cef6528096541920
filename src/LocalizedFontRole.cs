/*
 * Five font roles: UI, menu, paper, computer and computer heading.
 */
using TMPro;
using UnityEngine;
using UnityEngine.Localization.Settings;
using UnityEngine.ResourceManagement.AsyncOperations;

public enum LocalizedFontRole { UI, Menu, Paper, Computer, ComputerHeading }
