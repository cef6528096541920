/*
 * Keeps one icon per status effect definition in sync with the manager's active list. On enable it
 * subscribes and builds the icons without animation; later Changed events refresh them with
 * animation. Icons whose definition is no longer active are hidden and leave the dictionary when
 * their hide finishes. Disabling unsubscribes and destroys all icons at once.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class StatusEffectsBarUI : MonoBehaviour
{
    [SerializeField] private StatusEffectManager manager;
    [SerializeField] private Transform container;
    [SerializeField] private StatusEffectIconUI iconPrefab;
    private readonly Dictionary<StatusEffectDefinition, StatusEffectIconUI> _icons = new Dictionary<StatusEffectDefinition, StatusEffectIconUI>();

    private void OnEnable()
    {
        if (manager == null) return;
        manager.Changed += OnChanged;
        RefreshIcons(false);
    }

    private void OnChanged() => RefreshIcons(true);

    private void RefreshIcons(bool animate)
    {
        if (iconPrefab == null || container == null) return;

        foreach (var effect in manager.State.Active)
        {
            if (effect.Definition == null) continue;
            // The null check also catches icons Unity has destroyed while their entry is still in
            // the dictionary.
            if (!_icons.TryGetValue(effect.Definition, out var icon) || icon == null)
            {
                icon = Instantiate(iconPrefab, container);
                _icons[effect.Definition] = icon;
                icon.gameObject.SetActive(true);
            }
            icon.Display(effect, animate);
        }

        foreach (var pair in _icons)
        {
            // Icons already hiding are skipped so their hide is not restarted.
            if (manager.State.Contains(pair.Key) || pair.Value == null || pair.Value.IsHiding) continue;
            var definition = pair.Key;
            // The entry is removed later, from the hide callback, so the dictionary is not changed
            // during this enumeration.
            pair.Value.Hide(() => _icons.Remove(definition));
        }
    }

    private void OnDisable()
    {
        if (manager != null) manager.Changed -= OnChanged;
        foreach (var icon in _icons.Values)
        {
            if (icon == null) continue;
            // Deactivating first hides the icon and runs its OnDisable cleanup at once, because
            // Destroy only takes effect later.
            icon.gameObject.SetActive(false);
            Destroy(icon.gameObject);
        }
        _icons.Clear();
    }
}
