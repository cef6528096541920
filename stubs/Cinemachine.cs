// Stand-in for the Cinemachine package (Unity.Cinemachine): virtual cameras keep their lens,
// the brain keeps its default blend; impulses do nothing. Nothing is rendered.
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

    public struct LensSettings
    {
        public float FieldOfView;
    }

    public class CinemachineCamera : MonoBehaviour
    {
        public LensSettings Lens = new LensSettings { FieldOfView = 60f };
    }

    public class CinemachineImpulseSource : MonoBehaviour
    {
        public void GenerateImpulse(float force) { }
    }
}
