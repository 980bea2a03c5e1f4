/*
 * Drives the plug-in through the example host in one process, covering loading and its config
 * file, the UI dump key, and widening at 3440x1440 against the 16:9 layout. The tests share state
 * (the host folder, the plug-in's static config entries, the object table), so each runs frames at
 * a known size first and puts back any setting, size or object it changes. Wide is 3440/1440 ≈
 * 2.3889: a widened value is its 16:9 value times Wide/(16/9) = 1.34375, and a side shift is
 * 200·(Wide − 16/9) ≈ 122.22. StartReadsTheSavedValueBack alone runs the example as a separate
 * process.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using HarmonyLib;
using RepoNativeUltrawide;
using UnityEngine;
using UnityEngine.Rendering.PostProcessing;
using Xunit;

public class LoadingTests
{
    [Fact]
    public void LoadingWritesDefaultsPatchesAndLogs()
    {
        Host.Frames(1920, 1080);
        // The stub's BaseUnityPlugin puts the file at BepInEx/config/<Guid>.cfg under the working
        // folder, which here is the host's.
        var config = File.ReadAllText(Path.Combine(Host.Folder, "BepInEx", "config", Plugin.Guid + ".cfg"));
        // [^\[]* lets the description, type and default lines sit between the header and the key
        // without crossing into the next section.
        Assert.Matches(@"\[Debug\][^\[]*\nDump UI Hierarchy Key = None\n", config);
        // Save writes keys in sorted order, so Enabled comes before Lens Distortion Fix in one
        // [General] block.
        Assert.Matches(@"\[General\][^\[]*\nEnabled = true\n[^\[]*\nLens Distortion Fix = true\n", config);
        // ManualLogSource pads the level to seven characters, hence the spaces after Info.
        Assert.Contains("[Info   :REPONativeUltrawide] REPONativeUltrawide 1.0.1 loaded (enabled=True).", Host.Log.ToString());

        var tick = Harmony.GetPatchInfo(AccessTools.Method(typeof(GraphicsManager), "Update"));
        // The postfix on GraphicsManager.Update must be owned by the plug-in's Guid.
        Assert.Contains(tick.Postfixes, p => p.owner == Plugin.Guid);
        // Clearing the flag and stepping one frame shows that something run every frame sets it
        // back to true.
        UltrawideHud.EnabledForPatch = false;
        PlayerLoop.Step();
        Assert.True(UltrawideHud.EnabledForPatch);
    }

    [Fact]
    public void StartReadsTheSavedValueBack()
    {
        // A fresh folder leaves the shared host folder's config untouched; the child's working
        // directory becomes its game folder, since Paths is built from it.
        var folder = Directory.CreateTempSubdirectory("ultrawide-start-").FullName;
        var config = Path.Combine(folder, "BepInEx", "config", Plugin.Guid + ".cfg");
        Directory.CreateDirectory(Path.GetDirectoryName(config));
        // Only Enabled is saved, to check that a saved value wins over the default and that the
        // other bound keys are still written back.
        File.WriteAllText(config, "[General]\nEnabled = false\n");

        // dotnet runs the example's own assembly with a 1920x1080 argument.
        var start = new ProcessStartInfo("dotnet", new[] { typeof(Game).Assembly.Location, "1920x1080" })
        {
            WorkingDirectory = folder,
            RedirectStandardOutput = true,
        };
        using var process = Process.Start(start);
        // Reading all output before WaitForExit keeps the child from blocking on a full output
        // pipe.
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();

        Assert.Contains("REPONativeUltrawide 1.0.1 loaded (enabled=False).", output);
        // Binding rewrites the whole file, so the key that was never saved appears with its
        // default.
        Assert.Contains("Lens Distortion Fix = true", File.ReadAllText(config));
    }
}

public class DumpTests
{
    private static string BepInEx => Path.Combine(Host.Folder, "BepInEx");

    /// <summary>
    /// Deletes earlier dumps so the result holds only this frame's files, binds the key, presses F8
    /// for the next Step, then unbinds it so later frames cannot dump.
    /// </summary>
    private static string[] PressF8(KeyCode bound)
    {
        foreach (var old in Directory.GetFiles(BepInEx, "ultrawide-ui-dump-*.txt")) File.Delete(old);
        Plugin.DumpKey.Value = bound;
        Input.PressKey(KeyCode.F8);
        PlayerLoop.Step();
        Plugin.DumpKey.Value = KeyCode.None;
        return Directory.GetFiles(BepInEx, "ultrawide-ui-dump-*.txt");
    }

    [Fact]
    public void BoundKeyDumpsCanvasesCamerasAndEffects()
    {
        Host.Frames(1920, 1080);
        // Exactly one dump file must come from the single frame.
        var dump = File.ReadAllText(Assert.Single(PressF8(KeyCode.F8)));

        // 1920/1080 ≈ 1.7778, printed to four places.
        Assert.Contains("Screen: 1920x1080  aspect=1.7778", dump);
        Assert.Contains("########## CANVAS 'HUD Canvas'  scene='Main'  renderMode=ScreenSpaceCamera", dump);
        Assert.Contains("{CanvasScaler mode=ScaleWithScreenSize ref=(720,405)", dump);
        Assert.Contains("\n    [+] Game Hud  aMin=(0.5,0.5) aMax=(0.5,0.5) pivot=(0.5,0.5) pos=(0,0) size=(720,405)", dump);
        Assert.Contains("[+] CAM 'HUD Camera' depth=0 ortho=True", dump);
        Assert.Contains("targetTexture='Render Texture Overlay' 720x405 fmt=ARGB32", dump);
        Assert.Contains("RawImage 'Render Texture Overlay' material='Overlay Material' shader='Custom/Overlay'", dump);
        Assert.Contains("Range _Strength = 0.6", dump);
        Assert.Contains("RT 'Render Texture Main' 720x405 fmt=ARGB32 created=True", dump);
        Assert.Contains("ChromaticAberration active=True enabled=True", dump);
        Assert.Contains("LensDistortion active=True", dump);
        Assert.Contains("VOL 'Post Process Volume' global=True", dump);
        // The volume layer mask is printed as eight hex digits.
        Assert.Contains("LAYER on 'Main Camera' volumeLayer.mask=0x00000100", dump);
    }

    [Fact]
    public void UnboundKeyWritesNothing()
    {
        Host.Frames(1920, 1080);
        // With no key bound, a pressed F8 writes no file.
        Assert.Empty(PressF8(KeyCode.None));
    }

    [Fact]
    public void UnwritableFolderLogsTheErrorAndTheDump()
    {
        Host.Frames(1920, 1080);
        Plugin.DumpKey.Value = KeyCode.F8;
        // With the BepInEx folder moved away the write fails with DirectoryNotFoundException; the
        // finally block moves it back and unbinds the key even if Step throws.
        Directory.Move(BepInEx, BepInEx + ".away");
        try
        {
            Input.PressKey(KeyCode.F8);
            PlayerLoop.Step();
        }
        finally
        {
            Directory.Move(BepInEx + ".away", BepInEx);
            Plugin.DumpKey.Value = KeyCode.None;
        }

        var log = Host.Log.ToString();
        Assert.Contains("[Error  :REPONativeUltrawide] Failed to write dump file: System.IO.DirectoryNotFoundException", log);
        // The dump text still reaches the log when the file cannot be written.
        Assert.Contains("=== REPONativeUltrawide UI dump ===", log);
    }
}

public class WideScreenTests
{
    /// <summary>
    /// 3440/1440 ≈ 2.3889.
    /// </summary>
    private const float Wide = 3440f / 1440f;
    private const string Page = "Menu Canvas/Menu Page Main/Content/";

    /// <summary>
    /// Elements whose sizeDelta.x is expected to scale by Wide/(16/9) ≈ 1.34375.
    /// </summary>
    private static readonly string[] Widened =
    {
        "HUD Canvas/HUD/Game Hud", "HUD Canvas/Fade Overlay", "HUD Canvas/Hurt Vignette", "HUD Canvas/Video Overlay",
        "HUD Canvas/Loading UI", "HUD Canvas/Splash Screen", "HUD Canvas/Tutorial/Tutorial Text Container",
        "HUD Canvas/Tutorial/Dummy Text Transform",
    };

    /// <summary>
    /// Single requires exactly one camera with this name among all loaded objects.
    /// </summary>
    private static Camera HudCamera => Resources.FindObjectsOfTypeAll<Camera>().Single(c => c.name == "HUD Camera");

    [Fact]
    public void HudAndRenderTexturesWidenThenComeBackAt16By9()
    {
        Host.Frames(1920, 1080);
        var overlay = (RenderTexture)RenderTextureMain.instance.overlayRawImage.texture;
        var main = RenderTextureMain.instance.renderTexture;
        // The 16:9 widths, kept to check both the scaled values and the restored ones.
        var widths = Widened.Select(p => Host.Ui(p).sizeDelta.x).ToArray();

        Host.Frames(3440, 1440);
        // 405·Wide = 967.5, which becomes 968 pixels; the height stays 405.
        Assert.Equal((968, 405), (overlay.width, overlay.height));
        // The HUD camera's aspect follows the texture: 968/405 ≈ 2.3901.
        Assert.Equal(968f / 405f, HudCamera.aspect, 4);
        Assert.Equal(968, main.width);
        // The raw images keep the unrounded 967.5 width, checked to two places.
        Assert.Equal(405 * Wide, Host.Ui("Render Texture Canvas/Render Texture Main").sizeDelta.x, 2);
        Assert.Equal(405 * Wide, Host.Ui("Render Texture Canvas/Render Texture Overlay").sizeDelta.x, 2);
        for (int i = 0; i < Widened.Length; i++)
            Assert.Equal(widths[i] * Wide / (16f / 9f), Host.Ui(Widened[i]).sizeDelta.x, 2);
        Assert.Equal(405f, Host.Ui(Widened[0]).sizeDelta.y);

        // Back at 16:9 every value returns exactly, so repeated frames never compound the scaling.
        Host.Frames(1920, 1080);
        Assert.Equal((720, 405), (overlay.width, overlay.height));
        Assert.Equal(720f / 405f, HudCamera.aspect, 4);
        Assert.Equal(720, main.width);
        Assert.Equal(720f, Host.Ui("Render Texture Canvas/Render Texture Main").sizeDelta.x);
        Assert.Equal(widths, Widened.Select(p => Host.Ui(p).sizeDelta.x));
    }

    [Fact]
    public void MenusSpreadToTheEdgesThenComeBackAt16By9()
    {
        Host.Frames(1920, 1080);
        string[] elements = { "Panel", "Button Play", "Menu Element Player Avatar", "Selection Box", "Scroll Box" };
        // The expected direction for each element: −1 moves left by the shift, 1 moves right, 0
        // stays.
        int[] sides = { -1, 1, 1, 0, -1 };
        var before = elements.Select(e => Host.Ui(Page + e).localPosition.x).ToArray();

        Host.Frames(3440, 1440);
        // (2.3889 − 1.7778)·200 ≈ 122.22.
        float shift = (Wide - 16f / 9f) * 200f;
        // 400·Wide + 40 ≈ 995.56 for both page backgrounds.
        Assert.Equal(400 * Wide + 40, Host.Ui(Page + "Background").rect.width, 2);
        Assert.Equal(400 * Wide + 40, Host.Ui("Menu Canvas/Menu Page Popup/Background").rect.width, 2);
        // The popup's Back button keeps its x of −250 at the wide size.
        Assert.Equal(-250f, Host.Ui("Menu Canvas/Menu Page Popup/Button Back").localPosition.x);
        for (int i = 0; i < elements.Length; i++)
            Assert.Equal(before[i] + sides[i] * shift, Host.Ui(Page + elements[i]).localPosition.x, 2);

        Host.Frames(1920, 1080);
        Assert.Equal(720f, Host.Ui(Page + "Background").rect.width);
        Assert.Equal(720f, Host.Ui("Menu Canvas/Menu Page Popup/Background").rect.width);
        // Positions return exactly to their 16:9 values.
        Assert.Equal(before, elements.Select(e => Host.Ui(Page + e).localPosition.x));
    }

    [Fact]
    public void LensAndAberrationToneDownWithoutCompounding()
    {
        Host.Frames(1920, 1080);
        var lens = Resources.FindObjectsOfTypeAll<LensDistortion>().Single();
        var aberration = Resources.FindObjectsOfTypeAll<ChromaticAberration>().Single();
        // factor = 1.7778/2.3889 ≈ 0.7442, the inverse of the width scale.
        float lensX = lens.intensityX.value, intensity = aberration.intensity.value, factor = 16f / 9f / Wide;

        // Five wide frames still leave the values scaled once, not by 0.7442 to the fifth.
        Host.Frames(3440, 1440, 5);
        Assert.Equal(lensX * factor, lens.intensityX.value, 4);
        Assert.Equal(intensity * factor, aberration.intensity.value, 4);
        Assert.True(lens.intensityX.overrideState && aberration.intensity.overrideState);

        // With the fix off for one wide frame both values go back to the originals; the fix is
        // switched on again before the assertion.
        Plugin.LensDistortionFix.Value = false;
        Host.Frames(3440, 1440);
        Plugin.LensDistortionFix.Value = true;
        Assert.Equal((lensX, intensity), (lens.intensityX.value, aberration.intensity.value));

        // A wide frame followed by a 16:9 frame ends exactly at the originals.
        Host.Frames(3440, 1440);
        Host.Frames(1920, 1080);
        Assert.Equal((lensX, intensity), (lens.intensityX.value, aberration.intensity.value));
    }

    [Fact]
    public void EffectLoadedAfterOneIsDestroyedIsFound()
    {
        Host.Frames(1920, 1080);
        // As on a scene change: the held effect goes and another one is loaded.
        var settings = Resources.FindObjectsOfTypeAll<PostProcessVolume>().Single().sharedProfile.settings;
        var old = Resources.FindObjectsOfTypeAll<LensDistortion>().Single();
        settings.Remove(old);
        UnityEngine.Object.Destroy(old);
        // Constructing it adds it to the stub's object table, where the search can find it.
        var lens = new LensDistortion();
        lens.intensityX.value = 0.5f;
        settings.Add(lens);

        Host.Frames(3440, 1440);
        // 0.5·0.7442 ≈ 0.3721.
        Assert.Equal(0.5f * (16f / 9f) / Wide, lens.intensityX.value, 4);
        // Returns to 16:9 so later tests start from the usual layout.
        Host.Frames(1920, 1080);
    }

    [Fact]
    public void NothingChangesWhenSwitchedOff()
    {
        Host.Frames(1920, 1080);
        var lens = Resources.FindObjectsOfTypeAll<LensDistortion>().Single();
        float lensX = lens.intensityX.value;
        // Switched off, a wide frame must leave the 16:9 values in place; the finally block turns
        // it back on for the other tests.
        Plugin.Enabled.Value = false;
        try
        {
            Host.Frames(3440, 1440);
            Assert.Equal(720, RenderTextureMain.instance.renderTexture.width);
            Assert.Equal(720f, Host.Ui(Widened[0]).sizeDelta.x);
            Assert.Equal(720f, Host.Ui(Page + "Background").rect.width);
            // The panel stays at x −220.
            Assert.Equal(-220f, Host.Ui(Page + "Panel").localPosition.x);
            Assert.Equal(lensX, lens.intensityX.value);
        }
        finally
        {
            Plugin.Enabled.Value = true;
        }
    }

    [Fact]
    public void HudElementsUnderTheGameHudMoveOutBySide()
    {
        Host.Frames(3440, 1440);
        // After Game.StartLevel, frames run again at the wide size before positions are read.
        Game.StartLevel();
        Host.Frames(3440, 1440);
        float offset = 200f * (Wide - 16f / 9f);
        var energy = Host.Ui("HUD Canvas/HUD/Game Hud/Energy").GetComponent<SemiUI>();
        var haul = Host.Ui("HUD Canvas/HUD/Game Hud/Haul").GetComponent<SemiUI>();
        var chat = Host.Ui("HUD Canvas/Chat").GetComponent<SemiUI>();

        // Energy moves left: 80 − 122.22 ≈ −42.22, and its hide position equals its show position.
        Assert.Equal(80 - offset, energy.showPosition.x, 2);
        Assert.Equal(energy.showPosition, energy.hidePosition);
        // Haul moves right: −50 + 122.22 ≈ 72.22, and its text rect moves the same way.
        Assert.Equal(-50 + offset, haul.showPosition.x, 2);
        Assert.Equal(haul.showPosition, haul.hidePosition);
        Assert.Equal(-50 + offset, haul.textRectTransform.anchoredPosition.x, 2);
        // Chat is not under Game Hud, so both of its positions stay at 110.
        Assert.Equal((110f, 110f), (chat.showPosition.x, chat.hidePosition.x));
        Host.Frames(1920, 1080);
    }

    [Fact]
    public void MarkersScaleOnceWithTheDiscoverCanvas()
    {
        // Five wide frames; the scale 405·Wide/720 = 1.34375 must apply only once.
        Host.Frames(3440, 1440, 5);
        float scale = 405 * Wide / 720;
        // 150·1.34375 ≈ 201.56.
        Assert.Equal(150 * scale, Host.Ui("Valuable Discover/Valuable Discover Graphic").localPosition.x, 2);
        // 60·1.34375 = 80.625.
        Assert.Equal(60 * scale, Host.Ui("Valuable Discover/Valuable Discover Graphic/Middle").sizeDelta.x, 2);

        // A marker that appears on a canvas without a positive size stays as the game placed it.
        var canvas = Host.Ui("Valuable Discover");
        // Here that means x 150 and a Middle width of 100, the stub RectTransform's default
        // sizeDelta.
        canvas.sizeDelta = Vector2.zero;
        var marker = new GameObject("Marker", typeof(RectTransform), typeof(ValuableDiscoverGraphic)).GetComponent<ValuableDiscoverGraphic>();
        marker.transform.parent = canvas;
        marker.middle = (RectTransform)new GameObject("Middle", typeof(RectTransform)).transform;
        // The new marker borrows the existing marker's target.
        marker.target = Host.Ui("Valuable Discover/Valuable Discover Graphic").GetComponent<ValuableDiscoverGraphic>().target;
        Host.Frames(3440, 1440);
        Assert.Equal(150f, marker.transform.localPosition.x, 2);
        Assert.Equal(100f, marker.middle.sizeDelta.x);
        // Restores the canvas size and destroys the marker so later tests see the usual scene.
        canvas.sizeDelta = new Vector2(720, 405);
        UnityEngine.Object.Destroy(marker.gameObject);
        Host.Frames(1920, 1080);
    }
}
