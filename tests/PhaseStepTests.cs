/*
 * Runs scripted host sessions and checks the Phase Step plugin through its log lines and the state
 * of its ring and burst objects. Each test passes newline-separated commands to HostRun.Run and
 * searches the returned text. Lines filters that text down to matching lines in output order, so
 * index 0 is always the earliest snapshot. Several assertions compare IndexOf positions to prove
 * that one event was logged after another.
 */
using System.Linq;
using Xunit;

public class PhaseStepTests
{
    /// <summary>
    /// Splits only on '\n', so a trailing '\r' stays on each line; this is why the EndsWith checks
    /// call TrimEnd first.
    /// </summary>
    static string[] Lines(string output, string text) => output.Split('\n').Where(l => l.Contains(text)).ToArray();

    [Fact]
    public void ChantAudioLoadsFromBesideTheDll()
    {
        // The 0.5f clip length passed to Wav reappears later in the log as "chantdrums 0.50s".
        string with = HostRun.Run("quit\n", HostRun.Plugins(null, ("chantdrums.wav", HostRun.Wav(0.5f))));
        Assert.Contains("[PhaseStep] Loaded chantdrums audio.", with);

        string without = HostRun.Run("quit\n");
        Assert.Contains("[PhaseStep] Could not find chantdrums.(wav/ogg/mp3) next to DLL.", without);
    }

    [Fact]
    public void WispChargesOnlyWhenEquippedAndShowsTheRing()
    {
        // The first wisp comes before the equip, so only the second one may grant a charge. The
        // ring is listed once before the equip and once after it.
        string output = HostRun.Run("wisp\nobjects PhaseStep_ChargeCircle\nequip Phase_Step\nwisp\nobjects PhaseStep_ChargeCircle\nquit\n");
        Assert.Single(Lines(output, "[PhaseStep] Charge granted."));
        string[] ring = Lines(output, "[Host] object PhaseStep_ChargeCircle");
        Assert.Equal(2, ring.Length);
        Assert.Contains("active=False", ring[0]);
        Assert.Contains("active=True", ring[1]);
        // The single grant line appears after the first ring snapshot, which proves the unequipped
        // wisp granted nothing.
        Assert.True(output.IndexOf("[PhaseStep] Charge granted.") > output.IndexOf(ring[0]));
    }

    [Fact]
    public void BindGivesTenSecondChargeWithChant()
    {
        string plugins = HostRun.Plugins(null, ("chantdrums.wav", HostRun.Wav(0.5f)));
        // The snapshots fall 1 s, 10.4 s and 10.8 s after the bind. The expected pattern is
        // active, active, inactive, so the 10 s window must end between 10.4 s and 10.8 s.
        string output = HostRun.Run("equip Phase_Step\nbind\nwait 1\nobjects PhaseStep_ChargeCircle\nwait 9.4\n" +
            "objects PhaseStep_ChargeCircle\nwait 0.4\nobjects PhaseStep_ChargeCircle\nquit\n", plugins);
        Assert.Contains("[PhaseStep] Charge granted (timed).", output);
        Assert.Contains("[PhaseStep][BindHeur] Silk spend 9 while binding → grant 10s window.", output);
        Assert.Contains("[Audio] chantdrums 0.50s", output);
        string[] ring = Lines(output, "[Host] object PhaseStep_ChargeCircle");
        Assert.Equal(new[] { "True", "True", "False" }, ring.Select(l => l.Contains("active=True") ? "True" : "False"));
        Assert.Single(Lines(output, "[PhaseStep] Charge expired."));
        // Expiry is logged only after the 10.4 s snapshot has already shown the ring active.
        Assert.True(output.IndexOf("[PhaseStep] Charge expired.") > output.IndexOf(ring[1]));
    }

    [Fact]
    public void ChargedDashPhasesThroughEnemiesUnchargedDashIsPlain()
    {
        // Status lines follow the charged dash at 0, 0.2, 0.3 and 0.45 s. The first dash is made
        // without a charge, so status[0] shows a plain dash.
        string output = HostRun.Run("equip Phase_Step\nenemy Crawler 3 0\ndash\nstatus\nobjects PhaseStep_Burst\nwait 0.5\n" +
            "wisp\ndash\nstatus\nobjects PhaseStep_Burst\nwait 0.2\nstatus\nwait 0.1\nstatus\nwait 0.15\nstatus\nobjects PhaseStep_Burst\nquit\n");
        string[] status = Lines(output, "[Host] status");
        Assert.Contains("invincible=False renderers=3/3", status[0]);
        Assert.EndsWith("ignoring=none", status[0].TrimEnd());
        Assert.Contains("invincible=True renderers=0/3", status[1]);
        Assert.EndsWith("ignoring=Crawler", status[1].TrimEnd());
        // The charged dash outlasts a plain one (0.2 s), then the hero shows again before the grace ends.
        Assert.Contains("invincible=True renderers=0/3", status[2]);
        // At 0.3 s the renderers are back but invincibility remains; by 0.45 s both have ended and
        // the enemy is no longer ignored.
        Assert.Contains("invincible=True renderers=3/3", status[3]);
        Assert.Contains("invincible=False renderers=3/3", status[4]);
        Assert.EndsWith("ignoring=none", status[4].TrimEnd());

        string[] bursts = Lines(output, "[Host] object PhaseStep_Burst");
        Assert.Equal(3, bursts.Length);
        Assert.Contains("pos=(0.00, 0.50) scale=(0.10, 0.10) active=True colour=(1.20, 0.85, 0.85, 1.00)", bursts[0]);
        // The first burst line comes after status[1], so the listing taken after the uncharged
        // dash printed no burst. All three lines therefore come from the charged dash.
        Assert.True(output.IndexOf(bursts[0]) > output.IndexOf(status[1]));
    }
}
