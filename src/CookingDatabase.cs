/*
 * Editor-created asset holding a serialized list of Recipe entries.
 */
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu]
public class CookingDatabase : ScriptableObject
{
    public List<Recipe> recipes;
}
