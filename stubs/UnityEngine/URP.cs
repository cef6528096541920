// Stand-in for the Universal Render Pipeline types the game touches (post-processing volumes and
// decal projectors): value holders; nothing is rendered.
namespace UnityEngine.Rendering
{
    public class VolumeProfile : ScriptableObject { }
    public class Volume : MonoBehaviour
    {
        public float weight = 1f;
    }
}

namespace UnityEngine.Rendering.Universal
{
    public class DecalProjector : MonoBehaviour
    {
        public Material material;
    }
}
