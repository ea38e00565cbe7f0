using Il2CppSLZ.Marrow;
#if BONELAB || BONELAB_ALPHA
using Il2CppSLZ.VRMK;
#else
using Il2CppSLZ.Marrow.VRMK;
#endif
using MelonLoader;
using UnityEngine;
using Il2CppInterop.Runtime.Attributes;
using Il2CppInterop.Runtime.Injection;
using HarmonyLib;
using Il2CppSLZ.Rig;


namespace Ralnoza
{
    internal static class BloodMarkScale
    {
        public static Vector3 ToLocalScale(Transform mark, float worldWidth, float worldHeight)
        {
            Transform parent = mark != null ? mark.parent : null;
            if (parent == null) return new Vector3(worldWidth, worldHeight, 1f);

            Vector3 localX = mark.localRotation * Vector3.right;
            Vector3 localY = mark.localRotation * Vector3.up;
            float parentX = parent.TransformVector(localX).magnitude;
            float parentY = parent.TransformVector(localY).magnitude;
            return new Vector3(
                worldWidth / Mathf.Max(0.0001f, parentX),
                worldHeight / Mathf.Max(0.0001f, parentY),
                1f
            );
        }

        public static Vector3 ToLocal3DScale(Transform child, Vector3 worldScale)
        {
            Transform parent = child != null ? child.parent : null;
            if (parent == null) return worldScale;

            Quaternion localRot = child.localRotation;
            float parentX = parent.TransformVector(localRot * Vector3.right).magnitude;
            float parentY = parent.TransformVector(localRot * Vector3.up).magnitude;
            float parentZ = parent.TransformVector(localRot * Vector3.forward).magnitude;
            return new Vector3(
                worldScale.x / Mathf.Max(0.0001f, parentX),
                worldScale.y / Mathf.Max(0.0001f, parentY),
                worldScale.z / Mathf.Max(0.0001f, parentZ)
            );
        }

        public static Vector3 LocalOffsetForWorldDistance(Transform parent, Vector3 localDirection, float worldDistance)
        {
            var dir = localDirection.sqrMagnitude > 0.0001f ? localDirection.normalized : Vector3.forward;
            float mag = parent != null ? parent.TransformVector(dir).magnitude : 1f;
            return dir * (worldDistance / Mathf.Max(0.0001f, mag));
        }
    }
}
