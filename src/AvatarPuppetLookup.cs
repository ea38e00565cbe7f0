/*
 * Finds the PuppetMaster that belongs to the local player's rig. Candidates come from the rig,
 * then its physics rig, then every PuppetMaster in the scene, and each is added only once. The
 * first pass returns a candidate whose animator shares a transform hierarchy with the rig. Failing
 * that, it takes the candidate whose head bone is nearest the player's head, if within 1.5 units.
 * Otherwise it takes a candidate parented under the rig, or returns null.
 */
using BoneLib;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.PuppetMasta;
using UnityEngine;

namespace Ralnoza;

internal static class AvatarPuppetLookup
{
    // Try the rig directly and sweep its descendants before resorting to the scene.
    internal static PuppetMaster FindLocalPuppet(RigManager rig)
    {
        // List order matters: rig-owned candidates come before scene-wide ones, so the hierarchy
        // checks below, which return on the first hit, see them first.
        var candidates = new System.Collections.Generic.List<PuppetMaster>();
        AddPuppetCandidates(rig, candidates);
        if (rig.physicsRig != null)
        {
            AddPuppetCandidates(rig.physicsRig, candidates);
        }

        // Scene search fallback.
        foreach (PuppetMaster puppet in Object.FindObjectsOfType<PuppetMaster>())
        {
            if (puppet != null && !candidates.Contains(puppet))
            {
                candidates.Add(puppet);
            }
        }

        // Match the local rig, not the first avatar that happens to be in the scene.
        PuppetMaster nearest = null;
        float nearestSqr = float.MaxValue;
        Transform head = Player.Head;
        foreach (PuppetMaster puppet in candidates)
        {
            if (puppet == null)
            {
                continue;
            }

            Animator animator = puppet.targetAnimator;
            // Parenting in either direction counts, so an animator above or below the rig
            // transform, or on it, is accepted at once.
            if (animator != null && (animator.transform == rig.transform || animator.transform.IsChildOf(rig.transform) || rig.transform.IsChildOf(animator.transform)))
            {
                return puppet;
            }
            if (animator == null || head == null)
            {
                continue;
            }

            Transform avatarHead = null;
            try { avatarHead = animator.GetBoneTransform(HumanBodyBones.Head); } catch { }
            if (avatarHead == null)
            {
                continue;
            }
            // Squared distance avoids a square root and is compared with 1.5 squared (2.25) below,
            // so a head 1.2 units away (1.44) qualifies.
            float distanceSqr = (avatarHead.position - head.position).sqrMagnitude;
            if (distanceSqr < nearestSqr)
            {
                nearest = puppet;
                nearestSqr = distanceSqr;
            }
        }
        if (nearest != null && nearestSqr <= 1.5f * 1.5f)
        {
            return nearest;
        }

        foreach (PuppetMaster puppet in candidates)
        {
            if (puppet != null && (puppet.transform == rig.transform || puppet.transform.IsChildOf(rig.transform)))
            {
                return puppet;
            }
        }

        return null;
    }

    private static void AddPuppetCandidates(UnityEngine.Component root, System.Collections.Generic.List<PuppetMaster> candidates)
    {
        if (root == null || candidates == null)
        {
            return;
        }

        // Lookup failures are swallowed so one bad root does not stop the remaining searches.
        try
        {
            foreach (PuppetMaster puppet in root.GetComponentsInChildren<PuppetMaster>(true))
            {
                if (puppet != null && !candidates.Contains(puppet))
                {
                    candidates.Add(puppet);
                }
            }
        }
        catch { }
    }
}
