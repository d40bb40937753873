/*
 * Drives four tools through scripted host sessions and checks the objects they spawn, the status
 * lines and the tool log lines. Pos reads the coordinates from a host object line and Dist
 * measures how far they are from a point. Spawn spread is therefore checked as a radius, not as
 * exact positions. Lines keeps matches in output order, so indexes follow the order of the
 * snapshots.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

// R1-R4: the effects of the four tools while equipped, driven through the host.
public class ToolEffectTests
{
    static string[] Lines(string output, string text) => output.Split('\n').Where(l => l.Contains(text)).ToArray();

    static (float x, float y) Pos(string objectLine)
    {
        // A line without a pos= field gives empty groups, and float.Parse then throws, which fails
        // the test.
        Match m = Regex.Match(objectLine, @"pos=\((-?[\d.]+), (-?[\d.]+)\)");
        // InvariantCulture keeps '.' as the decimal separator whatever the machine's culture is.
        return (float.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture), float.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture));
    }

    static float Dist((float x, float y) p, float x, float y) => MathF.Sqrt((p.x - x) * (p.x - x) + (p.y - y) * (p.y - y));

    [Fact]
    public void ReaperOnBind_HitJustAfterBindSpawns21Bundles_HitAloneNothing()
    {
        // The first hit comes 1.6 s after equipping, with no bind before it, and must spawn
        // nothing. Only the hit straight after the bind produces the single 21-bundle spawn.
        string output = HostRun.Run("equip Blue_Reaper_OnBind\nwait 0.6\nhit\nwait 1\n" +
            "bind\nhit\nwait 0.1\nobjects ReaperBundle_SpawnedByTool\nquit\n");
        Assert.Contains("[BlueReaperOnBind] Bind silk spend detected (Δ=9).", output);
        Assert.Single(Lines(output, "[BlueReaperOnBind] Spawned 21 Reaper bundle(s)."));
        string[] bundles = Lines(output, "[Host] object ReaperBundle_SpawnedByTool");
        Assert.Equal(21, bundles.Length);
        // Each bundle must lie within 7 units of the origin.
        Assert.All(bundles, b => Assert.True(Dist(Pos(b), 0f, 0f) <= 7f, b));
    }

    [Fact]
    public void ReaperTicker_Spawns3OrbsAfter10s_NoneWhileUnequipped()
    {
        // The hero stands at (2, 3). The listing at 9.5 s must show no orbs and the one at 10.5 s
        // three. After unequipping, a further 11 s must not log a second spawn.
        string output = HostRun.Run("hero 2 3\nequip Blue_Reaper_Ticker\nwait 9.5\nobjects ReaperOrb\nwait 1\n" +
            "objects ReaperOrb\nunequip Blue_Reaper_Ticker\nwait 11\nquit\n");
        Assert.Single(Lines(output, "[Ticker] Spawned 3 Reaper orb(s)."));
        string[] orbs = Lines(output, "[Host] object ReaperOrb_SpawnedByTicker_");
        Assert.Equal(3, orbs.Length);
        for (int i = 0; i < 3; i++)
        {
            Assert.Contains($"ReaperOrb_SpawnedByTicker_{i} ", orbs[i]);
            // Orbs are numbered from 0 and must lie within 2 units of (2, 3.25), a point 0.25
            // above the hero.
            Assert.True(Dist(Pos(orbs[i]), 2f, 3.25f) <= 2f, orbs[i]);
        }
    }

    [Fact]
    public void PoisonBulwark_TintsOrangeAndGrantsOneBlueWhileNoneHeld_UnequipRestoresTint()
    {
        // The snapshots come before the equip, right after it, at 0.5 s, at 1.1 s, and after the
        // 11 s wait and the unequip. The blue health arrives between 0.5 s and 1.1 s.
        string output = HostRun.Run("status\nequip Poison_Bulwark\nstatus\nwait 0.5\nstatus\nwait 0.6\nstatus\n" +
            "wait 11\nunequip Poison_Bulwark\nstatus\nquit\n");
        string[] status = Lines(output, "[Host] status");
        Assert.Contains("blue=0", status[0]);
        Assert.Contains("tint=(0.45, 0.75, 1.00, 1.00)", status[0]);
        Assert.Contains("tint=(1.00, 0.55, 0.15, 1.00)", status[1]);
        Assert.Contains("blue=0", status[2]);
        Assert.Contains("blue=1", status[3]);
        // Blue health held: the 10 s check grants nothing more.
        Assert.Single(Lines(output, "[PoisonBulwark] Blue +1 (event)"));
        Assert.Contains("blue=1", status[4]);
        // Unequipping restores the original blue tint, but the blue health that was granted stays.
        Assert.Contains("tint=(0.45, 0.75, 1.00, 1.00)", status[4]);
    }

    [Fact]
    public void BrollySpike_SidewaysAttackSpawnsOrangeSpikeThatFollows_UpAttackOrUnequippedNone()
    {
        // The first attack is made unequipped. Five listings yield only three spike lines: the
        // first lies 0.1 to the right of the hero at x=1, and the later ones follow the hero to
        // x=3.10.
        string output = HostRun.Run("hero 1 2\nface right\nattack\nwait 0.6\nobjects _Spawned\n" +
            "equip Blue_Brolly_Spike\nwait 0.6\nattack\nwait 0.1\nobjects _Spawned\nwait 0.15\nobjects _Spawned\n" +
            "hero 3 2\nwait 0.1\nobjects _Spawned\nattack up\nwait 0.4\nobjects _Spawned\nquit\n");
        Assert.Contains("[BrollySpike] Using prefab: Tool_brolly_spike", output);
        string[] spikes = Lines(output, "[Host] object Tool_brolly_spike_Spawned");
        Assert.Equal(3, spikes.Length);
        Assert.Contains("pos=(1.10, 2.00) scale=(1.00, 1.00) active=True colour=(1.00, 0.65, 0.00, 1.00)", spikes[0]);
        Assert.Contains("pos=(3.10, 2.00)", spikes[1]);
        Assert.Contains("pos=(3.10, 2.00)", spikes[2]);
    }
}
