using HarmonyLib;
using UnityEngine;

namespace JPOGGenesis;

/// <summary>
/// When a feiopar on the Genesis moon climbs or leaps onto a coconut palm or a tall palm, this moves
/// its climb and its cling position next to the trunk, on the side its cling rotation faces, at a
/// height kept between the tree's base and a little below the top of the tree's trigger.
/// </summary>
[HarmonyPatch]
internal static class FeioparTreePerches
{
    /// <summary>How far below the top of the tree's trigger the perch sits at most, before the puma's scale.</summary>
    private const float PawHeightWithClearance = 5.75f;

    /// <summary>How far past the trunk's own surface the hang's pivot sits, before the puma's scale.</summary>
    private const float PawReach = 1.35f;

    /// <summary>The trunk's radius in the tree's local space.</summary>
    private const float UpperTrunkRadius = 0.24f;

    /// <summary>
    /// The coconut palm's trunk center in its local space; a tall palm's trunk stands on its origin.
    /// </summary>
    private static readonly Vector3 CoconutUpperTrunkCenter = new(0.43f, 0f, 0.06f);

    /// <summary>Moves the climb's top and bottom onto the perch.</summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(PumaAI), nameof(PumaAI.StartTreeClimbOnLocalClient))]
    private static void FitClimb(PumaAI __instance, bool __result, float ___treeClingRotation)
    {
        // Only runs when the climb actually started. The perch height starts from the top height
        // computed before this patch.
        if (!__result || !TryGetPerch(__instance, __instance.treeTopPosition.y, ___treeClingRotation, out var perch)) return;

        // The bottom keeps its height and only moves under the perch, so the climb stays vertical.
        __instance.treeBottomPosition = new Vector3(perch.x, __instance.treeBottomPosition.y, perch.z);
        __instance.treeTopPosition = perch;
    }

    /// <summary>Moves the cling position onto the perch and measures the leap to it.</summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(PumaAI), nameof(PumaAI.StartLeapToTree))]
    private static void FitLeap(PumaAI __instance, bool __result, float ___treeClingRotation, ref float ___leapDistance)
    {
        if (!__result || !TryGetPerch(__instance, __instance.clingIdlePosition.y, ___treeClingRotation, out var perch)) return;

        __instance.clingIdlePosition = perch;
        // The cling position has moved, so the leap distance is measured again.
        ___leapDistance = Vector3.Distance(__instance.leapFromPosition, perch);
    }

    /// <summary>
    /// The world position this puma should perch at on the target tree, if that tree is one of the
    /// Genesis moon's palms with an enabled BreakTreeTrigger capsule trigger.
    /// </summary>
    private static bool TryGetPerch(PumaAI puma, float vanillaHeight, float clingRotation, out Vector3 perch)
    {
        perch = default;
        var tree = puma.TargetTree;
        // Only trees in the Genesis scene get a perch.
        if (tree == null || tree.scene.name != GenesisWeather.SceneName) return false;

        // The palms are told apart by their mesh's name.
        var mesh = tree.GetComponentInChildren<MeshFilter>()?.sharedMesh?.name;
        if (mesh != "CoconutPalm" && mesh != "TallPalm") return false;
        var trigger = tree.transform.Find("BreakTreeTrigger")?.GetComponent<CapsuleCollider>();
        if (trigger == null || !trigger.enabled || !trigger.isTrigger) return false;

        // The side of the trunk the cling rotation faces, and the trunk's radius in world units along it.
        var facing = Quaternion.Euler(0f, clingRotation, 0f) * Vector3.back;
        var trunkCenter = tree.transform.TransformPoint(mesh == "CoconutPalm" ? CoconutUpperTrunkCenter : Vector3.zero);
        // This converts the local radius to world units along facing. On a tree scaled 2
        // uniformly, the inverse gives 0.5, so the radius becomes 0.48.
        var radius = UpperTrunkRadius / tree.transform.InverseTransformVector(facing).magnitude;
        var scale = puma.transform.lossyScale;
        // The reach grows with the puma's z scale. At scale 1 the pivot sits 1.35 past the trunk's
        // surface.
        var pawTarget = trunkCenter + facing * (radius + PawReach * scale.z);

        // With a trigger top at 12, a base at 0 and scale 1, crownFloor is 6.25, so a height of 9
        // is lowered to 6.25.
        var crownFloor = trigger.bounds.max.y - PawHeightWithClearance * scale.y;
        // Max keeps the clamp valid when crownFloor lies below the base, for a short trigger or a
        // large puma. The perch then sits at the base.
        var height = Mathf.Clamp(vanillaHeight, tree.transform.position.y, Mathf.Max(tree.transform.position.y, crownFloor));
        perch = new Vector3(pawTarget.x, height, pawTarget.z);
        return true;
    }
}
