// Drives the mod as the loader and the game do, through the example's host, in a scene of a main camera,
// the local rig and two other players, Alice's head at x = 10 and Bob's at x = 20.
using System;
using System.IO;
using System.Linq;
using BoneLib;
using BoneLib.BoneMenu;
using Il2CppSLZ.Marrow;
using SpectatorMod;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class SpectatorTests
{
    /// <summary>
    /// With the head at (10, 1.7, 0) and not turned, the default offsets of 0.14 forward and 0.10
    /// up give (10, 1.80, 0.14); Bob's is the same, 10 further along x.
    /// </summary>
    private const string AtAlice = "camera at (10.00, 1.80, 0.14)";
    private const string AtBob = "camera at (20.00, 1.80, 0.14)";

    /// <summary>
    /// The scene and the host are static, so every test rebuilds them, and the saved settings are
    /// deleted so each test starts from the defaults.
    /// </summary>
    public SpectatorTests()
    {
        if (Directory.Exists("UserData")) Directory.Delete("UserData", true);
        Host.Start("Alice", "Bob");
    }

    /// <summary>
    /// Plays each line as one frame, in order, and returns only what the last frame saw.
    /// </summary>
    private static string Frames(params string[] lines) => lines.Select(Host.Frame).ToArray().Last();

    private static T[] Find<T>() where T : Component => UnityEngine.Object.FindObjectsOfType<T>();

    [Fact]
    public void LoadLogsAndMakesDefaultSettingsAndTheMenuPage()
    {
        var log = new StringWriter();
        // Start runs again after the output is captured, because the constructor's load has
        // already printed its message.
        Console.SetOut(log);
        Host.Start("Alice", "Bob");

        Assert.Contains("Spectator Mod v2.5.5 Initialized!", log.ToString());
        Assert.True(SpectatorModMain.PrefIsEnabled.Value && SpectatorModMain.PrefNoiseEffect.Value);
        Assert.Equal(SpectatorModMain.ControllerSide.Left, SpectatorModMain.PrefController.Value);
        Assert.Equal(new[] { 0.16f, 0.14f, 0.10f }, new[] { SpectatorModMain.PrefNoiseAlpha.Value, SpectatorModMain.PrefHeadForward.Value, SpectatorModMain.PrefHeadUp.Value });
        Page page = Page.Root.Elements.OfType<Page>().Last();
        Assert.Equal("Spectator Mod", page.ElementName);
        Assert.Equal(new[] { "Mod Enabled", "Controller Side", "Noise Effect", "Noise Alpha", "Camera Forward", "Camera Up" },
            page.Elements.Select(e => e.ElementName));
    }

    [Fact]
    public void KStartsAtTheFirstPlayersHeadInPlaceOfTheMainCamera()
    {
        Assert.Equal($"0.1s  {AtAlice}, noise shown, alpha 0.16", Host.Frame("K"));
        Assert.Equal(100f, Host.SpectatorCamera.depth);
        Assert.False(Host.MainCamera.enabled);
    }

    [Fact]
    public void WithNoOtherPlayerNothingStarts()
    {
        Host.Start();
        Assert.EndsWith("main camera", Host.Frame("K"));
        Assert.True(Host.MainCamera.enabled);
    }

    [Theory]
    [InlineData(0.25f, true)]
    [InlineData(0.31f, false)]
    public void BTapCountsOnlyWhenReleasedWithinHoldTime(float wait, bool starts)
    {
        Host.Frame("LB");
        // The release frame comes wait + 0.1 s after the press, so 0.35 s must still count as a
        // tap and 0.41 s must not.
        Time.time += wait;
        Assert.Equal(starts, Host.Frame("").Contains(AtAlice));
    }

    [Fact]
    public void TapsCycleToTheNextPlayerAndWrapToTheFirst()
    {
        Host.Frame("K");
        // Each tap is B held for one frame and released on the next: Alice goes to Bob, then wraps
        // back to Alice.
        Assert.Contains(AtBob, Frames("LB", ""));
        Assert.Contains(AtAlice, Frames("LB", ""));
    }

    [Fact]
    public void CyclingWhenEveryPlayerHasGoneEndsSpectating()
    {
        Host.Frame("K");
        foreach (RigManager rig in Find<RigManager>().Where(r => r != Player.RigManager)) UnityEngine.Object.Destroy(rig.gameObject);
        Assert.EndsWith("main camera", Frames("", "K"));
        Assert.True(Host.MainCamera.enabled);
    }

    [Fact]
    public void CameraFollowsTheHeadAsItMovesAndTurns()
    {
        Host.Frame("K");
        Transform head = Find<Transform>().Single(t => t.gameObject.name == "Alice Head");
        head.position = new Vector3(5f, 2f, 0f);
        // A quarter turn about y: forward becomes (1, 0, 0) and up stays (0, 1, 0), so the camera
        // sits at (5, 2, 0) + (0.14, 0, 0) + (0, 0.10, 0) = (5.14, 2.10, 0.00).
        head.rotation = new Quaternion(0f, 0.70710677f, 0f, 0.70710677f);

        Assert.Contains("camera at (5.14, 2.10, 0.00)", Host.Frame(""));
        Assert.Equal(head.rotation, Host.SpectatorCamera.transform.rotation);
    }

    [Fact]
    public void NoiseTextureIsRefilledOnTheThirdFrame()
    {
        Host.Frame("K");
        // The noise quad is the only MeshRenderer in the scene while spectating.
        var texture = (Texture2D)Find<MeshRenderer>().Single().sharedMaterial.mainTexture;
        Color32[] pixels = texture.GetPixels32();
        Host.Frame("");
        Assert.Equal(pixels, texture.GetPixels32());
        Host.Frame("");
        // The frame with K and the next leave the pixels as they were; the third frame changes
        // them.
        Assert.NotEqual(pixels, texture.GetPixels32());
    }

    [Theory]
    [InlineData("W", true)]
    [InlineData("LS", true)]
    [InlineData("RS", false)]
    public void MovingOnTheChosenSideEndsSpectatingAndBringsBackTheMainCamera(string move, bool ends)
    {
        Host.Frame("K");
        Material material = Find<MeshRenderer>().Single().sharedMaterial;
        Assert.Equal(ends, Host.Frame(move).EndsWith("main camera"));
        Assert.Equal(ends, Host.MainCamera.enabled);
        Assert.Equal(ends, Find<MeshRenderer>().Length == 0);
        Assert.Equal(ends, material.destroyed);
    }

    [Fact]
    public void LevelLoadEndsSpectating()
    {
        Host.Frame("K");
        Assert.EndsWith("main camera", Host.Frame("level"));
        Assert.True(Host.MainCamera.enabled);
    }

    [Fact]
    public void ModEnabledOffEndsSpectatingAndIgnoresInput()
    {
        Host.Frame("K");
        Assert.EndsWith("main camera", Host.Frame("menu Mod Enabled"));
        Assert.EndsWith("main camera", Frames("", "K"));
    }

    [Fact]
    public void ControllerSideChoosesWhichBButtonCounts()
    {
        Assert.EndsWith("main camera", Frames("RB", ""));
        // Pressing the enum element moves the side from Left to Right, so only RB counts after it.
        Host.Frame("menu Controller Side");
        Assert.Contains(AtAlice, Frames("RB", ""));
    }

    [Fact]
    public void NoiseAndCameraSettingsApplyAtOnce()
    {
        Host.Frame("K");
        Assert.EndsWith("noise hidden, alpha 0.16", Host.Frame("menu Noise Effect"));
        // One step down takes the alpha from 0.16 to 0.14.
        Assert.EndsWith("noise hidden, alpha 0.14", Host.Frame("menu Noise Alpha -"));
        // One step up each takes forward from 0.14 to 0.15 and up from 0.10 to 0.11, giving y =
        // 1.7 + 0.11 = 1.81.
        Assert.Contains("camera at (10.00, 1.81, 0.15)", Frames("menu Camera Forward +", "menu Camera Up +"));
    }

    [Fact]
    public void SettingsAreBackAfterARestart()
    {
        Frames("menu Noise Alpha -", "menu Controller Side", "menu Camera Up -");
        Host.Start("Alice", "Bob");
        // The restart does not delete UserData, so the saved values come back: alpha 0.14, RB on
        // the Right side, and up 0.09, giving y = 1.79.
        Assert.EndsWith("camera at (10.00, 1.79, 0.14), noise shown, alpha 0.14", Frames("RB", ""));
    }
}
