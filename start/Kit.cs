// Small builders for the scenes: objects, UI rows and wiring, set the way a scene file would.
using System;
using StandIn;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.Localization.Components;
using UnityEngine.UI;
using Object = UnityEngine.Object;

public static class Kit
{
    public static GameObject Go(string name, Transform parent = null, Vector3 position = default)
    {
        var go = new GameObject(name);
        if (parent != null) go.transform.SetParent(parent, false);
        go.transform.localPosition = position;
        return go;
    }

    /// <summary>A prefab placed in the scene, under its own name as the editor places it.</summary>
    public static GameObject Instantiate(GameObject prefab, Vector3 position)
    {
        var go = Object.Instantiate(prefab, position, Quaternion.identity);
        go.name = prefab.name;
        return go;
    }

    public static RectTransform Rect(string name, Transform parent)
    {
        var rect = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
        rect.SetParent(parent, false);
        return rect;
    }

    public static RectTransform Stretch(RectTransform rect)
    {
        rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one; rect.offsetMin = rect.offsetMax = Vector2.zero;
        return rect;
    }

    public static Canvas Canvas(string name)
    {
        var rect = Rect(name, null);
        rect.sizeDelta = new Vector2(1920, 1080);
        rect.gameObject.AddComponent<CanvasScaler>();
        rect.gameObject.AddComponent<GraphicRaycaster>();
        return rect.gameObject.AddComponent<Canvas>();
    }

    public static CanvasGroup Group(string name, Transform parent)
    {
        var rect = Stretch(Rect(name, parent));
        return rect.gameObject.AddComponent<CanvasGroup>();
    }

    /// <summary>A text; with a key it is localized by a LocalizeStringEvent, as authored labels are.</summary>
    public static TextMeshProUGUI Text(Transform parent, string name, string key = null, string text = "")
    {
        var rect = Stretch(Rect(name, parent));
        var label = rect.gameObject.AddComponent<TextMeshProUGUI>();
        label.text = text;
        if (key != null)
        {
            var localize = rect.gameObject.AddComponent<LocalizeStringEvent>();
            localize.StringReference.TableReference = "UI";
            localize.StringReference.TableEntryReference = key;
            localize.OnUpdateString.AddPersistentListener(label, "set_text");
        }
        return label;
    }

    /// <summary>A button with a localized label whose click calls a method on a scene object.</summary>
    public static Button Button(Transform parent, string name, string key, Object target = null, string method = null)
    {
        var rect = Rect(name, parent);
        rect.sizeDelta = new Vector2(480, 66);
        rect.gameObject.AddComponent<Image>();
        var button = rect.gameObject.AddComponent<Button>();
        button.targetGraphic = rect.GetComponent<Image>();
        Text(rect, "Label", key);
        if (target != null) button.onClick.AddPersistentListener(target, method);
        return button;
    }

    /// <summary>The settings page of a menu: the volume row with its slider, the language row and
    /// Back (which calls the menu's Back).</summary>
    public static (RectTransform page, Slider volume) SettingsPage(Transform parent, Object menu)
    {
        var page = Rect("SettingsPage", parent);
        var volumeRow = Rect("Volume", page);
        Text(volumeRow, "Label", "settings.volume");
        var volume = Rect("MasterVolume", volumeRow).gameObject.AddComponent<Slider>();
        var language = Rect("Language", page).gameObject.AddComponent<LanguageSelector>();
        language.Set("label", Text(language.transform, "Label"));
        Button(page, "Back", "menu.back", menu, "Back");
        return (page, volume);
    }

    /// <summary>The event system with the UI input module; its actions are Unity's default UI
    /// actions (Cancel on Escape and B, Submit on Enter and A).</summary>
    public static InputSystemUIInputModule EventSystem()
    {
        var go = Go("EventSystem");
        go.AddComponent<EventSystem>();
        var module = go.AddComponent<InputSystemUIInputModule>();
        var asset = ScriptableObject.CreateInstance<InputActionAsset>();
        asset.name = "DefaultInputActions";
        var ui = asset.AddActionMap("UI");
        var cancel = ui.AddAction("Cancel", InputActionType.Button);
        cancel.AddBinding("<Keyboard>/escape"); cancel.AddBinding("<Gamepad>/buttonEast");
        var submit = ui.AddAction("Submit", InputActionType.Button);
        submit.AddBinding("<Keyboard>/enter"); submit.AddBinding("<Gamepad>/buttonSouth");
        module.actionsAsset = asset;
        module.cancel = InputActionReference.Create(cancel);
        module.submit = InputActionReference.Create(submit);
        return module;
    }
}
