// Stand-in for the game's own classes that the plug-in patches and reads. Each holds only the
// fields and methods that the plug-in, the example and the tests touch, and does its part plainly.
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public class GraphicsManager : MonoBehaviour
{
    public static GraphicsManager instance;

    private void Awake() => instance = this;

    // The game applies its graphics settings here each frame; the plug-in's tick is a postfix on it.
    private void Update()
    {
    }

    /// <summary>Rebuilds the main render texture's width from its height and the screen's aspect.</summary>
    public void UpdateRenderSize()
    {
        var main = RenderTextureMain.instance;
        main.textureWidthOriginal = Mathf.Round(main.textureHeightOriginal * Screen.width / Screen.height);
    }
}

public class RenderTextureMain : MonoBehaviour
{
    public static RenderTextureMain instance;
    public RenderTexture renderTexture;
    public RawImage overlayRawImage;
    // Private in the game; internal here so that GraphicsManager can rebuild the width.
    internal float textureWidthOriginal;
    internal float textureHeightOriginal;

    private void Awake() => instance = this;

    private void Start()
    {
        textureWidthOriginal = renderTexture.width;
        textureHeightOriginal = renderTexture.height;
    }

    // The main render texture takes its size from the two fields each frame.
    private void Update()
    {
        int width = (int)textureWidthOriginal, height = (int)textureHeightOriginal;
        if (renderTexture.width == width && renderTexture.height == height) return;
        renderTexture.Release();
        renderTexture.width = width;
        renderTexture.height = height;
        renderTexture.Create();
    }
}

public class HUDCanvas : MonoBehaviour
{
    public static HUDCanvas instance;

    private void Awake() => instance = this;
}

public class LoadingUI : MonoBehaviour
{
    public static LoadingUI instance;

    private void Awake() => instance = this;
}

public class FadeOverlay : MonoBehaviour
{
}

public class HurtVignette : MonoBehaviour
{
}

public class VideoOverlay : MonoBehaviour
{
}

public class SplashScreenUI : MonoBehaviour
{
}

public class TutorialUI : MonoBehaviour
{
}

/// <summary>A HUD element that the game slides between a show and a hide position.</summary>
public class SemiUI : MonoBehaviour
{
    public bool animateTheEntireObject;
    public RectTransform textRectTransform;
    public Vector2 showPosition;
    public Vector2 hidePosition;

    private RectTransform Animated => animateTheEntireObject ? (RectTransform)transform : textRectTransform;

    // Both positions start where the animated rect sits.
    private void Start() => showPosition = hidePosition = Animated.anchoredPosition;

    // Always shown here: the rect sits at its show position.
    private void Update() => Animated.anchoredPosition = showPosition;
}

public class MenuPage : MonoBehaviour
{
}

public class MenuPageMain : MonoBehaviour
{
}

public class MenuPageLobby : MonoBehaviour
{
}

public class MenuPageEsc : MonoBehaviour
{
}

public class MenuPageSettings : MonoBehaviour
{
}

public class MenuPageSettingsPage : MonoBehaviour
{
}

public class MenuSelectionBox : MonoBehaviour
{
}

public class MenuScrollBox : MonoBehaviour
{
}

public class ValuableDiscover : MonoBehaviour
{
    public static ValuableDiscover instance;
    public RectTransform canvasRect;

    private void Awake() => instance = this;
}

/// <summary>The marker drawn around a discovered valuable on the discover canvas.</summary>
public class ValuableDiscoverGraphic : MonoBehaviour
{
    /// <summary>The discovered valuable, placed in the discover canvas's space.</summary>
    public Transform target;
    public RectTransform middle;
    private Vector2 middleTargetSizeNew;

    // The game writes a new middle target when the marker appears.
    private void Start() => middleTargetSizeNew = middle.sizeDelta;

    // Kept out of line so that the plug-in's patch on it holds where Update calls it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private Vector3 GetScreenPosition() => ValuableDiscover.instance.canvasRect.InverseTransformPoint(target.position);

    private void Update()
    {
        transform.localPosition = GetScreenPosition();
        middle.sizeDelta = middleTargetSizeNew;
    }
}
