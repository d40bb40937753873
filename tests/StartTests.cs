/*
 * Checks plugin start-up: how many load lines appear, each plugin's banner, the load order between
 * dependent plugins, and that a plugin is skipped when its dependency is withheld. A separate test
 * checks that the P key logs the scene name and the hero position.
 */
using System.Linq;
using Xunit;

public class StartTests
{
    [Fact]
    public void AllPluginsLoadWithTheirLoadLines()
    {
        string output = HostRun.Run("quit\n");
        Assert.Equal(11, output.Split('\n').Count(l => l.Contains("[Info   :   BepInEx] Loading [")));
        Assert.Contains("[CoordUnlock] Loaded v4.1.0 (reflect UnlockFromSpawner; generic fallback)", output);
        Assert.Contains("[BrollySpike] Loaded. Ctrl+K to unlock (no auto-equip).", output);
        Assert.Contains("[PhaseStep] Loaded. Press Ctrl+F to grant & equip.", output);
        Assert.Contains("[LanternFollowsPhaseStep] Patches applied (Phase window OR Melody playing).", output);
        Assert.Contains("[WispAudio] Rewind + Chant patches loaded.", output);
        // Coord Check Unlock must load before Fisherpin Follower, which depends on it.
        Assert.True(output.IndexOf("Loading [Coord Check Unlock") < output.IndexOf("Loading [Fisherpin Follower"));
    }

    [Fact]
    public void FisherpinIsSkippedWithoutCoordCheckUnlock()
    {
        // The first argument to Plugins names plugins to leave out; dropping CoordCheckUnlock
        // makes Fisherpin fail its dependency check.
        string output = HostRun.Run("quit\n", HostRun.Plugins(new[] { "CoordCheckUnlock" }));
        Assert.Contains("because it has missing dependencies: com.calretec.coord.unlock", output);
        Assert.DoesNotContain("Loading [Fisherpin Follower", output);
        // Here the count uses the broader "Loading [" marker. The 11 plugins, minus the one
        // withheld and the skipped Fisherpin, give 9.
        Assert.Equal(9, output.Split('\n').Count(l => l.Contains("Loading [")));
    }
}

public class CoordProbeTests
{
    [Fact]
    public void KeyPLogsSceneAndHeroPosition()
    {
        // The position 3.14159 is printed rounded to two decimals, as 3.14.
        string output = HostRun.Run("scene Probe_Room\nhero 3.14159 2.5\nkey P\nquit\n");
        Assert.Contains("[CoordProbe] Scene='Probe_Room', Position=(3.14, 2.50)", output);
    }
}
