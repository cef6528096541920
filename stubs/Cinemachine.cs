// Stand-in for the Cinemachine package (Unity.Cinemachine): virtual cameras keep their priority
// and follow target, the brain keeps its default blend, impulses are recorded. Nothing is rendered.
using UnityEngine;

namespace Unity.Cinemachine
{
    public struct CinemachineBlendDefinition
    {
        public enum Styles { Cut, EaseInOut, EaseIn, EaseOut, HardIn, HardOut, Linear, Custom }
        public CinemachineBlendDefinition(Styles style, float time) { Style = style; Time = time; }
        public Styles Style;
        public float Time;
    }

    public class CinemachineBrain : MonoBehaviour
    {
        public CinemachineBlendDefinition DefaultBlend = new CinemachineBlendDefinition(CinemachineBlendDefinition.Styles.EaseInOut, 2f);
    }

    public struct PrioritySettings
    {
        public bool Enabled;
        public int Value;
        public static implicit operator int(PrioritySettings p) => p.Value;
        public static implicit operator PrioritySettings(int v) => new PrioritySettings { Enabled = true, Value = v };
    }

    public struct LensSettings
    {
        public float FieldOfView;
        public float OrthographicSize;
        public float NearClipPlane;
        public float FarClipPlane;
    }

    public class CinemachineCamera : MonoBehaviour
    {
        public LensSettings Lens = new LensSettings { FieldOfView = 60f, OrthographicSize = 5f, NearClipPlane = 0.1f, FarClipPlane = 1000f };
        public PrioritySettings Priority;
        public Transform LookAt;
    }

    public class CinemachineImpulseSource : MonoBehaviour
    {
        public int Generated { get; private set; }
        public void GenerateImpulse() => Generated++;
        public void GenerateImpulse(float force) => Generated++;
    }
}
