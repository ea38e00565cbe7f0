// Stand-in for the game's own types (Il2CppSLZ.*): the player rig and its parts, health, the avatar,
// the hit receivers of players and NPCs, attacks, guns and the puppet muscles. They hold what the
// game would hold; the hit receivers' ReceiveAttack and Avatar.LateUpdate are real, non-inlined
// methods so that Harmony can patch them, and their game-side work is done by the host.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow.Combat;
using UnityEngine;

namespace Il2CppSLZ.Marrow
{
    public class RigManager : MonoBehaviour
    {
        public Il2CppSLZ.VRMK.Avatar avatar;
        public Health health;
        public PhysicsRig physicsRig;
    }

    public class Health : MonoBehaviour
    {
        public float curr_Health = 100f;
        public float max_Health = 100f;
    }

    public class PhysicsRig : MonoBehaviour
    {
        public PhysTorso torso;
        public Hand leftHand;
        public Hand rightHand;
        public PhysLimb legLf;
        public PhysLimb legRt;
    }

    public class PhysTorso : MonoBehaviour
    {
        public Rigidbody rbNeck;
    }

    public class Hand : MonoBehaviour
    {
        public ConfigurableJoint _upperarmJoint;
        public ConfigurableJoint _forearmJoint;
        /// <summary>What the hand holds, if anything.</summary>
        public GameObject m_CurrentAttachedGO;
    }

    public class PhysLimb : MonoBehaviour
    {
        public Rigidbody rbUpper;
        public Rigidbody rbLower;
        public Rigidbody rbEnd;
    }

    public class PlayerDamageReceiver : MonoBehaviour
    {
        public enum BodyPart
        {
            Head, Neck, Torso, Hip,
            Arm_Upper_Left, Arm_Lower_Left, Hand_Left, Arm_Upper_Right, Arm_Lower_Right, Hand_Right,
            Leg_Upper_Left, Leg_Lower_Left, Foot_Left, Leg_Upper_Right, Leg_Lower_Right, Foot_Right
        }

        public BodyPart bodyPart;
        public Health health;

        /// <summary>The game applies the hit here; the host has already taken the health.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ReceiveAttack(Attack attack) { }
    }

    /// <summary>The hit receiver on NPC (and prop) colliders.</summary>
    public class ImpactProperties : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ReceiveAttack(Attack attack) { }
    }

    public class Gun : MonoBehaviour
    {
        public Transform firePointTransform;
    }
}

namespace Il2CppSLZ.Marrow.Combat
{
    public class Attack
    {
        public float damage;
        public Vector3 origin;
        public Vector3 normal;
        public Vector3 direction;
    }
}

namespace Il2CppSLZ.VRMK
{
    public class Avatar : MonoBehaviour
    {
        public Animator animator;
        public Il2CppReferenceArray<SkinnedMeshRenderer> headMeshes;

        /// <summary>The game's skinning pass; the stand-in has nothing to skin.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LateUpdate() { }
    }
}

namespace Il2CppSLZ.Marrow.PuppetMasta
{
    public class PuppetMaster : MonoBehaviour
    {
        public Animator targetAnimator;
        public readonly List<Muscle> muscles = new List<Muscle>();

        public Muscle GetMuscle(Transform target)
        {
            foreach (Muscle muscle in muscles) if (muscle.target == target) return muscle;
            return null;
        }

        public void SetMuscleWeights(HumanBodyBones humanBodyBone, float muscleWeight, float pinWeight, float mappingWeight, float muscleDamper)
        {
            Transform bone = targetAnimator != null ? targetAnimator.GetBoneTransform(humanBodyBone) : null;
            Muscle muscle = bone != null ? GetMuscle(bone) : null;
            if (muscle == null) return;
            muscle.props = new Muscle.Props { muscleWeight = muscleWeight, pinWeight = pinWeight, mappingWeight = mappingWeight, muscleDamper = muscleDamper };
        }
    }

    public class Muscle
    {
        public Transform target;
        public Props props;
        public State state;

        public struct Props
        {
            public float muscleWeight;
            public float pinWeight;
            public float mappingWeight;
            public float muscleDamper;
        }

        public struct State
        {
            public float muscleWeightMlp;
            public float pinWeightMlp;
        }
    }
}

namespace Il2CppSLZ.AI
{
    /// <summary>An NPC's brain, with its health.</summary>
    public class AIBrain : MonoBehaviour
    {
        public float curr_Health = 100f;
        public float max_Health = 100f;
        public bool isDead => curr_Health <= 0f;
    }
}

// Namespaces that the mod imports but takes nothing from.
namespace Il2CppSLZ.Rig { internal sealed class Placeholder { } }
namespace Il2CppSLZ.Marrow.VRMK { internal sealed class Placeholder { } }
namespace Il2CppSLZ.Marrow.Pool { internal sealed class Placeholder { } }
namespace Il2CppSLZ.Marrow.Utilities { internal sealed class Placeholder { } }
namespace Il2CppSLZ.Marrow.Data { internal sealed class Placeholder { } }
namespace Il2CppSLZ.Marrow.VFX { internal sealed class Placeholder { } }
namespace Il2CppSLZ.VFX { internal sealed class Placeholder { } }
