/*
 * Pushes the local player's physics-rig neck body backward when a gun held by the local player
 * fires, if the feature is on and the impulse is positive. A failure is logged once and then stays
 * silent.
 */
using BoneLib;
using MelonLoader;
using UnityEngine;

namespace Ralnoza;

internal static class BodyRecoil
{
    private static bool _reportedFailure;

    public static void OnPostFireGun(Il2CppSLZ.Marrow.Gun gun)
    {
        if (!RalnozaMod.BodyRecoilEnabled || RalnozaMod.BodyRecoilImpulse <= 0f)
        {
            return;
        }

        try
        {
            if (gun == null || !AimAssist.IsHeldByLocalPlayer(gun))
            {
                return;
            }

            Transform muzzle = gun.firePointTransform;
            var rig = Player.RigManager;
            Rigidbody chest = rig != null && rig.physicsRig != null && rig.physicsRig.torso != null ? rig.physicsRig.torso.rbNeck : null;
            if (muzzle == null || chest == null || chest.isKinematic)
            {
                return;
            }

            // The push goes opposite the muzzle's facing and is normalized, so its size comes only
            // from BodyRecoilImpulse, applied as an instantaneous impulse.
            var direction = -muzzle.forward;
            if (direction.sqrMagnitude < 0.0001f)
            {
                return;
            }

            chest.AddForce(direction.normalized * RalnozaMod.BodyRecoilImpulse, ForceMode.Impulse);
        }
        catch (System.Exception exception)
        {
            if (_reportedFailure)
            {
                return;
            }

            // Set before logging so failures on later shots stay quiet.
            _reportedFailure = true;
            MelonLogger.Warning("Body recoil could not be applied to the local physics rig: " + exception.Message);
        }
    }
}
