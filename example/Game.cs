// The start: does the host's part and no more. The working directory is the game folder. It
// builds the game objects that the plug-in works on, loads the plug-in as BepInEx does and runs
// frames. Arguments are steps, in order: WIDTHxHEIGHT sets that resolution and runs a second of
// frames; a key name such as F8 presses that key in the next frame.
using System;
using System.Linq;
using System.Threading;
using RepoNativeUltrawide;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.PostProcessing;
using UnityEngine.UI;

public static class Game
{
    public static void Main(string[] args)
    {
        Build();
        LoadPlugin();
        // The main menu's first frame: the level, and with it the HUD elements, starts after it.
        PlayerLoop.Step();
        StartLevel();
        foreach (var step in args)
        {
            var size = step.Split('x');
            if (size.Length == 2 && int.TryParse(size[0], out int width) && int.TryParse(size[1], out int height))
            {
                Screen.SetResolution(width, height, FullScreenMode.FullScreenWindow);
                // Paced as the game runs, so that dumps of separate steps get separate file names.
                for (int frame = 0; frame < 60; frame++)
                {
                    PlayerLoop.Step();
                    Thread.Sleep(16);
                }
            }
            else
            {
                Input.PressKey((KeyCode)Enum.Parse(typeof(KeyCode), step, true));
                PlayerLoop.Step();
            }
        }
    }

    /// <summary>As the loader does: the plug-in is a component of a GameObject of its own.</summary>
    public static void LoadPlugin() => new GameObject("Plug-in Loader").AddComponent<Plugin>();

    /// <summary>The game's objects at 16:9, with UI canvases 405 units high.</summary>
    public static void Build()
    {
        new GameObject("Graphics Manager", typeof(GraphicsManager));

        var profile = new PostProcessProfile { name = "Game Profile" };
        var lens = profile.AddSettings<LensDistortion>();
        lens.intensity.value = -20f;
        lens.intensityX.value = 0.8f;
        profile.AddSettings<ChromaticAberration>().intensity.value = 0.5f;
        var volume = new GameObject("Post Process Volume").AddComponent<PostProcessVolume>();
        volume.isGlobal = true;
        volume.sharedProfile = profile;

        // The game view and the HUD are drawn into render textures that the display canvas shows.
        var mainTexture = new RenderTexture(720, 405, 24) { name = "Render Texture Main" };
        var overlayTexture = new RenderTexture(720, 405, 24) { name = "Render Texture Overlay" };
        mainTexture.Create();
        overlayTexture.Create();
        var camera = new GameObject("Main Camera").AddComponent<Camera>();
        camera.targetTexture = mainTexture;
        camera.gameObject.AddComponent<PostProcessLayer>().volumeLayer.value = 1 << 8;
        var hudCamera = new GameObject("HUD Camera").AddComponent<Camera>();
        hudCamera.targetTexture = overlayTexture;
        hudCamera.orthographic = true;

        var display = Ui("Render Texture Canvas", null, 720, 405, typeof(Canvas));
        var main = Ui("Render Texture Main", display, 720, 405, typeof(RawImage), typeof(RenderTextureMain));
        main.GetComponent<RawImage>().texture = mainTexture;
        var overlay = Ui("Render Texture Overlay", display, 720, 405, typeof(RawImage)).GetComponent<RawImage>();
        overlay.texture = overlayTexture;
        overlay.material = new Material(new Shader("Custom/Overlay", ("_MainTex", ShaderPropertyType.Texture),
            ("_Color", ShaderPropertyType.Color), ("_Offset", ShaderPropertyType.Vector),
            ("_Strength", ShaderPropertyType.Range), ("_Scanlines", ShaderPropertyType.Float))) { name = "Overlay Material" };
        overlay.material.SetFloat("_Strength", 0.6f);
        overlay.material.SetFloat("_Scanlines", 240f);
        var renderTextureMain = main.GetComponent<RenderTextureMain>();
        renderTextureMain.renderTexture = mainTexture;
        renderTextureMain.overlayRawImage = overlay;

        var hud = Ui("HUD Canvas", null, 720, 405, typeof(Canvas), typeof(CanvasScaler), typeof(HUDCanvas));
        hud.GetComponent<Canvas>().renderMode = RenderMode.ScreenSpaceCamera;
        hud.GetComponent<CanvasScaler>().uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        hud.GetComponent<CanvasScaler>().referenceResolution = new Vector2(720, 405);
        Ui("Game Hud", Ui("HUD", hud, 720, 405), 720, 405);
        Ui("Fade Overlay", hud, 720, 405, typeof(Image), typeof(FadeOverlay));
        Ui("Hurt Vignette", hud, 720, 405, typeof(Image), typeof(HurtVignette));
        Ui("Video Overlay", hud, 720, 405, typeof(RawImage), typeof(VideoOverlay));
        Ui("Loading UI", hud, 720, 405, typeof(LoadingUI));
        Ui("Splash Screen", hud, 720, 405, typeof(SplashScreenUI));
        var tutorial = Ui("Tutorial", hud, 720, 405, typeof(TutorialUI));
        Ui("Tutorial Text Container", tutorial, 400, 60);
        Ui("Dummy Text Transform", tutorial, 400, 60);

        // The main page has no size of its own, so its parent lays it out; a full-page group
        // holds its elements.
        var menu = Ui("Menu Canvas", null, 720, 405, typeof(Canvas), typeof(CanvasScaler));
        var content = Ui("Content", Ui("Menu Page Main", menu, 0, 0, typeof(MenuPage), typeof(MenuPageMain)), 720, 405);
        var background = Ui("Background", content, 0, 0, typeof(Image));
        background.anchorMin = Vector2.zero;
        background.anchorMax = new Vector2(1, 1);
        Place(Ui("Panel", content, 200, 300, typeof(Image)), 0.5f, -220, 0);
        Place(Ui("Button Play", content, 120, 30, typeof(Image), typeof(Selectable)), 0.5f, 250, -150);
        Place(Ui("Menu Element Player Avatar", content, 100, 150, typeof(Image)), 0.5f, 0, 60);
        Place(Ui("Selection Box", content, 200, 30, typeof(Image), typeof(MenuSelectionBox)), 0.5f, -220, 100);
        Place(Ui("Scroll Box", content, 150, 100, typeof(MenuScrollBox)), 0.5f, 0, -120);
        var popup = Ui("Menu Page Popup", menu, 720, 405, typeof(MenuPage));
        Ui("Background", popup, 720, 405, typeof(Image));
        Place(Ui("Button Back", popup, 120, 30, typeof(Image), typeof(Selectable)), 0.5f, -250, -150);

        var discover = Ui("Valuable Discover", null, 720, 405, typeof(Canvas), typeof(ValuableDiscover));
        discover.GetComponent<ValuableDiscover>().canvasRect = discover;
        var marker = Ui("Valuable Discover Graphic", discover, 60, 40, typeof(ValuableDiscoverGraphic)).GetComponent<ValuableDiscoverGraphic>();
        marker.middle = Ui("Middle", marker.transform, 60, 40, typeof(Image));
        marker.target = new GameObject("Valuable").transform;
        marker.target.localPosition = new Vector3(150, 20, 0);
    }

    /// <summary>The level's HUD elements: one on each side of the Game Hud and one outside it.</summary>
    public static void StartLevel()
    {
        var hud = HUDCanvas.instance.transform;
        var gameHud = hud.Find("HUD/Game Hud");
        var energy = Place(Ui("Energy", gameHud, 120, 30, typeof(SemiUI)), 0, 80, 30);
        energy.GetComponent<SemiUI>().animateTheEntireObject = true;
        var haul = Place(Ui("Haul", gameHud, 120, 30, typeof(SemiUI)), 1, -80, -30);
        haul.GetComponent<SemiUI>().textRectTransform = Place(Ui("Haul Text", haul, 100, 20), 1, -50, -10);
        var chat = Place(Ui("Chat", hud, 200, 30, typeof(SemiUI)), 0, 110, 60);
        chat.GetComponent<SemiUI>().animateTheEntireObject = true;
    }

    private static RectTransform Ui(string name, Transform parent, float width, float height, params Type[] components)
    {
        var rect = (RectTransform)new GameObject(name, components.Prepend(typeof(RectTransform)).ToArray()).transform;
        rect.parent = parent;
        rect.sizeDelta = new Vector2(width, height);
        return rect;
    }

    /// <summary>Anchors the rect at one point of its parent (0 = bottom left, 1 = top right) and offsets it.</summary>
    private static RectTransform Place(RectTransform rect, float anchor, float x, float y)
    {
        rect.anchorMin = rect.anchorMax = new Vector2(anchor, anchor);
        rect.anchoredPosition = new Vector2(x, y);
        return rect;
    }
}
