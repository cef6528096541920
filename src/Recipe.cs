using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// One row of the cooking database: the ingredients a station turns into the result prefab.
/// </summary>
[Serializable]
public class Recipe
{
    public GameObject result;
    public StationType stations;
    public List<IngredientType> ingredient = new List<IngredientType>();
}
