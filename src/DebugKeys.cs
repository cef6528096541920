/*
 * Debug hotkeys checked every frame: Space calls two GameManager actions in one frame, Z shows the
 * daily report, and X appends a new delivery order of five copies of the item assigned in the
 * Inspector to SceneVariables.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

public class DebugKeys : MonoBehaviour
{
    [SerializeField] private GameObject itemForShop;
    
    void Update()
    {
        if (Keyboard.current.spaceKey.wasPressedThisFrame)
        {
            GameManager.Instance.TryGetHappyById("EatSandwich", 1f, 1f);
            GameManager.Instance.SpendTime("WallPainting", 0f, 1f);
        }

        if (Keyboard.current.zKey.wasPressedThisFrame)
        {
            GameManager.Instance.ShowDailyReport();
        }

        if (Keyboard.current.xKey.wasPressedThisFrame)
        {
            Debug.Log("Added Delivery Sandwich");
            AddShopsDeliver();
        }
    }

    private void AddShopsDeliver()
    {
        // Appends a new order list, then puts five references to the same item into that order.
        SceneVariables.Instance.deliveryOrder.Add(new List<GameObject>());
        for (int i = 0; i < 5; i++)
        {
            // Count - 1 always points at the list added just above, so earlier orders are left
            // untouched.
            SceneVariables.Instance.deliveryOrder[SceneVariables.Instance.deliveryOrder.Count - 1].Add(itemForShop);
        }
    }
}
