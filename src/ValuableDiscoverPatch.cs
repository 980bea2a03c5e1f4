using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace RepoNativeUltrawide;

internal static class ValuableDiscoverPatch
{
    const float BaseAspect = 16f / 9f;

    /// <summary>
    /// Factor that stretches marker X positions and widths from the canvas aspect to the screen
    /// aspect; 1 when not wide or unknown.
    /// </summary>
    internal static float WidthScale()
    {
        if (!UltrawideHud.EnabledForPatch || ValuableDiscover.instance == null) return 1f;

        float aspect = (float)Screen.width / Screen.height;
        if (aspect <= BaseAspect + 0.001f) return 1f;

        var canvasSize = ValuableDiscover.instance.canvasRect != null
            ? ValuableDiscover.instance.canvasRect.sizeDelta
            : Vector2.zero;

        // A zero or negative canvas size would divide by zero or flip signs, so no scaling is
        // applied.
        if (canvasSize.x <= 0f || canvasSize.y <= 0f) return 1f;

        // E.g. canvas 1920x1080 on a 2.3333 screen gives 1080 * 2.3333 / 1920 = 1.3125.
        return canvasSize.y * aspect / canvasSize.x;
    }
}

/// <summary>Widens the graphic's screen X position to the screen's native aspect.</summary>
[HarmonyPatch(typeof(ValuableDiscoverGraphic), "GetScreenPosition")]
internal static class ValuableDiscoverGetScreenPositionPatch
{
    static void Postfix(ref Vector3 __result)
    {
        __result.x *= ValuableDiscoverPatch.WidthScale();
    }
}

/// <summary>Scales the width of middleTargetSizeNew to match the native-aspect width.</summary>
[HarmonyPatch(typeof(ValuableDiscoverGraphic), "Update")]
internal static class ValuableDiscoverUpdatePatch
{
    static readonly AccessTools.FieldRef<ValuableDiscoverGraphic, Vector2> MiddleTargetSizeNew =
        AccessTools.FieldRefAccess<ValuableDiscoverGraphic, Vector2>("middleTargetSizeNew");

    /// <summary>
    /// Weak keys let the stored value go away with its graphic instead of holding it alive.
    /// </summary>
    readonly static ConditionalWeakTable<ValuableDiscoverGraphic, StrongBox<Vector2>> _lastScaled
        = new ConditionalWeakTable<ValuableDiscoverGraphic, StrongBox<Vector2>>();

    static void Postfix(ValuableDiscoverGraphic __instance)
    {
        float scale = ValuableDiscoverPatch.WidthScale();
        if (Mathf.Approximately(scale, 1f)) return;

        ref Vector2 target = ref MiddleTargetSizeNew(__instance);
        // Stores the last scaled size per graphic so the width is multiplied once, not every
        // frame.
        var scaled = _lastScaled.GetOrCreateValue(__instance);

        // Skip if the target still holds the value scaled last time; otherwise it was rewritten, so scale it again.
        if (target == scaled.Value) return;

        target.x *= scale;
        scaled.Value = target;
    }
}
