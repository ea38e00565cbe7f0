using System;
using System.Collections.Generic;
using System.Reflection;
using BoneLib;
using HarmonyLib;
using Il2CppSLZ.AI;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Combat;
using MelonLoader;
using UnityEngine;

namespace Ralnoza
{
    /// <summary>
    /// Blood that the local player's blows leave on the punching hand or the held item, and the kill
    /// cue for an NPC that such a blow left dead.
    /// </summary>
    internal static class BloodTransfer
    {
        private static readonly Harmony _harmony = new Harmony("com.ralnoza.bloodtransfer");
        /// <summary>Oldest first, so trimming removes from the front.</summary>
        private static readonly List<ImpactMark> Marks = new();
        /// <summary>Instance ids of NPCs whose kill cue has played.</summary>
        private static readonly HashSet<int> ConfirmedNpcKills = new();
        private static bool _loggedHitFailure;

        private sealed class ImpactMark
        {
            public GameObject Mark;
            public Transform Parent;
            public float CreatedAt;
        }

        /// <summary>Patches the NPC hit receiver. Throws when the game method is missing.</summary>
        public static void Install()
        {
            MethodInfo original = typeof(ImpactProperties).GetMethod("ReceiveAttack");
            MethodInfo postfix = typeof(BloodTransfer).GetMethod(nameof(NpcReceiveAttackPostfix),
                BindingFlags.Static | BindingFlags.NonPublic);
            if (original == null || postfix == null) throw new InvalidOperationException("BONELAB NPC hit receiver was not found.");
            _harmony.Patch(original, postfix: new HarmonyMethod(postfix));
        }

        private static void NpcReceiveAttackPostfix(ImpactProperties __instance, Attack attack)
        {
            // Exceptions stay here so the game's hit call is never disturbed.
            try
            {
                if (!RalnozaMod.Enabled || __instance == null || attack == null) return;
                AIBrain brain = __instance.GetComponentInParent<AIBrain>();
                if (brain == null) return;
                Transform striker = FindStriker(attack.origin, out Vector3 contact);
                if (striker == null) return;
                AddImpactBlood(striker, contact, attack);
                // A blow of the local player that leaves the NPC dead plays the cue once for that NPC.
                if (brain.isDead && ConfirmedNpcKills.Add(brain.GetInstanceID())) AudioFeedback.EmitKill(attack.origin);
            }
            catch (Exception ex)
            {
                if (_loggedHitFailure) return;
                _loggedHitFailure = true;
                MelonLogger.Warning("Impact blood skipped an NPC hit: " + ex.Message);
            }
        }

        /// <summary>A hit that the local player landed on another Fusion player.</summary>
        public static void OnPlayerImpact(Attack attack)
        {
            if (attack == null) return;
            Transform striker = FindStriker(attack.origin, out Vector3 contact);
            if (striker != null) AddImpactBlood(striker, contact, attack);
        }

        /// <summary>
        /// The local hand or held item nearest the hit, measured from its point nearest the hit, when
        /// that point lies within ImpactBloodRange; otherwise null.
        /// </summary>
        private static Transform FindStriker(Vector3 hitPoint, out Vector3 contact)
        {
            contact = hitPoint;
            Transform nearest = null;
            float nearestDistance = RalnozaMod.ImpactBloodRange;
            foreach (Hand hand in new[] { Player.LeftHand, Player.RightHand })
            {
                if (hand == null) continue;
                GameObject held = Player.GetObjectInHand(hand);
                foreach (Transform candidate in new[] { hand.transform, held != null ? held.transform : null })
                {
                    if (candidate == null) continue;
                    Collider collider = candidate.GetComponentInChildren<Collider>();
                    Vector3 point = collider != null ? collider.ClosestPoint(hitPoint) : candidate.position;
                    float distance = (point - hitPoint).magnitude;
                    if (distance > nearestDistance) continue;
                    nearestDistance = distance;
                    nearest = candidate;
                    contact = point;
                }
            }
            return nearest;
        }

        private static void AddImpactBlood(Transform striker, Vector3 contact, Attack attack)
        {
            if (!RalnozaMod.ImpactBloodEnabled || attack.damage < RalnozaMod.ImpactBloodMinimumDamage) return;
            Material material = DamageHooks.GetMarkMaterial();
            if (material == null) return;

            // The mark faces the hit: from the contact toward the attack origin, else against the
            // attack direction, else up.
            Vector3 normal = attack.origin - contact;
            if (normal.sqrMagnitude < 0.0001f) normal = -attack.direction;
            normal = normal.sqrMagnitude > 0.0001f ? normal.normalized : Vector3.up;

            while (Marks.Count >= RalnozaMod.MaximumImpactBloodMarks) RemoveMark(0);

            GameObject mark = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            mark.name = "Ralnoza_ImpactBloodMark";
            Collider markCollider = mark.GetComponent<Collider>();
            if (markCollider != null) UnityEngine.Object.Destroy(markCollider);
            mark.transform.SetParent(striker, true);
            mark.transform.SetPositionAndRotation(contact + normal * 0.002f, Quaternion.LookRotation(normal));
            // The size is in world units whatever the scale of the hand or item.
            float size = RalnozaMod.ImpactBloodMarkSize;
            mark.transform.localScale = BloodMarkScale.ToLocalScale(mark.transform, size, size);
            Renderer renderer = mark.GetComponent<Renderer>();
            if (renderer != null)
            {
                renderer.sharedMaterial = material;
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                renderer.receiveShadows = false;
            }
            Marks.Add(new ImpactMark { Mark = mark, Parent = striker, CreatedAt = Time.time });
        }

        /// <summary>Removes marks past their lifetime, or whose hand or item is gone.</summary>
        public static void Tick()
        {
            float lifetime = RalnozaMod.ImpactBloodLifetime;
            for (int i = Marks.Count - 1; i >= 0; i--)
            {
                ImpactMark mark = Marks[i];
                if (mark.Mark == null || mark.Parent == null || Time.time - mark.CreatedAt >= lifetime) RemoveMark(i);
            }
        }

        public static void Clear()
        {
            for (int i = Marks.Count - 1; i >= 0; i--) RemoveMark(i);
        }

        public static void ClearKillTracking() => ConfirmedNpcKills.Clear();

        private static void RemoveMark(int index)
        {
            if (Marks[index].Mark != null) UnityEngine.Object.Destroy(Marks[index].Mark);
            Marks.RemoveAt(index);
        }
    }
}
