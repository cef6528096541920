// Stand-in for the Universal Render Pipeline types the game touches (post-processing volumes and
// decal projectors): value holders; nothing is rendered.
namespace UnityEngine.Rendering
{
    public class VolumeProfile : ScriptableObject { }
    public class Volume : MonoBehaviour
    {
        public float weight = 1f;
        public float priority;
        public VolumeProfile profile;
    }
}

namespace UnityEngine.Rendering.Universal
{
    public class DecalProjector : MonoBehaviour
    {
        public Material material;
        public Vector3 size = Vector3.one;
        public Vector3 pivot;
        public Vector2 uvScale = Vector2.one;
        public Vector2 uvBias;
    }
}
