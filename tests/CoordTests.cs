/*
 * Drives the built host through scripts of scene loads, hero moves, waits, key presses and
 * listings, then checks its printed lines for the coordinate unlock spots. Each spot scene shows
 * its marker, and standing on a spot claims it once and unlocks its tool without equipping it. The
 * reset keys clear one scene or all spots, and a claim needs both the spot's scene and a close
 * enough hero. The Spots rows supply both the script text and the expected lines, and the count of
 * 7 in the first test equals the number of rows.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

public class CoordTests
{
    // scene, spot x y, marker, marker position (spot plus the marker's y offset), plugin type, tool
    static readonly (string scene, string pos, string marker, string at, string type, string tool)[] Spots =
    {
        ("Ward_01", "65.59 98.57", "ProtoHarvester_Marker", "(65.59, 98.57) scale=(2.00, 2.00)", "BlueReaperOnBind.BlueReaperOnBindPlugin", "Blue_Reaper_OnBind"),
        ("Under_17", "107.81 35.57", "PlasmiumPetri_Marker", "(107.81, 34.57) scale=(2.00, 2.00)", "PoisonBulwark.PoisonBulwarkPlugin", "Poison_Bulwark"),
        ("Shadow_18", "10.36 10.84", "SoulJar_Marker", "(10.36, 8.84) scale=(2.00, 2.00)", "BlueReaperTicker.BlueReaperTickerPlugin", "Blue_Reaper_Ticker"),
        ("Greymoor_06", "23.79 195.57", "Melody_Marker", "(23.79, 195.57) scale=(2.00, 2.00)", "NeedolinWispfires.NeedolinWispfiresPlugin", "Wisp_Fathers_Melody"),
        ("Bone_19", "121.07 16.61", "Phasestep_Marker", "(121.07, 17.61) scale=(2.00, 2.00)", "PhaseStepDash.PhaseStepPlugin", "Phase_Step"),
        ("Greymoor_16", "99.28 21.57", "Blue_Brolly_Spike_Marker", "(99.28, 19.57) scale=(2.00, 2.00)", "BlueBrollySpikeTool.BlueBrollySpikeToolPlugin", "Blue_Brolly_Spike"),
        ("Library_08", "25.17 34.46", "Fisherpin_Follower_AttackSpawn_Marker", "(25.17, 34.46) scale=(2.50, 2.50)", "FisherpinFollowerViaLab.FisherpinFollowerViaLabPlugin", "Fisherpin_Follower_AttackSpawn"),
    };

    /// <summary>
    /// The line expected once for each unlock of a spot's plugin type; counting it shows whether a
    /// claim ran exactly once.
    /// </summary>
    static string Invoked(string type) => $"[CoordUnlock] Invoked {type}.UnlockSelfAndNudge (instance=True, passInternal=False)";
    /// <summary>
    /// Escaping makes brackets, dots and parentheses in the text match literally, and Matches
    /// counts non-overlapping hits, so a line printed twice counts 2.
    /// </summary>
    static int Count(string output, string text) => Regex.Matches(output, Regex.Escape(text)).Count;

    [Fact]
    public void EachSpotSceneShowsItsMarkerAndOtherScenesNone()
    {
        // Each spot scene is loaded and its markers are listed without moving the hero, so nothing
        // is claimed; Town_01, which has no spot, closes the run.
        string script = string.Concat(Spots.Select(s => $"scene {s.scene}\nobjects Marker\n")) + "scene Town_01\nobjects Marker\nquit\n";
        string output = HostRun.Run(script);
        foreach (var s in Spots)
        {
            Assert.Contains($"[CoordUnlock] Scene = {s.scene}", output);
            Assert.Contains($"[Host] object {s.marker} pos={s.at} active=True", output);
        }
        Assert.Contains("[CoordUnlock] Scene = Town_01", output);
        // One marker per spot scene, none for Town_01 or the first scene.
        Assert.Equal(7, Count(output, "[Host] object "));
    }

    [Fact]
    public void ClaimingEachSpotUnlocksItsToolOnceAndRemovesTheMarker()
    {
        // The hero stands on every spot for half a second, and the markers listed afterwards
        // should print nothing once claimed. Ward_01 is then revisited, leaving the spot and
        // re-entering it, to show a second entry does not unlock again; tools prints each tool's
        // state.
        string script = string.Concat(Spots.Select(s => $"scene {s.scene}\nhero {s.pos}\nwait 0.5\nobjects Marker\n"))
            + "scene Ward_01\nhero 0 0\nwait 0.1\nhero 65.59 98.57\nwait 0.5\ntools\nquit\n";
        string output = HostRun.Run(script);
        foreach (var s in Spots)
        {
            // Exactly 1 even for Ward_01, which the hero enters twice.
            Assert.Equal(1, Count(output, Invoked(s.type)));
            Assert.Matches($@"\[Host\] tool {s.tool} "".*"" \w+ unlocked=True equipped=False", output);
        }
        // The plugin's own unlock logs before the Invoked line.
        Assert.True(output.IndexOf("[Info   :Poison Bulwark Tool] [Ticker] Unlocked (no auto-equip).") < output.IndexOf(Invoked("PoisonBulwark.PoisonBulwarkPlugin")));
        // Soul Jar twice: its own hook, then the UnlockFromSpawner broadcast.
        Assert.Equal(2, Count(output, "[Info   :Blue Reaper Orb Ticker] [Ticker] Unlocked (no auto-equip)."));
        Assert.DoesNotContain("Fallback generic unlock", output);
        Assert.DoesNotContain("[Host] object ", output);
    }

    [Fact]
    public void ResetKeysClearTheSceneOrAllSpotsAndBringMarkersBack()
    {
        // Claims Under_17 and Ward_01, steps off, presses RightShift+R in Ward_01 and lists
        // markers there and in Under_17. It then presses both shifts with R, lists again and
        // re-claims Under_17.
        string output = HostRun.Run(
            "scene Under_17\nhero 107.81 35.57\nwait 0.5\n" +
            "scene Ward_01\nhero 65.59 98.57\nwait 0.5\n" +
            "hero 0 0\nkey RightShift R\nobjects Marker\n" +
            "scene Under_17\nobjects Marker\n" +
            "key RightShift LeftShift R\nobjects Marker\n" +
            "hero 107.81 35.57\nwait 0.5\nquit\n");
        int sceneReset = output.IndexOf("[CoordUnlock] Reset scene 'Ward_01' (1 cleared).");
        // 7 cleared is expected even though only Under_17 is still claimed at that point.
        int allReset = output.IndexOf("[CoordUnlock] Reset ALL spots (7 cleared).");
        // sceneReset > 0 also fails when the line is missing, since IndexOf then gives -1.
        Assert.True(sceneReset > 0 && allReset > sceneReset);
        Assert.True(output.IndexOf("[Host] object ProtoHarvester_Marker") > sceneReset);
        // The scene reset leaves Under_17 claimed; only the reset of all brings its marker back.
        Assert.Equal(1, Count(output, "[Host] object PlasmiumPetri_Marker"));
        Assert.True(output.IndexOf("[Host] object PlasmiumPetri_Marker") > allReset);
        // One claim before the resets and one after the reset of all.
        Assert.Equal(2, Count(output, Invoked("PoisonBulwark.PoisonBulwarkPlugin")));
    }

    [Fact]
    public void ClaimNeedsTheSpotSceneAndRadius()
    {
        // Trace: the first hero move comes before Ward_01 loads; then the hero stands 0.8 right of
        // the spot (66.39 − 65.59); then at (+0.5, +0.5), which is √0.5 away.
        string output = HostRun.Run(
            "hero 65.59 98.57\nwait 0.5\n" +
            "scene Ward_01\nhero 66.39 98.57\nwait 0.5\nobjects Marker\n" +
            "hero 66.09 99.07\nwait 0.5\nobjects Marker\nquit\n");
        // Neither the spot's position in another scene nor 0.8 away claims it; 0.71 away does.
        string invoked = Invoked("BlueReaperOnBind.BlueReaperOnBindPlugin");
        Assert.Equal(1, Count(output, invoked));
        Assert.Equal(1, Count(output, "[Host] object ProtoHarvester_Marker"));
        // The marker prints in the first listing, before the claim, and not in the second, after
        // it.
        Assert.True(output.IndexOf("[Host] object ProtoHarvester_Marker") < output.IndexOf(invoked));
    }

    [Fact]
    public void WithoutAnUnlockFromSpawnerReceiverTheGenericUnlockRuns()
    {
        // The plugins copy leaves out BlueReaperTicker.dll; the Ward_01 claim still invokes its
        // plugin and then logs the fallback.
        string output = HostRun.Run("scene Ward_01\nhero 65.59 98.57\nwait 0.5\nquit\n", HostRun.Plugins(new[] { "BlueReaperTicker" }));
        Assert.Contains(Invoked("BlueReaperOnBind.BlueReaperOnBindPlugin"), output);
        Assert.Contains("[CoordUnlock] Fallback generic unlock for 'Blue_Reaper_OnBind'", output);
    }
}
