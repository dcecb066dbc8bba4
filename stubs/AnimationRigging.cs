// Stand-in for Unity's Animation Rigging package (UnityEngine.Animations.Rigging): Rig, RigBuilder, ChainIKConstraint.
namespace UnityEngine.Animations.Rigging
{
    public class Rig : MonoBehaviour
    {
        private float _weight = 1f;

        public float weight
        {
            get => _weight;
            set => _weight = Mathf.Clamp01(value);
        }
    }

    /// <summary>
    /// Empty here; the package's RigBuilder builds and evaluates the Animator's rig layers.
    /// </summary>
    public class RigBuilder : MonoBehaviour
    {
    }

    public class ChainIKConstraint : MonoBehaviour
    {
        private float _weight = 1f;

        public float weight
        {
            get => _weight;
            set => _weight = Mathf.Clamp01(value);
        }
    }
}
