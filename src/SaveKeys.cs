using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// Stable names for scene objects in morning saves: the hierarchy path from the scene root, with
/// "[n]" after a name that siblings share (n counts from 0 among those siblings).
/// </summary>
public static class SaveKeys
{
    public static string For(Component component)
    {
        string key = Path(component.transform) + "#" + component.GetType().Name;
        var same = component.GetComponents(component.GetType());
        if (same.Length < 2) return key;
        return key + "[" + System.Array.IndexOf(same, component) + "]";
    }

    public static string For(Transform transform) => Path(transform);

    public static string Path(Transform transform)
    {
        string segment = Segment(transform);
        return transform.parent == null ? segment : Path(transform.parent) + "/" + segment;
    }

    private static string Segment(Transform transform)
    {
        string name = transform.name;
        int index = 0, count = 0;
        if (transform.parent == null)
        {
            foreach (GameObject root in transform.gameObject.scene.GetRootGameObjects())
            {
                if (root.name != name) continue;
                if (root.transform == transform) index = count;
                count++;
            }
        }
        else
        {
            foreach (Transform sibling in transform.parent)
            {
                if (sibling.name != name) continue;
                if (sibling == transform) index = count;
                count++;
            }
        }
        return count > 1 ? name + "[" + index + "]" : name;
    }

    /// <summary>
    /// The transform at a saved path in the scene, or null.
    /// </summary>
    public static Transform Find(string path, Scene scene)
    {
        if (string.IsNullOrEmpty(path) || !scene.IsValid()) return null;
        string[] parts = path.Split('/');
        Transform current = null;
        foreach (GameObject root in scene.GetRootGameObjects())
            if (Segment(root.transform) == parts[0]) { current = root.transform; break; }
        for (int i = 1; i < parts.Length && current != null; i++)
        {
            Transform next = null;
            foreach (Transform child in current)
                if (Segment(child) == parts[i]) { next = child; break; }
            current = next;
        }
        return current;
    }
}
