/*
 * BepInEx entry point that binds three config entries and applies this assembly's Harmony patches.
 * The patch classes read these entries every frame. The rest is a debug dump, run from
 * GameTickPatch when the dump key is pressed. The dump builds one text report covering root
 * canvases with their full subtree, cameras, materials of render-texture display images, loaded
 * render textures, post-processing effects, and volumes and layers. The report is written to a
 * timestamped file in the BepInEx root folder. If writing fails, the error is logged and the whole
 * report goes to the log instead.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace RepoNativeUltrawide
{
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "com.github.ELLADEX.REPONativeUltrawide";
        public const string Name = "REPONativeUltrawide";
        public const string Version = "1.0.1";

        /// <summary>
        /// These statics stay null until Awake runs. Patch code reading them relies on the patches
        /// being applied only after every entry is bound.
        /// </summary>
        internal static ManualLogSource Log;
        internal static ConfigEntry<KeyCode> DumpKey;
        internal static ConfigEntry<bool> Enabled;

        internal static ConfigEntry<bool> LensDistortionFix;

        private void Awake()
        {
            Log = Logger;
            // Config.Bind returns the value already stored in the config file under this section
            // and key, falling back to the given default.
            Enabled = Config.Bind(
                "General",
                "Enabled",
                true,
                "Adapt the game and UI to ultrawide instead of stretching them. Spreads HUD/menu elements to the real screen edges.");
            LensDistortionFix = Config.Bind(
                "General",
                "Lens Distortion Fix",
                true,
                "Reduce the 'old TV' lens distortion and chromatic aberration on ultrawide so the edges/corners stay as moderate and readable as they are at 16:9.");
            DumpKey = Config.Bind(
                "Debug",
                "Dump UI Hierarchy Key",
                KeyCode.None,
                "Bind a key to dump the full UI (Canvas/RectTransform) hierarchy + cameras to a file. Unbound by default.");
            // Patching happens only after all three entries exist, so no postfix can run before
            // the settings it reads.
            ApplyPatches(new Harmony(Guid));
            Log.LogInfo($"{Name} {Version} loaded (enabled={Enabled.Value}).");
        }

        // Patches class by class: one failure does not prevent other patches from loading.
        private static void ApplyPatches(Harmony harmony)
        {
            // Each type in this assembly gets its own class processor. An exception is logged with
            // the type name and message, and the loop goes on to the next type.
            foreach (var type in AccessTools.GetTypesFromAssembly(typeof(Plugin).Assembly))
            {
                try
                {
                    harmony.CreateClassProcessor(type).Patch();
                }
                catch (Exception ex)
                {
                    Log.LogError($"Failed to apply patch {type.Name}: {ex.Message}");
                }
            }
        }

        // Debug dump of the Canvas / UI hierarchy (bind the key in the settings to
        // examine how the game's UI is anchored: canvases, scalers, RectTransforms).
        internal static void DumpHierarchy()
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("=== REPONativeUltrawide UI dump ===");
            sb.AppendLine($"Time: {System.DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            // The aspect is printed with four decimals, enough to tell 16:9 (1.7778) from wider
            // ratios.
            sb.AppendLine($"Screen: {Screen.width}x{Screen.height}  aspect={Screen.width / (float)Screen.height:0.0000}");
            sb.AppendLine($"Fullscreen: {Screen.fullScreenMode}");
            sb.AppendLine();

            // FindObjectsOfTypeAll also returns inactive canvases and ones not in any scene; the
            // checks below narrow this to root canvases in loaded scenes.
            var canvases = Resources.FindObjectsOfTypeAll<Canvas>();
            int rootCount = 0;
            foreach (var c in canvases)
            {
                if (c == null || !c.gameObject.scene.IsValid()) continue; // skip scriptable-object/asset canvases
                // The search starts at the parent, because GetComponentInParent on the canvas
                // itself would always find that canvas. Inactive parents count too, as they are dumped.
                if (c.transform.parent != null && c.transform.parent.GetComponentInParent<Canvas>(true) != null)
                    continue; // only dump root canvases; nested ones are reached as descendants
                sb.AppendLine($"########## CANVAS '{c.name}'  scene='{c.gameObject.scene.name}'  renderMode={c.renderMode}  sortingOrder={c.sortingOrder}");
                DumpNode(c.transform, 0, sb);
                sb.AppendLine();
                // Only canvases that pass both filters are counted for the log message.
                rootCount++;
            }

            DumpCameras(sb);
            DumpPostProcessing(sb);

            // The file name is precise to the second, and WriteAllText overwrites, so two dumps in
            // the same second leave only the later one.
            string root = BepInEx.Paths.BepInExRootPath;
            string path = System.IO.Path.Combine(root,
                $"ultrawide-ui-dump-{System.DateTime.Now:yyyyMMdd-HHmmss}.txt");
            try
            {
                System.IO.File.WriteAllText(path, sb.ToString());
                Log.LogMessage($"Dumped {rootCount} root canvas/canvases → {path}");
            }
            catch (Exception ex)
            {
                Log.LogError($"Failed to write dump file: {ex}");
                // When the file cannot be written, the full report is logged instead so the data
                // is still available.
                Log.LogInfo(sb.ToString());
            }
        }

        /// <summary>
        /// Cameras from loaded scenes are listed whether enabled or not, marked [+] or [-]. The
        /// culling mask is shown as eight hex digits. The section also covers the display images
        /// and every loaded render texture.
        /// </summary>
        private static void DumpCameras(System.Text.StringBuilder sb)
        {
            sb.AppendLine();
            sb.AppendLine("########## CAMERAS");
            var cams = Resources.FindObjectsOfTypeAll<Camera>();
            foreach (var cam in cams)
            {
                if (cam == null || !cam.gameObject.scene.IsValid()) continue;
                var rt = cam.targetTexture;
                // A null target texture means the camera draws straight to the screen; otherwise
                // the texture's name, size and format are shown.
                string trt = rt == null ? "targetTexture=NULL (renders to screen)"
                    : $"targetTexture='{rt.name}' {rt.width}x{rt.height} fmt={rt.format}";
                sb.AppendLine($"[{(cam.enabled ? "+" : "-")}] CAM '{FullPath(cam.transform)}'" +
                    $" depth={cam.depth} ortho={cam.orthographic} orthoSize={cam.orthographicSize:0.##}" +
                    $" aspect={cam.aspect:0.0000} fov={cam.fieldOfView:0.#}" +
                    $" rect={R(cam.rect)} clear={cam.clearFlags} cullMask=0x{cam.cullingMask:X8}");
                sb.AppendLine($"        {trt}");

                // List non-default components on this camera (post-processing lives here).
                var comps = new System.Text.StringBuilder();
                // Components other than Transform and Camera are listed by type name only, on a
                // single line.
                foreach (var comp in cam.GetComponents<Component>())
                {
                    if (comp == null) continue;
                    if (comp is Transform || comp is Camera) continue;
                    comps.Append(comp.GetType().Name).Append(' ');
                }
                if (comps.Length > 0) sb.AppendLine($"        components: {comps}");
            }

            sb.AppendLine();
            sb.AppendLine("########## DISPLAY QUAD MATERIALS");

            // Inspect the RawImages that display a render texture.
            var rawImages = Resources.FindObjectsOfTypeAll<UnityEngine.UI.RawImage>();
            foreach (var ri in rawImages)
            {
                if (ri == null || !ri.gameObject.scene.IsValid()) continue;
                var n = ri.name;
                // Only RawImages whose name contains "Render Texture" are inspected; their
                // material properties follow via DumpMaterialProps.
                if (!n.Contains("Render Texture")) continue;
                var mat = ri.material;
                sb.AppendLine($"  RawImage '{n}' material='{(mat != null ? mat.name : "null")}' shader='{(mat != null && mat.shader != null ? mat.shader.name : "null")}'");
                if (mat != null && mat.shader != null)
                    DumpMaterialProps(mat, sb);
            }

            sb.AppendLine();
            sb.AppendLine("########## RENDER TEXTURES (loaded)");
            // No scene filter is applied here, so render textures loaded as assets are listed too,
            // along with whether each is currently created on the GPU.
            var rts = Resources.FindObjectsOfTypeAll<RenderTexture>();
            foreach (var rt in rts)
            {
                if (rt == null) continue;
                sb.AppendLine($"  RT '{rt.name}' {rt.width}x{rt.height} fmt={rt.format} created={rt.IsCreated()}");
            }
        }

        // Enumerate every Post Process Effect (Chromatic Aberration/Grain/Vignette/
        // Bloom/Lens Distortion) loaded in the scene, with their enabled state and
        // current parameter values. Also enumerates every loaded PostProcessVolume
        // and PostProcessLayer.
        private static void DumpPostProcessing(System.Text.StringBuilder sb)
        {
            sb.AppendLine();
            sb.AppendLine("########## POST-PROCESS EFFECTS (all loaded instances)");

            // The effect settings have no scene filter, so instances inside profile assets appear
            // as well as those used in scenes.
            var chroms = Resources.FindObjectsOfTypeAll<UnityEngine.Rendering.PostProcessing.ChromaticAberration>();
            foreach (var ca in chroms)
            {
                if (ca == null) continue;
                sb.AppendLine($"  ChromaticAberration active={ca.active} enabled={ca.enabled} intensity={ca.intensity.value:0.###} (override={ca.intensity.overrideState})");
            }
            var grains = Resources.FindObjectsOfTypeAll<UnityEngine.Rendering.PostProcessing.Grain>();
            foreach (var g in grains)
            {
                if (g == null) continue;
                sb.AppendLine($"  Grain active={g.active} intensity={g.intensity.value:0.###} size={g.size.value:0.###}");
            }
            var vigs = Resources.FindObjectsOfTypeAll<UnityEngine.Rendering.PostProcessing.Vignette>();
            foreach (var v in vigs)
            {
                if (v == null) continue;
                sb.AppendLine($"  Vignette active={v.active} intensity={v.intensity.value:0.###} smoothness={v.smoothness.value:0.###}");
            }
            var blooms = Resources.FindObjectsOfTypeAll<UnityEngine.Rendering.PostProcessing.Bloom>();
            foreach (var b in blooms)
            {
                if (b == null) continue;
                sb.AppendLine($"  Bloom active={b.active} intensity={b.intensity.value:0.###}");
            }
            var lenses = Resources.FindObjectsOfTypeAll<UnityEngine.Rendering.PostProcessing.LensDistortion>();
            foreach (var l in lenses)
            {
                if (l == null) continue;
                sb.AppendLine($"  LensDistortion active={l.active} intensity={l.intensity.value:0.###} X={l.intensityX.value:0.###} Y={l.intensityY.value:0.###} scale={l.scale.value:0.###}");
            }

            sb.AppendLine();
            sb.AppendLine("########## POST-PROCESS VOLUMES + LAYERS");
            var vols = Resources.FindObjectsOfTypeAll<UnityEngine.Rendering.PostProcessing.PostProcessVolume>();
            foreach (var v in vols)
            {
                if (v == null || !v.gameObject.scene.IsValid()) continue;
                // The shared profile is read first; the profile property is only consulted when no
                // shared one is set.
                var p = v.sharedProfile != null ? v.sharedProfile : v.profile;
                string chrom = "-", lens = "-";
                if (p != null)
                {
                    // TryGetSettings finds the first setting of that type in the profile; a
                    // profile without it leaves the "-" placeholder.
                    if (p.TryGetSettings(out UnityEngine.Rendering.PostProcessing.ChromaticAberration ca))
                        chrom = $"{ca.intensity.value:0.##}(ov={ca.intensity.overrideState})";
                    if (p.TryGetSettings(out UnityEngine.Rendering.PostProcessing.LensDistortion ld))
                        lens = $"int={ld.intensity.value:0.#},X={ld.intensityX.value:0.##}";
                }
                sb.AppendLine($"  VOL '{FullPath(v.transform)}' global={v.isGlobal} prio={v.priority:0.#} layer={v.gameObject.layer} profile='{(p != null ? p.name : "null")}' CA={chrom} LD={lens}");
            }
            // Each layer's volume mask is printed in hex, to compare with the layer number shown
            // for each volume above.
            var layers = Resources.FindObjectsOfTypeAll<UnityEngine.Rendering.PostProcessing.PostProcessLayer>();
            foreach (var l in layers)
            {
                if (l == null || !l.gameObject.scene.IsValid()) continue;
                sb.AppendLine($"  LAYER on '{FullPath(l.transform)}' volumeLayer.mask=0x{l.volumeLayer.value:X8}");
            }
        }

        /// <summary>
        /// Walks every property the shader declares and reads it from the material by name. Float
        /// and Range values get three decimals, colors and vectors use their default text, and
        /// textures are shown only as a placeholder.
        /// </summary>
        private static void DumpMaterialProps(Material mat, System.Text.StringBuilder sb)
        {
            var sh = mat.shader;
            int n = sh.GetPropertyCount();
            for (int i = 0; i < n; i++)
            {
                var pname = sh.GetPropertyName(i);
                var ptype = sh.GetPropertyType(i);
                string val;
                switch (ptype)
                {
                    case ShaderPropertyType.Float: val = mat.GetFloat(pname).ToString("0.###"); break;
                    case ShaderPropertyType.Range: val = mat.GetFloat(pname).ToString("0.###"); break;
                    case ShaderPropertyType.Color: val = mat.GetColor(pname).ToString(); break;
                    case ShaderPropertyType.Vector: val = mat.GetVector(pname).ToString(); break;
                    case ShaderPropertyType.Texture: val = "<tex>"; break;
                    default: val = "?"; break;
                }
                sb.AppendLine($"      {ptype} {pname} = {val}");
            }
        }

        /// <summary>
        /// Walks up to the root, prepending each parent name, so a button under Menu under Canvas
        /// yields "Canvas/Menu/Button".
        /// </summary>
        private static string FullPath(Transform t)
        {
            string p = t.name;
            while (t.parent != null) { t = t.parent; p = t.name + "/" + p; }
            return p;
        }

        /// <summary>
        /// Formats a rect as (x,y,width,height) with up to two decimals.
        /// </summary>
        private static string R(Rect r)
            => $"({r.x:0.##},{r.y:0.##},{r.width:0.##},{r.height:0.##})";

        /// <summary>
        /// Writes one line per transform, indented two spaces per level, then recurses into every
        /// child, including inactive ones. The [+]/[-] mark reflects activeSelf, not whether a
        /// parent is inactive. RectTransforms add anchors, pivot, position, size and scale. Each
        /// component is then appended: CanvasScaler settings, the render mode of nested canvases,
        /// and type names for the rest. At depth 0 the canvas itself appears only by type name,
        /// since its header line was already written.
        /// </summary>
        private static void DumpNode(Transform t, int depth, System.Text.StringBuilder sb)
        {
            var indent = new string(' ', depth * 2);
            var rt = t as RectTransform;
            sb.Append(indent);
            sb.Append(t.gameObject.activeSelf ? "[+] " : "[-] ");
            sb.Append(t.name);
            if (rt != null)
                sb.Append($"  aMin={V2(rt.anchorMin)} aMax={V2(rt.anchorMax)} pivot={V2(rt.pivot)} pos={V2(rt.anchoredPosition)} size={V2(rt.sizeDelta)} scale={V3(rt.localScale)}");
            // Interesting components on this node.
            foreach (var comp in t.GetComponents<Component>())
            {
                if (comp == null) continue;
                if (comp is Transform) continue;
                if (comp is UnityEngine.UI.CanvasScaler cs)
                    sb.Append($" {{CanvasScaler mode={cs.uiScaleMode} ref={V2(cs.referenceResolution)}" +
                              $" match={cs.matchWidthOrHeight:0.##} scaleFactor={cs.scaleFactor:0.##}}}");
                else if (comp is Canvas canvas && depth > 0)
                    sb.Append($" {{Canvas {canvas.renderMode}}}"); // nested canvas child root
                else
                    // print other components by name only (less noise)
                    sb.Append($" <{comp.GetType().Name}>");
            }
            sb.AppendLine();
            for (int i = 0; i < t.childCount; i++) DumpNode(t.GetChild(i), depth + 1, sb);
        }

        /// <summary>
        /// Vectors are shown with one decimal for 2D values and two for 3D scale, keeping each node
        /// line short.
        /// </summary>
        private static string V2(Vector2 v) => $"({v.x:0.#},{v.y:0.#})";
        private static string V3(Vector3 v) => $"({v.x:0.##},{v.y:0.##},{v.z:0.##})";
    }
}
