using BoneLib;
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace Ralnoza;

internal static class AimAssist
{
    /// <summary>
    /// True when one of the local player's hands holds the gun, or holds an object that the gun is
    /// part of or that is part of the gun.
    /// </summary>
    internal static bool IsHeldByLocalPlayer(Gun gun)
    {
        if (gun == null) return false;
        return IsHeldBy(Player.LeftHand, gun) || IsHeldBy(Player.RightHand, gun);
    }

    private static bool IsHeldBy(Hand hand, Gun gun)
    {
        if (hand == null) return false;
        GameObject held = Player.GetObjectInHand(hand);
        return held != null && (gun.transform.IsChildOf(held.transform) || held.transform.IsChildOf(gun.transform));
    }
}
