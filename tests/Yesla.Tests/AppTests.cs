/*
 * Checks the Yesla phone app from the outside. Each test builds a fresh world with
 * TestHost.NewWorld, drives it with more Run commands, and reads the returned log, the JSON the
 * app answers, or the handle the app registered. App calls go through "call yesla.x" commands,
 * which print either the JSON answer or an "error:" line. "screen" prints what has been shown
 * since the last one. The preference test restores the defaults it changes, so later tests start
 * from the same settings.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Il2CppScheduleOne.Vehicles.Modification;
using MelonLoader;
using Sideload.Api;
using Xunit;
using Yesla.Config;
using Yesla.Driving;

namespace Yesla.Tests;

public class AppTests
{
    /// <summary>
    /// Single throws if no app or more than one app has the id "yesla", so a duplicate registration
    /// fails the test rather than being picked arbitrarily.
    /// </summary>
    private static AppHandle App => Apps.Registered.Single(a => a.Id == "yesla");

    [Fact]
    public void TheAppsPageIsInTheModAndEveryCallItMakesIsAnswered()
    {
        TestHost.NewWorld("buy yesla_model3 online", "run 3");
        // Trim drops the trailing newline so that Last reads the final message of "phone open",
        // "app" and not an empty line.
        Assert.Equal("the Yesla app is on screen", TestHost.Run("phone open", "app").Trim().Split('\n').Last());
        // Collects every quoted name starting with "yesla." in the page source, once each, as the
        // calls the page makes or listens for.
        var calls = Regex.Matches(App.Page, "\"(yesla\\.[a-z.]+)\"").Select(m => m.Groups[1].Value).Distinct().ToList();
        // Every name the app answers must appear in the page, and the answered names the page uses
        // must be exactly that set.
        Assert.Equal(App.Calls.Keys.Order(), calls.Where(App.Calls.ContainsKey).Order());
        // The one name the page uses that the app does not answer is the pushed yesla.changed
        // event.
        Assert.Equal(new[] { "yesla.changed" }, calls.Where(c => !App.Calls.ContainsKey(c)));
    }

    [Fact]
    public void TheIconShowsOnlyOnceThePlayerOwnsAYesla()
    {
        // With no Yesla owned the icon stays hidden; after buying one online and three simulated
        // seconds it shows.
        Assert.Contains("phone app yesla: icon hidden", TestHost.NewWorld("run 3", "screen"));
        Assert.Contains("phone app yesla: icon shown", TestHost.Run("buy yesla_model3 online", "run 3", "screen"));
    }

    [Fact]
    public void TheStateIsTheJsonThePageReadsAndChangesArePushedWhileTheAppIsOnScreen()
    {
        TestHost.NewWorld("buy yesla_model3 online", "run 3", "screen");
        var state = TestHost.Run("call yesla.state");
        foreach (var key in new[] { "\"player\":{", "\"car\":{", "\"summon\":{", "\"dest\":null", "\"route\":null", "\"drive\":{\"state\":\"Off\"" })
            Assert.Contains(key, state);
        // While the app is closed, a honk pushes no yesla.changed event.
        Assert.DoesNotContain("event yesla.changed", TestHost.Run("call yesla.honk", "run 1", "screen"));
        TestHost.Run("phone open", "app", "run 1", "screen");
        // Once the app is open, sending a point does push yesla.changed.
        Assert.Contains("event yesla.changed", TestHost.Run("call yesla.send.point 0.600,0.444", "run 1", "screen"));
    }

    [Fact]
    public void PlacesListQuestsFirstThenTheNearestAndANewPlaceIsPushed()
    {
        TestHost.NewWorld("buy yesla_model3 online", "run 3", "phone open", "app", "run 6", "screen");
        var places = TestHost.Run("call yesla.places");
        var labels = Regex.Matches(places, "\"label\":\"([^\"]+)\"").Select(m => m.Groups[1].Value).ToList();
        // Quest targets come before other places, and the rest are ordered by distance.
        Assert.Equal(new[] { "Meet the supplier", "Jeremy", "Supermarket" }, labels.Take(3));
        // The player's own Yesla is never offered as a place to drive to.
        Assert.DoesNotContain("Yesla", places);
        // Buying another car pushes a places event, and the new car is listed with the kind
        // "vehicle".
        Assert.Contains("event yesla.places", TestHost.Run("buy shitbox cash", "run 6", "screen"));
        Assert.Contains("\"label\":\"Shitbox\",\"kind\":\"vehicle\"", TestHost.Run("call yesla.places"));
        // An id that is no longer in the list is answered with an error, not a drive.
        Assert.Contains("error:That place is gone.", TestHost.Run("call yesla.send.place poi-1"));
    }

    [Fact]
    public void TheGamesMapIsPublishedAsTheAppsMapPicture()
    {
        var log = TestHost.NewWorld("run 1", "screen");
        Assert.Matches(@"image yesla-map \d+ bytes", log);
        var png = App.Images["yesla-map"];
        // In a PNG, the IHDR chunk stores width at bytes 16 to 19 and height at bytes 20 to 23 as
        // big-endian integers, after the 8-byte signature and the chunk's length and type. Both
        // must be 512.
        Assert.Equal((512, 512), (png[16] << 24 | png[17] << 16 | png[18] << 8 | png[19], png[20] << 24 | png[21] << 16 | png[22] << 8 | png[23]));
    }

    [Fact]
    public void TheMapsSheetsReachTheStateWithWhereThePageLaysThem()
    {
        Assert.Contains("[Map] 1 of 1 pictures over the map's background published as sheets.", TestHost.NewWorld("run 1"));
        // The first sheet's image name and placement are matched exactly. The rotation value after
        // them is left unchecked.
        Assert.Contains("\"sheets\":[{\"image\":\"yesla-map/sheet-0\",\"x\":0.2,\"y\":0.2,\"w\":0.17969,\"h\":0.17969,\"rotation\":", TestHost.Run("call yesla.state"));
    }

    [Fact]
    public void WhileDrivingTheStatesRouteFollowsTheCarAndClearsOnArrival()
    {
        TestHost.NewWorld("buy yesla_model3 online", "run 1", "phone open", "app", "enter", "call yesla.send.point 0.600,0.444", "key Y", "run 3");
        // Reads the route's "at" field from the state. It must grow as the car moves along the
        // route.
        int At() => int.Parse(Regex.Match(TestHost.Run("call yesla.state"), "\"route\":\\{\"rev\":\\d+,\"at\":(\\d+)").Groups[1].Value);
        var first = At();
        TestHost.Run("run 10");
        Assert.True(At() > first);
        // Within 25 more seconds the car has run out of path, and the route is dropped from the
        // state.
        Assert.Contains("[MapRoute] route cleared: the car has no path.", TestHost.Run("run 25"));
        Assert.Contains("\"route\":null", TestHost.Run("call yesla.state"));
    }

    [Fact]
    public void TheCarsPictureIsPublishedInAllItsViewsAndTheStateNamesTheOneInView()
    {
        TestHost.NewWorld("buy yesla_model3 online", "run 1", "phone open", "app", "screen");
        var published = "";
        // Photos appear over several frames. The loop therefore steps 0.1 s at a time, with a real
        // 20 ms pause between steps, for at most 100 steps or until 24 photos have been seen.
        for (var i = 0; i < 100 && Regex.Matches(published, "image yesla-car-photo-").Count < 24; i++)
        {
            published += TestHost.Run("run 0.1", "screen");
            Thread.Sleep(20);
        }
        // Exactly 24 photos, so no view was published twice during the last step.
        Assert.Equal(24, Regex.Matches(published, @"image yesla-car-photo-\d+-\d+ \d+ bytes").Count);
        var state = TestHost.Run("call yesla.state");
        var view = Regex.Match(state, "\"view\":(\\d+)").Groups[1].Value;
        // The picture named in the state ends with the same view index the state reports.
        Assert.Matches($"\"picture\":\"yesla-car-photo-\\d+-{view}\"", state);
    }

    [Fact]
    public void ThePaletteListsThePaintsAndPaintingRepaintsTheCarWithANewPicture()
    {
        TestHost.NewWorld("buy yesla_model3 online", "run 1", "phone open", "app", "run 1");
        // A paint's entry carries its id, display name and hex colour.
        Assert.Contains("{\"id\":\"Red\",\"name\":\"Red\",\"hex\":\"#cc0d0d\"}", TestHost.Run("call yesla.palette"));
        var log = TestHost.Run("call yesla.paint Red", "run 0.5");
        // Painting changes the colour recorded for the owned car, and the log shows a new picture
        // being mixed.
        Assert.Equal(EVehicleColor.Red, TestHost.Yesla.OwnedColor);
        Assert.Contains("mixing Yesla Model 3 in Red", log);
        Assert.Contains("error:Unknown paint.", TestHost.Run("call yesla.paint Pink"));
    }

    [Fact]
    public void TheParkingAndProfileChoicesAreStoredInThePreferencesAndUnknownOnesRefused()
    {
        TestHost.NewWorld();
        // The finally block puts back the defaults even when an assertion fails, because the
        // preferences file outlives this test.
        try
        {
            // The first two calls are stored. Only the third, with an unknown direction, returns
            // the error.
            Assert.Contains("error:Unknown parking direction.", TestHost.Run("call yesla.parking reverse", "call yesla.profile chill", "call yesla.parking sideways"));
            // Reads the file on disk, so the choices must be saved and not just held in memory.
            var file = File.ReadAllText(MelonPreferences.FilePath);
            Assert.Contains("ParkDirection = \"reverse\"", file);
            Assert.Contains("DriveProfile = \"chill\"", file);
        }
        finally
        {
            Preferences.ParkDirection = "auto";
            Preferences.DriveProfileId = "standard";
        }
    }
}
