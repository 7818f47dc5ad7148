/*
 * Drives the program end to end through its graphics features. Each test starts a World and steers
 * it with text commands: display size, frame counts, key presses, clicks and config changes. It
 * then checks the screen text, the state report, the saved config file and live engine values such
 * as QualitySettings.shadowDistance and the main render texture's size. Each World is disposed by
 * its using declaration when the test ends. The neural test also writes a model file and sets a
 * private static flag, and restores both in its finally block.
 */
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
    /// <summary>
    /// Reads the saved config file as plain text, so tests check persisted settings by their "Name
    /// = value" lines.
    /// </summary>
    static string Cfg(World w) => File.ReadAllText(Path.Combine(w.Folder, "config", "bravinex.repo.noxaraadminmenu.cfg"));

    /// <summary>
    /// Counts the features the native bridge currently holds. The neural test uses it to show that
    /// switching upscaler releases the feature.
    /// </summary>
    [DllImport("NGXBridge")] static extern int NGXBridge_HostFeatureCount();

    [Fact]
    public void GraphicsSectionChoicesAreSavedShownAndApplied()
    {
        using var world = World.Start();
        world.Run("display 2560 1080");
        world.Run("frames 24");
        // A display wider than 16:9 turns on the underlay, and the world texture is 853 wide
        // before any preset is chosen.
        Assert.True(UltrawideCanvasFix.UnderlayActive);
        Assert.Equal(853, RenderTextureMain.instance.renderTexture.width);
        world.Run("key F8");
        world.Run("click Settings");
        // Each click must answer "clicked", which confirms every button was found.
        foreach (string c in new[] { "Real ultrawide UI", "Sharp HUD", "Low", "DLSS", "FXAA" }) Assert.StartsWith("clicked", world.Run("click " + c));
        Assert.False(UltrawideCanvasFix.UnderlayActive);
        // After the choices, the underlay is off and the width is 640.
        Assert.Equal(640, RenderTextureMain.instance.renderTexture.width);
        world.Run("type graphics-fov 90");
        world.Run("click Vertical FOV > Apply");
        string screen = world.Run("screen");
        foreach (string s in new[] { "Current preset: Low", "Upscaler: DLSS   ·   AA: FXAA", "graphics-fov: 90", "[ OFF ]  Real ultrawide UI", "[ ON ]   Sharp HUD" })
            Assert.Contains(s, screen);
        foreach (string s in new[] { "Preset = Low", "Upscaler = DLSS", "Anti-aliasing = FXAA", "Vertical FOV = 90", "Ultrawide UI fix = false", "Sharp HUD = true" })
            Assert.Contains(s, Cfg(world));
        // The Low preset sets 25 m, where the stub's engine default is 150 m.
        Assert.Equal(25f, QualitySettings.shadowDistance);
        Assert.Contains("anti-aliasing FastApproximateAntialiasing", world.Run("state"));
        // The anti-aliasing mode follows the SMAA row: Off clears it, and Auto picks SMAA over the
        // FXAA choice made above.
        world.Run("click SMAA > Off");
        Assert.Contains("anti-aliasing None", world.Run("state"));
        world.Run("click SMAA > Auto");
        Assert.Contains("anti-aliasing SubpixelMorphologicalAntialiasing", world.Run("state"));

        world.Run("click Auto-tune this PC");
        world.Run("frames 60");
        // After 60 frames auto-tune is still on the first of four presets. Stopping it puts back
        // the preset chosen before.
        Assert.Contains("Auto-tune: measuring Ultra (1/4)", world.Run("screen"));
        world.Run("click Stop auto-tune");
        Assert.Contains("Auto-tune stopped; preset Low restored.", world.Run("screen"));
        world.Run("click Auto-tune this PC");
        // A second run that is left alone finishes within 200 frames. It settles on Ultra, shows
        // the result and saves it.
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
        // The width stays 640 and the height follows the display's aspect: 640 × 1080 / 1440 = 480
        // and 640 × 1080 / 1920 = 360. The raw image showing the texture is stretched to its
        // parent's full span (anchorMax is one).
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
        // The config command echoes the section, key and new value.
        Assert.Equal("Graphics.Show overlay = true", world.Run("config Graphics Show overlay true"));
        string screen = world.Run("screen");
        Assert.Contains("REPOFidelity  60 fps  16.7 ms", screen);
        // With no preset chosen the overlay shows Auto resolving to Medium, with a 45 m shadow
        // distance.
        Assert.Contains("Preset Auto (Medium)  shadows 45 m", screen);
        Assert.Contains("Enemy nearest object:", screen);
    }

    [Fact]
    public void CpuAndGraphicsPatchesRunWhereTheGameRunsThem()
    {
        using var world = World.Start();
        // The roaming duck turns to the nearest object, looked up once per 0.25 s.
        Enemy enemy = World.FindEnemy("Duck").Enemy;
        Vector3 at = enemy.CenterTransform.position;
        world.Run($"move Diamond {at.x + 1} {at.y} {at.z}");
        // The first move is seen at once. After the teleport, one frame still shows the old point,
        // and the next lookup has come by 15 frames later.
        Assert.Equal(at + Vector3.right, enemy.LookAtPoint);
        var diamond = Object.FindObjectsByType<PhysGrabObject>(FindObjectsSortMode.None).First(p => p.name.Contains("Diamond"));
        diamond.Teleport(at + Vector3.left, Quaternion.identity);
        world.Frames(1);
        Assert.Equal(at + Vector3.right, enemy.LookAtPoint);
        world.Frames(15);
        Assert.Equal(at + Vector3.left, enemy.LookAtPoint);

        // A gun taken out of a slot is force-grabbed and keeps updating while held; dropped, it comes to rest, the engine puts it
        // to sleep and its updates are skipped like the other idle props'.
        world.Run("grab me Gun");
        world.Run("key Alpha1");
        world.Run("key Alpha1");
        string held = world.Run("frames 30") + world.Run("state");
        Assert.Contains("holds Item Gun Handgun", held);
        // Held, the gun counts 11 skipped updates after 30 frames. Once dropped, 30 more frames
        // add just one more.
        Assert.Contains("grabbable object updates skipped 11", held);
        world.Run("drop me");
        Assert.Contains("grabbable object updates skipped 12", world.Run("frames 30") + world.Run("state"));

        // The player's grab ray discovers an orb in view; a far avatar beyond 1.1 x the fog end skips its cosmetic updates;
        // the explosion's flash and the gun's light lose their shadows; the game's render size is left alone.
        world.Run("kill Duck");
        world.Run("move \"Enemy Valuable\" -3 1.6 -9");
        world.Run("join Guest 76561198000000002 mod");
        world.Run("move Guest 10 0 12");
        world.Run("explode 0 1 -8");
        string state = world.Run("state");
        Assert.Contains("3 discovered", state);
        // With the feature on: a 45 m shadow distance, no light casting shadows, a 0x0 render size
        // and 6 skipped cosmetic updates.
        Assert.Contains("Graphics: shadow distance 45 m · lights casting shadows 0 · render size 0x0 · extraction screen offset -0.002 m · cosmetic updates skipped 6", state);

        // Off: the game's own shadow distance, lights, render size and avatar updates; the spectate camera still caps shadows.
        world.Run("config Graphics Enabled false");
        world.Run("explode 0 1 -8");
        // Off, every figure returns to the game's own values: 150 m, one shadow-casting light and
        // a 960x540 render size, with nothing skipped.
        Assert.Contains("Graphics: shadow distance 150 m · lights casting shadows 1 · render size 960x540 · extraction screen offset -0.002 m · cosmetic updates skipped 0 · grabbable object updates skipped 0", world.Run("state"));
        world.Run("kill me");
        // Even with the feature off, dying and spectating brings back the 45 m cap.
        Assert.Contains("Graphics: shadow distance 45 m", world.Run("state"));
        world.Run("config Graphics Extraction point flicker fix false");
        world.Run("level next");
        world.Run("level next");
        // With the flicker fix off, the offset reads zero once two new levels have loaded.
        Assert.Contains("extraction screen offset 0.000 m", world.Run("state"));
    }

    [Fact]
    public void NeuralProbeRefusesAShortModelAndRunsThroughTheBridge()
    {
        string model = NeuralRenderer.ModelPath;
        FieldInfo probed = typeof(NeuralRenderer).GetField("_probed", BindingFlags.NonPublic | BindingFlags.Static);
        try
        {
            // The first, 1000-byte model is refused. The second, 100,000,000 bytes, is accepted,
            // and only that size runs the rest of the loop body.
            foreach (long size in new[] { 1000L, 100000000L })
            {
                using (var file = File.Create(model)) file.SetLength(size);
                // Clearing _probed makes the new World probe the model again rather than reuse the
                // earlier result.
                probed.SetValue(null, false);
                using var world = World.Start();
                // Names a graphics card for the World, before the upscaler state is checked.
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
                // Choosing the other upscaler turns the pass off and leaves the bridge holding no
                // feature.
                Assert.Equal(0, NGXBridge_HostFeatureCount());
                // A working size the bridge refuses: the feature is not created and the pass says so.
                world.Run("config \"Graphics - Neural\" Max ratio 1");
                world.Run("click DLSS");
                world.Run("config Graphics Show overlay true");
                Assert.Contains("Upscaler DLSS: unavailable (pass disabled, see the log)", world.Run("screen"));
            }
        }
        finally
        {
            // Removes the model file and clears the flag so neither outlasts this test.
            File.Delete(model);
            probed.SetValue(null, false);
        }
    }
}
