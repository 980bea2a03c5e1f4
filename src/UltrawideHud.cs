using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;

namespace RepoNativeUltrawide;

internal static class UltrawideHud
{
    /// <summary>
    /// Width over height of a 16:9 screen; anything at or below this plus a small tolerance counts
    /// as not wide.
    /// </summary>
    const float BaseAspect = 16f / 9f;

    static RectTransform _mainDisplay;  // the main render texture display
    static RawImage _overlayDisplay;   // the overlay render texture display
    static RenderTexture _overlayRt;   // the overlay render texture
    static Camera _hudCamera;          // the HUD canvas camera that renders the overlay RT
    readonly static Dictionary<RectTransform, Vector2> _originalSizes = new Dictionary<RectTransform, Vector2>();
    static RectTransform _gameHud;     // the Game Hud canvas root that houses the bulk of the HUD
    static RectTransform _fade;        // the fade overlay
    static RectTransform _vignette;    // the hurt/damage vignette
    static RectTransform _video;       // the video overlay
    static RectTransform _loading;     // the run-loading UI
    static RectTransform _splash;      // the splash screen
    static Transform _tutorial;        // the tutorial UI

    /// <summary>
    /// The offset each SemiUI was given, so Restore can take it back and Apply give it again.
    /// </summary>
    readonly static Dictionary<SemiUI, Vector2> _hudOffsets = new Dictionary<SemiUI, Vector2>();

    static int _overlayRtBaseHeight;   // overlay height at 16:9, captured before resizing
    static int _overlayRtBaseWidth;    // overlay width at 16:9, captured before resizing

    static FieldInfo _texWidthField;
    static FieldInfo _texHeightField;

    /// <summary>
    /// Set after any Apply so Restore runs once on the first tick that is no longer wide, not every
    /// frame.
    /// </summary>
    static bool _wasModified;

    /// <summary>
    /// Read by the Harmony patches, which have no access to the enabled flag passed to Tick.
    /// </summary>
    internal static bool EnabledForPatch;

    /// <summary>
    /// Called every frame; references are re-acquired each time because scene objects can be
    /// destroyed and rebuilt.
    /// </summary>
    internal static void Tick(bool enabled)
    {
        EnabledForPatch = enabled;
        AcquireReferences();

        float current = (float)Screen.width / Screen.height;

        // Narrow or disabled: sizes are only put back if something was changed earlier.
        if (!enabled || current <= BaseAspect + 0.001f)
        {
            if (_wasModified)
            {
                Restore();
                _wasModified = false;
            }
            return;
        }

        Apply(current);
        _wasModified = true;
    }

    static void AcquireReferences()
    {
        if (_mainDisplay == null && RenderTextureMain.instance != null)
        {
            _mainDisplay = RenderTextureMain.instance.GetComponent<RectTransform>();
        }

        if (_overlayDisplay == null && RenderTextureMain.instance != null)
        {
            _overlayDisplay = RenderTextureMain.instance.overlayRawImage;
        }

        if (_overlayRt == null && _overlayDisplay != null)
        {
            _overlayRt = _overlayDisplay.texture as RenderTexture;
        }

        if (_overlayRt != null)
        {
            // The camera is looked up again whenever it no longer renders into the overlay
            // texture.
            if (_hudCamera == null || _hudCamera.targetTexture != _overlayRt)
            {
                _hudCamera = FindCameraTargeting(_overlayRt);
            }
        }

        if (_gameHud == null && HUDCanvas.instance != null)
        {
            _gameHud = HUDCanvas.instance.transform.Find("HUD/Game Hud") as RectTransform;
        }

        if (_fade == null) _fade = GetRect(FindComponent<FadeOverlay>());
        if (_vignette == null) _vignette = GetRect(FindComponent<HurtVignette>());
        if (_video == null) _video = GetRect(FindComponent<VideoOverlay>());
        if (_loading == null && LoadingUI.instance != null)
        {
            _loading = LoadingUI.instance.GetComponent<RectTransform>();
        }

        if (_splash == null) _splash = GetRect(FindComponent<SplashScreenUI>());
        if (_tutorial == null) _tutorial = FindComponent<TutorialUI>()?.transform;
    }

    static void Apply(float aspect)
    {
        // Width multiplier relative to 16:9, e.g. a 21:9 screen (2.3333) gives 2.3333 / 1.7778 =
        // 1.3125.
        float factor = aspect / BaseAspect;

        // Overlay RenderTexture: keep the base height, widen to the screen aspect
        if (_overlayRt != null)
        {
            // Base size is taken once, before the first resize, so later ticks never capture an
            // already widened texture.
            if (_overlayRtBaseHeight == 0)
            {
                _overlayRtBaseHeight = _overlayRt.height;
                _overlayRtBaseWidth = _overlayRt.width;
            }

            // Height stays fixed and width follows the screen, e.g. base height 1080 at aspect
            // 2.3333 gives 2520.
            int widened = Mathf.RoundToInt(_overlayRtBaseHeight * aspect);
            if (_overlayRt.width != widened || _overlayRt.height != _overlayRtBaseHeight)
            {
                ResizeRenderTexture(_overlayRt, widened, _overlayRtBaseHeight, _hudCamera);
            }

            if (_hudCamera != null)
            {
                // Matches the camera projection to the resized texture so the overlay content is
                // not stretched.
                _hudCamera.aspect = (float)_overlayRt.width / _overlayRt.height;
            }
        }

        // Main render texture: widen its original width to the screen aspect.
        FixMainTextureAspect(aspect);

        // These displays are sized from their own height rather than scaled, so they fill the
        // screen width exactly.
        if (_mainDisplay != null) SetWidthFill(_mainDisplay, aspect);

        if (_overlayDisplay != null) SetWidthFill(_overlayDisplay.rectTransform, aspect);

        SetWidthScaled(_gameHud, factor);
        SetWidthScaled(_fade, factor);
        SetWidthScaled(_vignette, factor);
        SetWidthScaled(_video, factor);
        SetWidthScaled(_loading, factor);
        SetWidthScaled(_splash, factor);

        if (_tutorial != null)
        {
            SetWidthScaled(_tutorial.Find("Tutorial Text Container") as RectTransform, factor);
            SetWidthScaled(_tutorial.Find("Dummy Text Transform") as RectTransform, factor);
        }

        // HUD elements whose offset Restore took back, or that was made for another aspect, get it again.
        foreach (var ui in new List<SemiUI>(_hudOffsets.Keys)) OffsetHudElement(ui);
    }

    static void Restore()
    {
        // Entries whose object has been destroyed compare equal to null and are skipped.
        foreach (var kv in _originalSizes)
        {
            if (kv.Key != null) kv.Key.sizeDelta = kv.Value;
        }

        // Destroyed HUD elements compare equal to null and are skipped too.
        foreach (var ui in new List<SemiUI>(_hudOffsets.Keys))
        {
            if (ui == null) continue;
            ui.showPosition -= _hudOffsets[ui];
            ui.hidePosition -= _hudOffsets[ui];
            _hudOffsets[ui] = Vector2.zero;
        }

        // The main texture width is rebuilt by the game itself rather than from a stored value.
        RestoreMainTextureAspect();

        // Restore Overlay RT
        if (_overlayRt != null && _overlayRtBaseHeight != 0)
        {
            if (_overlayRt.width != _overlayRtBaseWidth || _overlayRt.height != _overlayRtBaseHeight)
            {
                ResizeRenderTexture(_overlayRt, _overlayRtBaseWidth, _overlayRtBaseHeight, _hudCamera);
                if (_hudCamera != null)
                {
                    _hudCamera.aspect = (float)_overlayRt.width / _overlayRt.height;
                }
            }
        }
    }

    /// <summary>
    /// Ultrawide mode: scale ONLY sizeDelta.x by factor.
    /// Y height is preserved (prevents vertical stretching/squishing).
    /// </summary>
    static void SetWidthScaled(RectTransform rt, float factor)
    {
        if (rt == null) return;
        // Always scales from the first size seen, so repeated ticks do not compound the factor.
        var original = OriginalSize(rt);
        var target = new Vector2(original.x * factor, original.y);
        if (rt.sizeDelta != target) rt.sizeDelta = target;
    }

    /// <summary>Keeps the original height and sets the width to that height times the aspect.</summary>
    static void SetWidthFill(RectTransform rt, float aspect)
    {
        var original = OriginalSize(rt);
        var target = new Vector2(original.y * aspect, original.y);
        if (rt.sizeDelta != target) rt.sizeDelta = target;
    }

    /// <summary>
    /// Records the size the first time an element is seen; that value is what Restore writes back.
    /// </summary>
    static Vector2 OriginalSize(RectTransform rt)
    {
        if (!_originalSizes.TryGetValue(rt, out Vector2 size))
        {
            size = rt.sizeDelta;
            _originalSizes[rt] = size;
        }

        return size;
    }

    static void FixMainTextureAspect(float aspect)
    {
        var main = RenderTextureMain.instance;
        if (main == null) return;

        // Reflection lookups are cached after the first call.
        if (_texWidthField == null)
        {
            var t = typeof(RenderTextureMain);
            _texWidthField = t.GetField("textureWidthOriginal", BindingFlags.Instance | BindingFlags.NonPublic);
            _texHeightField = t.GetField("textureHeightOriginal", BindingFlags.Instance | BindingFlags.NonPublic);
        }

        if (_texWidthField == null || _texHeightField == null) return;

        float origH = (float)_texHeightField.GetValue(main);
        float origW = (float)_texWidthField.GetValue(main);
        if (origH <= 0f) return;

        // Only writes when the width differs by more than half a pixel, e.g. height 1080 at 2.3333
        // wants 2520.
        float want = Mathf.Round(origH * aspect);
        if (Mathf.Abs(origW - want) > 0.5f) _texWidthField.SetValue(main, want);
    }

    static void RestoreMainTextureAspect()
    {
        if (RenderTextureMain.instance == null || GraphicsManager.instance == null) return;
        GraphicsManager.instance.UpdateRenderSize();
    }

    /// <summary>Re-creates <paramref name="rt"/> at the given size, toggling the camera targeting it to force re-create.</summary>
    static void ResizeRenderTexture(RenderTexture rt, int width, int height, Camera cam)
    {
        // The camera is detached while the texture is released and re-created, then reattached.
        bool camTargets = cam != null && cam.targetTexture == rt;
        if (camTargets) cam.targetTexture = null;

        rt.Release();
        rt.width = width;
        rt.height = height;
        rt.Create();

        if (camTargets)
        {
            cam.targetTexture = rt;
            // Toggling the camera forces it to pick up the re-created texture.
            cam.enabled = false;
            cam.enabled = true;
        }
    }

    static Camera FindCameraTargeting(RenderTexture rt)
    {
        var cameras = Resources.FindObjectsOfTypeAll<Camera>();
        for (int i = 0; i < cameras.Length; i++)
        {
            var c = cameras[i];
            // The scene check skips assets and prefabs, which FindObjectsOfTypeAll also returns.
            if (c != null && c.targetTexture == rt && c.gameObject.scene.IsValid()) return c;
        }

        return null;
    }

    static T FindComponent<T>()
        where T : Component
    {
        // FindObjectsOfTypeAll also finds inactive objects, so hidden UI is still found.
        var all = Resources.FindObjectsOfTypeAll<T>();
        for (int i = 0; i < all.Length; i++)
        {
            if (all[i] != null && all[i].gameObject.scene.IsValid()) return all[i];
        }

        return null;
    }

    static RectTransform GetRect(Component c) => c != null ? c.GetComponent<RectTransform>() : null;

    /// <summary>
    /// Shifts a SemiUI element's show/hide positions sideways in proportion to its horizontal anchor,
    /// so elements under the Game Hud follow the widened HUD.
    /// A no-op at &lt;= 16:9 or when the feature is off.
    /// </summary>
    internal static void OffsetHudElement(SemiUI ui)
    {
        if (!EnabledForPatch || ui == null) return;

        float aspect = (float)Screen.width / Screen.height;
        if (aspect <= BaseAspect + 0.001f) return;
        if (HUDCanvas.instance == null) return;

        var gameHud = HUDCanvas.instance.transform.Find("HUD/Game Hud");
        if (gameHud == null) return;

        // Offsets whichever transform the SemiUI animates, and only if it sits under the Game Hud.
        var rt = (ui.animateTheEntireObject ? ui.transform : ui.textRectTransform) as RectTransform;
        if (rt == null || !rt.IsChildOf(gameHud)) return;

        // Left-anchored elements move left and right-anchored ones right, e.g. anchor 0 at aspect
        // 2.3333 gives (0 - 0.5) * 2 * 111.1 = -111.1.
        float baseHalf = 200f * (aspect - BaseAspect);
        float newX = (rt.anchorMin.x - 0.5f) * 2f * baseHalf;
        if (Mathf.Approximately(newX, 0f)) return;

        // Only the difference to the offset already given is added, so repeated calls do not stack.
        _hudOffsets.TryGetValue(ui, out Vector2 given);
        var delta = new Vector2(newX, 0f) - given;
        _hudOffsets[ui] = new Vector2(newX, 0f);
        // Applied to both positions so showing and hiding stay consistent.
        ui.showPosition += delta;
        ui.hidePosition += delta;
    }
}
