using Example;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class UltrawideTests
{
    static T Hud<T>(string name) where T : Component => HUDCanvas.instance.rect.Find(name).GetComponent<T>();

    [Fact]
    public void NarrowAndWideScreensSetCameraMenuAndHudViewsAndTheMenuFog()
    {
        using var world = World.Start();
        Camera eyes = Camera.main;
        Assert.Equal(70f, eyes.fieldOfView);
        // On 4:3 the vertical view widens so the horizontal view stays that of 16:9.
        Assert.Contains("View 1440x1080 · camera fov 86.07 aspect 1.333 · world texture 640x480", world.Run("display 1440 1080") + world.Run("state"));
        Assert.Equal(86.07f, CameraZoom.Instance.playerZoomDefault, 0.01f);
        // The HUD camera shows the 16:9 width too, and the cursor's 16:9 band is mapped onto the whole height.
        Assert.Equal(20f / 3f, CameraOverlay.instance.overlayCamera.orthographicSize, 0.001f);
        Assert.Equal(4f / 3f, Hud<Image>("Fade").transform.localScale.y, 0.001f);
        Input.HostMouse(new Vector3(0f, 135f, 0f));
        Assert.Equal(0f, SemiFunc.UIMousePosToUIPos().y, 0.01f);
        world.Run("key F8");
        world.Run("click Settings");
        world.Run("type graphics-fov 90");
        world.Run("click Vertical FOV > Apply");
        world.Run("frames 1");
        Assert.Equal(90f, eyes.fieldOfView);

        // The menu camera of the lobby menu follows the same rules.
        world.Run("level lobby");
        Camera menu = CameraNoPlayerTarget.instance.cam;
        Assert.Equal(90f, CameraZoom.Instance.playerZoomDefault);
        Assert.Equal(90f, menu.fieldOfView);
        world.Run("type graphics-fov 0");
        world.Run("click Vertical FOV > Apply");
        Assert.Equal(75.18f, menu.fieldOfView, 0.01f);
        Assert.Equal(86.07f, CameraZoom.Instance.playerZoomDefault, 0.01f);

        // On 2560x1080 the menu camera keeps its own view at the screen's aspect, and the menu fog comes nearer.
        world.Run("display 2560 1080");
        world.Run("frames 24");
        Assert.Contains("menu camera fov 60 aspect 2.37 · fog 0-180 m", world.Run("state"));
        Assert.StartsWith("clicked", world.Run("click Real ultrawide UI"));
        Assert.Contains("menu camera fov 60 aspect 2.37 · fog 0-300 m", world.Run("state"));
    }

    [Fact]
    public void WideScreenHudFixesApplyAndComeOffWithTheirSettings()
    {
        using var world = World.Start();
        world.Run("display 2560 1080");
        world.Run("key F8");
        world.Run("click Settings");
        world.Run("click Sharp HUD");
        world.Run("frames 5");
        Camera overlay = CameraOverlay.instance.overlayCamera, eyes = Camera.main;
        Assert.Equal(2560f / 1080f, overlay.aspect, 0.001f);
        Assert.Equal((2560, 1080), (overlay.targetTexture.width, overlay.targetTexture.height));
        // The centred 16:9 band of the cursor is mapped onto the whole HUD width.
        Input.HostMouse(new Vector3(320f, 540f, 0f));
        Assert.Equal(0f, SemiFunc.UIMousePosToUIPos().x, 0.01f);
        Vector3 ahead = eyes.transform.position + eyes.transform.forward * 5f;
        Assert.Equal(1280f, SemiFunc.UIWorldToCanvasPosition(ahead).x, 0.1f);
        var frame = new GameObject("Discover").AddComponent<ValuableDiscoverGraphic>();
        frame.target = new GameObject("Loot");
        frame.target.transform.position = ahead + eyes.transform.right;
        float wide = frame.RendererBoundsInScreenSpace().xMin;
        // Covers stretch, edge art reaches past the screen's edge, parked elements move out and what still shows is culled.
        Assert.Equal(4f / 3f, Hud<Image>("Fade").transform.localScale.x, 0.001f);
        var edge = (RectTransform)Hud<Image>("Gradient Left").transform;
        Assert.Equal(2.12f, edge.localScale.x, 0.001f);
        Assert.Equal(-978f, edge.anchoredPosition.x, 0.1f);
        var bar = Hud<SemiUI>("Energy");
        Assert.Equal(-1328f, bar.hidePosition.x, 0.1f);
        Assert.Equal(bar.hidePosition, bar.hidePositionCurrent);
        Assert.True(Hud<Image>("Energy").canvasRenderer.cull);

        // Without the unstretched HUD everything goes back; the sharp HUD keeps the texture's 16:9 shape.
        Assert.StartsWith("clicked", world.Run("click Unstretched ultrawide HUD"));
        Assert.Equal((1920, 1080), (overlay.targetTexture.width, overlay.targetTexture.height));
        Assert.Equal(240f, SemiFunc.UIMousePosToUIPos().x, 0.01f);
        Assert.Equal(1f, Hud<Image>("Fade").transform.localScale.x);
        Assert.Equal((1f, -810f), (edge.localScale.x, edge.anchoredPosition.x));
        Assert.Equal(new Vector2(-1000f, 0f), bar.hidePosition);
        Assert.False(Hud<Image>("Energy").canvasRenderer.cull);
        Assert.StartsWith("clicked", world.Run("click Real ultrawide UI"));
        Assert.Equal(960f, SemiFunc.UIWorldToCanvasPosition(ahead).x, 0.1f);
        // The world is drawn at 16:9 again and the frame stays on the object.
        Assert.Equal(wide, frame.RendererBoundsInScreenSpace().xMin, 0.001f);
        Assert.StartsWith("clicked", world.Run("click Sharp HUD"));
        Assert.Equal((640, 360), (overlay.targetTexture.width, overlay.targetTexture.height));

        // A level built on a 3440x1440 window has the game's 16:9 HUD canvas: the bar is pushed by the extra 338 and the edge art extended.
        world.Run("click Real ultrawide UI");
        world.Run("click Unstretched ultrawide HUD");
        world.Run("display 3440 1440");
        world.Run("level next");
        Assert.Equal(-1338f, Hud<SemiUI>("Energy").hidePosition.x, 0.1f);
        Assert.True(Hud<Image>("Gradient Left").transform.localScale.x > 1f);
    }

    [Fact]
    public void SwitchingTheModuleOffOnAWideScreenShowsTheSixteenByNineViewToCompare()
    {
        using var world = World.Start();
        world.Run("display 2560 1080");
        Assert.Equal("Graphics.Enabled = false", world.Run("config Graphics Enabled false"));
        Assert.Contains("View 2560x1080 · camera fov 70 aspect 1.778 · world texture 640x360", world.Run("state"));
        Assert.False(REPOFidelity.Settings.UltrawideUiFix);
        world.Run("config Graphics Enabled true");
        Assert.True(REPOFidelity.Settings.UltrawideUiFix);
        Assert.Contains("View 2560x1080 · camera fov 70 aspect 2.369 · world texture 853x360", world.Run("state"));
    }
}
