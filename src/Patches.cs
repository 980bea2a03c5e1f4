/*
 * After each GraphicsManager Update, a Harmony postfix runs three per-frame adjusters with the
 * configured switches. It also writes a UI dump when the bound key is pressed. MenuAdjust scans
 * every MenuPage and flattens full-page grouping containers into one shared element list. It then
 * widens full-page backdrops to the screen aspect and, on five listed page kinds, pushes side
 * elements outward. PostProcessAdjust scales lens distortion X intensity and chromatic aberration
 * by 16:9 over the current aspect. Both adjusters store the value seen the first time they meet an
 * object and write it back whenever they are inactive.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace RepoNativeUltrawide
{
    [HarmonyPatch(typeof(GraphicsManager), "Update")]
    internal static class GameTickPatch
    {
        private static void Postfix()
        {
            // Enabled is read once so all three adjusters agree within a frame; the lens fix only
            // runs when the master switch is also on.
            var enabled = Plugin.Enabled.Value;
            UltrawideHud.Tick(enabled);
            MenuAdjust.Tick(enabled);
            PostProcessAdjust.Tick(enabled && Plugin.LensDistortionFix.Value);

            // The KeyCode.None check leaves the input query out entirely while no key is bound.
            if (Plugin.DumpKey.Value != KeyCode.None && Input.GetKeyDown(Plugin.DumpKey.Value))
                Plugin.DumpHierarchy();
        }
    }

    internal static class MenuAdjust
    {
        private const float BaseAspect = 16f / 9f;

        internal static void Tick(bool enabled)
        {
            float aspect = (float)Screen.width / Screen.height;
            // The small tolerance keeps an exact 16:9 screen inactive despite float rounding;
            // screens narrower than 16:9 are inactive as well.
            bool active = enabled && aspect > BaseAspect + 0.001f;
            // Width grows with the aspect: at 21:9 (aspect 2.333) it is 400 × 2.333 + 40 ≈ 973.3,
            // at 16:9 it is about 751.1.
            float targetWidth = 400f * aspect + 40f;
            // At 21:9 the shift is (2.333 − 1.778) × 200 ≈ 111.1 local units; it is zero at 16:9.
            float shift = (aspect - BaseAspect) * 100f * 2f;

            foreach (var page in Object.FindObjectsByType<MenuPage>(FindObjectsSortMode.None))
            {
                var pageRt = page.transform as RectTransform;
                if (pageRt == null) continue;

                // CollectElements fills the shared _elements list that WidenBackdrops and
                // ShiftElements both read, so it must run first for each page.
                var layoutRt = LayoutRect(pageRt);
                var pageSize = layoutRt.rect.size;
                CollectElements(page.transform, pageSize);

                WidenBackdrops(pageSize, active, targetWidth);

                // Backdrops are widened on every page, but elements are pushed sideways only on
                // these five page kinds.
                if (page.GetComponent<MenuPageMain>() != null
                    || page.GetComponent<MenuPageLobby>() != null
                    || page.GetComponent<MenuPageEsc>() != null
                    || page.GetComponent<MenuPageSettings>() != null
                    || page.GetComponent<MenuPageSettingsPage>() != null)
                {
                    ShiftElements(layoutRt, pageSize, active, shift);
                }
            }
        }

        // A page without a usable size of its own is laid out by its parent.
        private static RectTransform LayoutRect(RectTransform pageRt)
        {
            var size = pageRt.rect.size;
            // A size below one unit on either axis makes the page useless as a reference, so the
            // parent is used when there is one.
            if (size.x < 1f || size.y < 1f)
            {
                var parent = pageRt.parent as RectTransform;
                if (parent != null) return parent;
            }
            return pageRt;
        }

        /// <summary>
        /// Reused buffer holding the flattened elements of the page currently being processed; it
        /// is cleared at the start of each page.
        /// </summary>
        private static readonly List<Transform> _elements = new List<Transform>();

        private static void CollectElements(Transform parent, Vector2 pageSize)
        {
            _elements.Clear();
            CollectInto(parent, pageSize);
        }

        // A child that roughly covers the page bounds and is neither a graphic
        // nor a control only groups other elements, so descend into it instead.
        private static void CollectInto(Transform parent, Vector2 pageSize)
        {
            foreach (Transform child in parent)
            {
                if (IsPageContainer(child, pageSize)) { CollectInto(child, pageSize); continue; }
                _elements.Add(child);
            }
        }

        /// <summary>
        /// Remembers each backdrop's sizeDelta as first seen, which is restored when the adjuster
        /// is inactive.
        /// </summary>
        private static readonly Dictionary<RectTransform, Vector2> _originalSizes =
            new Dictionary<RectTransform, Vector2>();

        /// <summary>
        /// Leaves, graphics and controls are never treated as containers. For a 1920 × 1080 page, a
        /// container must be at least 1728 × 972 to count.
        /// </summary>
        private static bool IsPageContainer(Transform t, Vector2 pageSize)
        {
            var rt = t as RectTransform;
            if (rt == null || t.childCount == 0) return false;
            if (rt.GetComponent<UnityEngine.UI.Graphic>() != null) return false;
            if (rt.GetComponent<UnityEngine.UI.Selectable>() != null) return false;

            return rt.rect.width >= pageSize.x * 0.9f && rt.rect.height >= pageSize.y * 0.9f;
        }

        private static void WidenBackdrops(Vector2 pageSize, bool active, float targetWidth)
        {
            foreach (var child in _elements)
            {
                if (!IsBackdrop(child, pageSize)) continue;

                // The cast cannot fail here, because IsBackdrop only returns true for
                // RectTransforms.
                var rt = (RectTransform)child;
                var original = OriginalSize(rt);
                if (!active)
                {
                    // The comparison keeps an unchanged size from being written again every frame.
                    if (rt.sizeDelta != original) rt.sizeDelta = original;
                    continue;
                }

                var parentRt = rt.parent as RectTransform;
                float parentWidth = parentRt != null ? parentRt.rect.width : pageSize.x;
                float spread = rt.anchorMax.x - rt.anchorMin.x;
                // Rect width equals sizeDelta.x plus the anchor spread times the parent width, so
                // subtracting the anchor part makes the final width targetWidth. Example: with
                // anchors 0 to 1 and a parent width of 800, sizeDelta.x becomes 973.3 − 800 =
                // 173.3. With point anchors the whole 973.3 goes into sizeDelta.
                float width = targetWidth - spread * parentWidth;
                // Only the width changes; the height stays at the recorded original.
                if (!Mathf.Approximately(rt.sizeDelta.x, width))
                    rt.sizeDelta = new Vector2(width, original.y);
            }
        }

        // A graphic that roughly covers the whole page is a backdrop.
        private static bool IsBackdrop(Transform t, Vector2 pageSize)
        {
            var rt = t as RectTransform;
            if (rt == null || rt.GetComponent<UnityEngine.UI.Graphic>() == null)
                return false;

            return rt.rect.width >= pageSize.x * 0.9f && rt.rect.height >= pageSize.y * 0.9f;
        }

        /// <summary>
        /// Local X of each element as first seen by ShiftElements. It is the base that shifts are
        /// added to and the value that is restored.
        /// </summary>
        private static readonly Dictionary<Transform, float> _originalLocalX =
            new Dictionary<Transform, float>();

        private static void ShiftElements(RectTransform layoutRt, Vector2 pageSize, bool active, float shift)
        {
            // The side of the first element named "Panel" decides where centered scroll boxes go;
            // it stays 0 when there is no such element.
            int holderSide = 0;
            foreach (var child in _elements)
            {
                if (child.name != "Panel") continue;
                holderSide = ClassifyDirection(child, layoutRt);
                break;
            }

            foreach (var child in _elements)
            {
                // Backdrops and selection boxes are never moved sideways.
                if (IsBackdrop(child, pageSize)) continue;
                if (child.GetComponent<MenuSelectionBox>() != null) continue;

                int direction = ClassifyDirection(child, layoutRt);

                // A centered scroll box follows the side of the "Panel" element.
                if (direction == 0 && child.GetComponent<MenuScrollBox>() != null)
                    direction = holderSide;

                // Centered elements that were never recorded are skipped. A recorded one is still
                // processed, so it returns to its original X.
                if (direction == 0 && !_originalLocalX.ContainsKey(child)) continue;

                float originalX = OriginalLocalX(child);
                // Direction −1 moves left and +1 moves right by the shift; inactive means back to
                // the original X.
                float target = active ? originalX + direction * shift : originalX;
                var pos = child.localPosition;
                if (!Mathf.Approximately(pos.x, target))
                    child.localPosition = new Vector3(target, pos.y, pos.z);
            }
        }

        /// <summary>
        /// The player avatar is always sent right. Other elements are judged by where their rect
        /// center lies, measured from the left edge of the layout rect. A dead zone of 12% of the
        /// width on each side of the middle counts as centered. For a width of 1000, left means
        /// below 380 and right means above 620.
        /// </summary>
        private static int ClassifyDirection(Transform child, RectTransform layoutRt)
        {
            if (child.name == "Menu Element Player Avatar") return 1;

            var rt = child as RectTransform;
            var worldCenter = rt != null ? rt.TransformPoint(rt.rect.center) : child.position;
            var local = layoutRt.InverseTransformPoint(worldCenter);
            float x = local.x - layoutRt.rect.xMin;
            float width = layoutRt.rect.width;

            float center = width * 0.5f;
            float deadZone = width * 0.12f;
            if (x < center - deadZone) return -1;
            if (x > center + deadZone) return 1;
            return 0;
        }

        private static float OriginalLocalX(Transform t)
        {
            // The first call for a transform records its current X; later calls return that
            // recorded value.
            if (!_originalLocalX.TryGetValue(t, out var x))
            {
                x = t.localPosition.x;
                _originalLocalX[t] = x;
            }
            return x;
        }

        private static Vector2 OriginalSize(RectTransform rt)
        {
            if (!_originalSizes.TryGetValue(rt, out var size))
            {
                size = rt.sizeDelta;
                _originalSizes[rt] = size;
            }
            return size;
        }
    }

    /// <summary>
    /// Cached arrays of the effects found, plus dictionaries of each effect's first-seen strength,
    /// let Tick scale that strength and restore it.
    /// </summary>
    internal static class PostProcessAdjust
    {
        private const float BaseAspect = 16f / 9f;

        private static readonly Dictionary<UnityEngine.Rendering.PostProcessing.LensDistortion, float> _baseLensX = new Dictionary<UnityEngine.Rendering.PostProcessing.LensDistortion, float>();
        private static readonly Dictionary<UnityEngine.Rendering.PostProcessing.ChromaticAberration, float> _baseCa = new Dictionary<UnityEngine.Rendering.PostProcessing.ChromaticAberration, float>();

        private static UnityEngine.Rendering.PostProcessing.LensDistortion[] _lenses;
        private static UnityEngine.Rendering.PostProcessing.ChromaticAberration[] _aberrations;

        internal static void Tick(bool enabled)
        {
            // Unity's overloaded null check makes destroyed objects count as null, so a destroyed
            // entry forces a new search. FindObjectsOfTypeAll also returns effects held in profile
            // assets.
            if (_lenses == null || HasNull(_lenses)) _lenses = Resources.FindObjectsOfTypeAll<UnityEngine.Rendering.PostProcessing.LensDistortion>();
            if (_aberrations == null || HasNull(_aberrations)) _aberrations = Resources.FindObjectsOfTypeAll<UnityEngine.Rendering.PostProcessing.ChromaticAberration>();

            float aspect = (float)Screen.width / Screen.height;
            bool active = enabled && aspect > BaseAspect + 0.001f;
            // At 21:9 the factor is 1.778 / 2.333 ≈ 0.762, so a base of 0.5 becomes about 0.381.
            float factor = BaseAspect / aspect;

            foreach (var ld in _lenses)
            {
                if (ld == null) continue;
                if (!_baseLensX.TryGetValue(ld, out float baseX))
                {
                    baseX = ld.intensityX.value;
                    _baseLensX[ld] = baseX;
                }
                float target = active ? baseX * factor : baseX;
                if (!Mathf.Approximately(ld.intensityX.value, target))
                {
                    ld.intensityX.value = target;
                    // overrideState is set alongside the value so that the written value, not the
                    // default, is the one the profile applies.
                    ld.intensityX.overrideState = true;
                }
            }

            foreach (var ca in _aberrations)
            {
                if (ca == null) continue;
                if (!_baseCa.TryGetValue(ca, out float baseIntensity))
                {
                    baseIntensity = ca.intensity.value;
                    _baseCa[ca] = baseIntensity;
                }
                float target = active ? baseIntensity * factor : baseIntensity;
                if (!Mathf.Approximately(ca.intensity.value, target))
                {
                    ca.intensity.value = target;
                    ca.intensity.overrideState = true;
                }
            }
        }

        /// <summary>
        /// Uses Unity's == on UnityEngine.Object, so destroyed objects are also reported as null.
        /// </summary>
        private static bool HasNull<T>(T[] arr) where T : UnityEngine.Object
        {
            foreach (var x in arr)
                if (x == null) return true;
            return false;
        }
    }

    [HarmonyPatch(typeof(SemiUI), "Start")]
    internal static class SemiUiStartPatch
    {
        /// <summary>
        /// Each SemiUI is handed to UltrawideHud once its own Start has finished.
        /// </summary>
        private static void Postfix(SemiUI __instance)
            => UltrawideHud.OffsetHudElement(__instance);
    }
}
