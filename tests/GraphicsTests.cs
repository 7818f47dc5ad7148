using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Example;
using REPOFidelity.Patches;
using REPOFidelity.Upscalers;
using UnityEngine;
using Xunit;

public class GraphicsTests
{
    static string Cfg(World w) => File.ReadAllText(Path.Combine(w.Folder, "config", "bravinex.repo.noxaraadminmenu.cfg"));

    [DllImport("NGXBridge")] static extern int NGXBridge_HostFeatureCount();

    [Fact]
    public void GraphicsSectionChoicesAreSavedShownAndApplied()
    {
        using var world = World.Start();
        Screen.HostSetSize(2560, 1080);
        world.Run("frames 40");
        Assert.True(UltrawideCanvasFix.UnderlayActive);
        Assert.Equal(853, RenderTextureMain.instance.renderTexture.width);
        world.Run("key F8");
        world.Run("click Settings");
        foreach (string c in new[] { "Real ultrawide UI", "Sharp HUD", "Low", "DLSS", "FXAA" }) Assert.StartsWith("clicked", world.Run("click " + c));
        Assert.False(UltrawideCanvasFix.UnderlayActive);
        Assert.Equal(640, RenderTextureMain.instance.renderTexture.width);
        world.Run("type graphics-fov 90");
        world.Run("click Vertical FOV > Apply");
        string screen = world.Run("screen");
        foreach (string s in new[] { "Current preset: Low", "Upscaler: DLSS   ·   AA: FXAA", "graphics-fov: 90", "[ OFF ]  Real ultrawide UI", "[ ON ]   Sharp HUD" })
            Assert.Contains(s, screen);
        foreach (string s in new[] { "Preset = Low", "Upscaler = DLSS", "Anti-aliasing = FXAA", "Vertical FOV = 90", "Ultrawide UI fix = false", "Sharp HUD = true" })
            Assert.Contains(s, Cfg(world));
        Assert.Equal(25f, QualitySettings.shadowDistance);

        world.Run("click Auto-tune this PC");
        world.Run("frames 60");
        Assert.Contains("Auto-tune: measuring Ultra (1/4)", world.Run("screen"));
        world.Run("click Stop auto-tune");
        Assert.Contains("Auto-tune stopped; preset Low restored.", world.Run("screen"));
        world.Run("click Auto-tune this PC");
        world.Run("frames 200");
        screen = world.Run("screen");
        Assert.Contains("Auto-tune chose Ultra: 16.7 ms per frame", screen);
        Assert.Contains("Current preset: Ultra", screen);
        Assert.Contains("Auto-tuned preset = Ultra", Cfg(world));
    }

    [Fact]
    public void ScreenSizeChangesReshapeTheWorldTextureAndBack()
    {
        using var world = World.Start();
        world.Run("frames 5");
        RenderTexture texture = RenderTextureMain.instance.renderTexture;
        world.Run("display 1440 1080");
        Assert.True(UltrawideCanvasFix.UnderlayActive);
        Assert.Equal((640, 480), (texture.width, texture.height));
        Assert.Equal(Vector2.one, Object.FindObjectsByType<UnityEngine.UI.RawImage>(FindObjectsSortMode.None).First(i => i.texture == texture).rectTransform.anchorMax);
        world.Run("display 1920 1080");
        Assert.False(UltrawideCanvasFix.UnderlayActive);
        Assert.Equal((640, 360), (texture.width, texture.height));
    }

    [Fact]
    public void OverlayShowsItsLinesWhenItsSettingIsOn()
    {
        using var world = World.Start();
        world.Run("frames 20");
        Assert.DoesNotContain("REPOFidelity", world.Run("screen"));
        Assert.Equal("Graphics.Show overlay = true", world.Run("config Graphics Show overlay true"));
        string screen = world.Run("screen");
        Assert.Contains("REPOFidelity  60 fps  16.7 ms", screen);
        Assert.Contains("Preset Auto (Medium)  shadows 45 m", screen);
        Assert.Contains("Enemy nearest object:", screen);
    }

    [Fact]
    public void CpuPatchesCacheEnemyLookupsSkipIdlePropsAndThrottleFarAvatars()
    {
        using var world = World.Start();
        // The enemy's nearest object is cached for 0.25 s.
        Enemy enemy = World.FindEnemy("Duck").Enemy;
        Vector3 at = enemy.CenterTransform.position;
        var diamond = Object.FindObjectsByType<PhysGrabObject>(FindObjectsSortMode.None).First(p => p.name.Contains("Diamond"));
        diamond.Teleport(at + Vector3.right, Quaternion.identity);
        world.Frames(1);
        Assert.Equal(at + Vector3.right, SemiFunc.EnemyGetNearestPhysObject(enemy));
        diamond.Teleport(at + Vector3.left, Quaternion.identity);
        world.Frames(5);
        Assert.Equal(at + Vector3.right, SemiFunc.EnemyGetNearestPhysObject(enemy));
        world.Frames(12);
        Assert.Equal(at + Vector3.left, SemiFunc.EnemyGetNearestPhysObject(enemy));

        // A gun out of a slot is a loose body; once it rests asleep its updates are skipped, an awake prop's are not.
        world.Run("grab me Gun");
        world.Run("key Alpha1");
        world.Run("key Alpha1");
        var gun = Object.FindObjectsByType<PhysGrabObject>(FindObjectsSortMode.None).First(p => p.name.Contains("Gun"));
        Assert.False(gun.rb.isKinematic);
        gun.rb.Sleep();
        gun.OverrideIndestructible(1f);
        diamond.OverrideIndestructible(1f);
        world.Frames(30);
        Assert.Equal(1f, gun.overrideIndestructibleTimer);
        Assert.True(diamond.overrideIndestructibleTimer < 0.6f);

        // With fog, avatars beyond 1.1 x the fog end skip their cosmetic updates.
        world.Run("join Guest 76561198000000002 mod");
        var far = world.FindAvatar("Guest").GetComponent<PlayerAvatarEyelids>();
        var near = world.FindAvatar("me").GetComponent<PlayerAvatarEyelids>();
        RenderSettings.fog = true;
        RenderSettings.fogEndDistance = 10f;
        world.Run("move Guest 10 0 12");
        int farFrames = far.animatedFrames, nearFrames = near.animatedFrames;
        world.Frames(10);
        Assert.Equal(farFrames, far.animatedFrames);
        Assert.Equal(nearFrames + 10, near.animatedFrames);
        RenderSettings.fog = false;
        world.Frames(10);
        Assert.Equal(farFrames + 10, far.animatedFrames);
    }

    [Fact]
    public void NeuralProbeRefusesAMissingOrShortModelAndRunsThroughTheBridge()
    {
        string model = NeuralRenderer.ModelPath;
        FieldInfo probed = typeof(NeuralRenderer).GetField("_probed", BindingFlags.NonPublic | BindingFlags.Static);
        try
        {
            foreach (long size in new[] { -1L, 1000L, 100000000L })
            {
                File.Delete(model);
                if (size >= 0) using (var file = File.Create(model)) file.SetLength(size);
                probed.SetValue(null, false);
                using var world = World.Start();
                world.Run("gpu NVIDIA GeForce RTX 5080");
                if (size < 100000000L)
                {
                    Assert.False(NeuralPass.Active);
                    Assert.Equal("nvngx_dlssnr.dll missing or truncated", NeuralRenderer.Reason);
                    continue;
                }
                Assert.True(NeuralRenderer.Ready);
                Assert.Equal("neural 480x270", NeuralPass.Describe());
                // The world camera renders into the texture each frame and the pass evaluates it.
                Assert.Contains("neural features 1, evaluations 16", world.Run("state"));
                Assert.Contains("neural features 1, evaluations 17", world.Run("frames 1") + world.Run("state"));
                world.Run("key F8");
                world.Run("click Settings");
                world.Run("click FSR");
                Assert.False(NeuralPass.Active);
                Assert.Equal(0, NGXBridge_HostFeatureCount());
            }
        }
        finally
        {
            File.Delete(model);
            probed.SetValue(null, false);
        }
    }
}
