/*
 * Asks the owning settings UI to reveal this row's RectTransform whenever the EventSystem selects
 * it; nothing happens before Initialize.
 */
using UnityEngine;
using UnityEngine.EventSystems;

public sealed class ControlsBindingRowSelection : MonoBehaviour, ISelectHandler
{
    private ControlsSettingsUI _owner;

    public void Initialize(ControlsSettingsUI owner)
    {
        _owner = owner;
    }

    public void OnSelect(BaseEventData eventData)
    {
        _owner?.Reveal((RectTransform)transform);
    }
}
