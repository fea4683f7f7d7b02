/*
 * Tests the Yesla visualisation: the on-screen panel and its Hud, Full and Off cycle on the
 * visualisation key, the paint of the picture's own car, hiding under the phone, pause or first
 * person, the driving read-outs, the centre screen and cabin extras, and teardown on leaving. Each
 * test builds a new world with the player seated and asserts on TestHost screen dumps. Viz.Mode
 * outlives a world, which is why Dispose puts it back to Hud.
 */
using System;
using System.Linq;
using Il2CppScheduleOne.PlayerScripts;
using UnityEngine;
using Xunit;
using Yesla.Driving;
using Yesla.Visual;

namespace Yesla.Tests;

public class VizTests : IDisposable
{
    public VizTests() => _ = TestHost.Session;

    // The view chosen carries over to the next world, so each test starts from the panel.
    public void Dispose()
    {
        if (Viz.Mode != VizMode.Hud) Viz.Set(VizMode.Hud, "test");
    }

    /// <summary>
    /// Buys a car, waits, enters, waits half a second, appends the extra commands and returns the
    /// whole log.
    /// </summary>
    private static string InTheYesla(params string[] more) =>
        TestHost.NewWorld(new[] { "buy yesla_model3 online", "run 1", "enter", "run 0.5" }.Concat(more).ToArray());

    [Fact]
    public void InAYeslaThePanelShowsAndTheKeyCyclesFullScreenOffAndPanel()
    {
        // The 1024x800 picture is drawn at 415x324 px as a panel and 1189x929 px in Full; Off
        // removes the canvas, and the third press returns to Hud.
        Assert.Contains("  Picture: picture YeslaViz 1024x800, 415x324 px", InTheYesla("screen"));
        var log = TestHost.Run("key N", "screen");
        Assert.Contains("[Viz] view Full (visualisation key pressed).", log);
        Assert.Contains("  Picture: picture YeslaViz 1024x800, 1189x929 px", log);
        log = TestHost.Run("key N", "screen");
        Assert.Contains("[Viz] view Off (visualisation key pressed).", log);
        Assert.DoesNotContain("canvas YeslaViz_Hud", log);
        Assert.Contains("[Viz] view Hud (visualisation key pressed).", TestHost.Run("key N"));
    }

    [Fact]
    public void ThePicturesOwnCarTakesThePaintOfTheYeslaThePlayerSitsIn()
    {
        // Two cars are bought and one is painted Red; entering each in turn shows that the own car
        // takes the seated car's position and colour.
        TestHost.NewWorld("buy yesla_model3 online", "buy yesla_model3 online", "run 1", "call yesla.paint Red", "walk -104 -88", "enter", "run 1.5");
        Assert.Contains("    Own: 56 vertices at (-100.0, -4999.5, -87.0), colour RGBA(0.847, 0.849, 0.855, 1.000)", TestHost.Run("screen"));
        Assert.Contains("    Own: 56 vertices at (-100.0, -4999.5, -80.0), colour RGBA(0.762, 0.126, 0.133, 1.000)", TestHost.Run("exit", "walk -104 -80", "enter", "run 1.5", "screen"));
        var log = TestHost.Run("exit", "walk -104 -88", "enter", "run 1.5", "screen");
        Assert.Contains("    Own: 56 vertices at (-100.0, -4999.5, -87.0), colour RGBA(0.847, 0.849, 0.855, 1.000)", log);
        // Going back to the first car does not rebuild the picture's world.
        Assert.DoesNotContain("stand-in world built", log);
    }

    [Fact]
    public void ThePhoneOrThePauseMenuHideItAndFirstPersonHidesOnlyThePanel()
    {
        InTheYesla();
        Assert.DoesNotContain("canvas YeslaViz_Hud", TestHost.Run("phone open", "run 0.1", "screen"));
        Assert.DoesNotContain("canvas YeslaViz_Hud", TestHost.Run("phone close", "pause on", "run 0.1", "screen"));
        Assert.Contains("canvas YeslaViz_Hud", TestHost.Run("pause off", "run 0.1", "screen"));
        // First person hides the panel, yet pressing N there brings the canvas back, so only the
        // panel view is hidden.
        Assert.DoesNotContain("canvas YeslaViz_Hud", TestHost.Run("key C", "run 0.1", "screen"));
        Assert.Contains("canvas YeslaViz_Hud", TestHost.Run("key N", "run 0.1", "screen"));
    }

    [Fact]
    public void WhileDrivingThePictureShowsSpeedLimitStateNextTurnDestinationRouteAndFreeBays()
    {
        // Engages toward the dropped pin and drives 12 s before reading the text lines.
        InTheYesla("call yesla.send.point 0.600,0.444", "key Y", "run 12");
        var log = TestHost.Run("screen");
        foreach (var line in new[] { "text State: Assisted Driving", "text NextWhat: Turn left", "text DestName: Dropped pin", "    Route: ", "    Destination: " })
            Assert.Contains(line, log);
        Assert.Matches(@"text Speed: \d+", log);
        // 60 * 1.4 is 84, and F0 formats it with no decimals, so the expected line is "text Limit:
        // 84".
        Assert.Contains($"text Limit: {60 * 1.4:F0}", log);
        Assert.Matches(@"text NextDistance: \d+ m", log);
        // Waits up to 60 half-second steps for Parking, then 1.5 s more before the free bays and
        // the target bay are expected.
        for (var i = 0; i < 60 && Autopilot.State != DriveState.Parking; i++) TestHost.Run("run 0.5");
        log = TestHost.Run("run 1.5", "screen");
        Assert.Contains("    Spots: ", log);
        Assert.Contains("    TargetSpot: ", log);
    }

    [Fact]
    public void TheCentreScreenShowsThePictureAndFirstPersonBringsTheCabinLightAndSeeThroughGlass()
    {
        InTheYesla("run 0.5");
        var car = TestHost.Yesla;
        var screen = car.GetComponentsInChildren<MeshRenderer>().Single(r => r.name == "YeslaScreen");
        // The centre screen shows the very texture the visualisation draws into.
        Assert.Same(VizScene.Texture, screen.sharedMaterial.GetTexture("_BaseMap"));
        Assert.True(car.transform.Find("Model/Body/YeslaModel/Cabin_HI").gameObject.activeSelf);
        TestHost.Run("key C", "run 0.1");
        Assert.True(car.GetComponentsInChildren<Light>().Single(l => l.name == "YeslaCabinLight").enabled);
        var glass = car.GetComponentsInChildren<MeshRenderer>().Single(r => r.name == "Glass" && r.transform.parent.name == "Body_LOD0");
        // First person swaps the glass for a see-through material with alpha 0.08, and a second C
        // press restores the normal glass.
        Assert.Equal(("Yesla_Glass_SeeThrough", 0.08f), (glass.sharedMaterial.name, glass.sharedMaterial.GetColor("_BaseColor").a));
        TestHost.Run("key C", "run 0.1");
        Assert.Equal("Yesla_Glass", glass.sharedMaterial.name);
    }

    [Fact]
    public void LeavingTheCarTakesItAllAwayAndANewWorldBuildsItAgain()
    {
        InTheYesla("run 0.5");
        var car = TestHost.Yesla;
        var log = TestHost.Run("exit", "run 0.1", "screen");
        Assert.Contains("[Viz] off (left the car).", log);
        Assert.DoesNotContain("canvas YeslaViz_Hud", log);
        Assert.False(car.transform.Find("Model/Body/YeslaModel/YeslaScreen").gameObject.activeSelf);
        Assert.False(car.transform.Find("Model/Body/YeslaModel/Cabin_HI").gameObject.activeSelf);
        // After unloading and loading, entering the car rebuilds the picture's world and the panel
        // at its first size.
        log = TestHost.Run("unload", "load", "walk -102 -79", "enter", "run 0.5", "screen");
        Assert.Contains("[Viz] stand-in world built", log);
        Assert.Contains("  Picture: picture YeslaViz 1024x800, 415x324 px", log);
    }
}
