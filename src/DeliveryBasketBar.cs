/*
 * Shows a delivery basket's money total, its selection highlight and a row of slots. Show reveals
 * as many slot backgrounds as the capacity and fills as many of them as there are basket items.
 * The Unity editor calls Reset when the component is added or reset, which wires the fields by
 * looking up fixed child names.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class DeliveryBasketBar : MonoBehaviour
{
    [SerializeField] private TMP_Text total;
    [SerializeField] private GameObject selection;
    [Tooltip("Empty slot backgrounds, in display order.")]
    [SerializeField] private GameObject[] slots;
    [Tooltip("Filled child images for those slots, in the same order.")]
    [SerializeField] private GameObject[] fills;

    public Transform TotalTarget => total != null ? total.transform : null;

    /// <summary>
    /// For capacity 3 and a basket of 5 items, slots 0–2 and fills 0–2 are shown and any later
    /// entries are hidden; null entries are skipped.
    /// </summary>
    public void Show(DeliveryShopState state, int capacity, bool selected)
    {
        if (total != null)
            total.text = DeliveryProductView.FormatMoney(state.Total);
        if (selection != null)
            selection.SetActive(selected);
        if (slots != null)
            for (int i = 0; i < slots.Length; i++)
                if (slots[i] != null)
                    slots[i].SetActive(i < capacity);
        if (fills != null)
            for (int i = 0; i < fills.Length; i++)
                if (fills[i] != null)
                    fills[i].SetActive(i < capacity && i < state.Basket.Count);
    }

    private void Reset()
    {
        total = transform.Find("Coin_Image/Money")?.GetComponent<TMP_Text>();
        selection = transform.Find("Basket_Chousen")?.gameObject;
        // Without this child the arrays keep their current values; slots with no child keep a null
        // fill.
        Transform found = transform.Find("Basket_Slots");
        if (found == null)
            return;
        slots = new GameObject[found.childCount];
        fills = new GameObject[found.childCount];
        for (int i = 0; i < found.childCount; i++)
        {
            Transform slot = found.GetChild(i);
            slots[i] = slot.gameObject;
            if (slot.childCount > 0)
                fills[i] = slot.GetChild(0).gameObject;
        }
    }
}
