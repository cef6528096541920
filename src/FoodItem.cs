/*
 * Tags a scene object with its ingredient and food type.
 */
using UnityEngine;

public class FoodItem : MonoBehaviour
{
    public IngredientType ingredient;
    public FoodType foodType;
}
