/*
 * Runs host scripts that equip the melody, load scenes, toggle the needolin, set silk and place
 * foes. It then reads status, object, audio and log lines back to check the lantern's haze and
 * particles, wisp volleys and their silk cost, the chant and rewind sounds, a hit ending play, and
 * held wisps released on stop. The audio tests supply silent WAV files through a plugins copy,
 * while the others use the default plugins folder. Helpers pull silk counts and positions out of
 * the text with regexes, reading numbers with the invariant culture.
 */
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

// The Needolin melody: NeedolinWispfires, LanternFollowsPhaseStep and WispTester together.
public class NeedolinTests
{
    // The melody equipped before a scene load, so the plugin passes it to its bus.
    const string Equipped = "equip Wisp_Fathers_Melody\nscene Test_01\n";

    static int Count(string output, string text) => Regex.Matches(output, Regex.Escape(text)).Count;

    /// <summary>
    /// Takes the digits after silk=; a line without them leaves an empty group and int.Parse
    /// throws.
    /// </summary>
    static int Silk(string statusLine) => int.Parse(Regex.Match(statusLine, @"silk=(\d+)").Groups[1].Value);

    /// <summary>
    /// Only lines beginning with the prefix count, not lines containing it later.
    /// </summary>
    static string[] Lines(string output, string start) => output.Split('\n').Where(l => l.StartsWith(start)).ToArray();

    // The positions of every object line with this name, in the order printed.
    static (float x, float y)[] Positions(string output, string name) => Lines(output, "[Host] object " + name + " ")
        .Select(l => Regex.Match(l, @"pos=\((-?[\d.]+), (-?[\d.]+)\)"))
        .Select(m => (float.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture), float.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture)))
        .ToArray();

    /// <summary>
    /// The last line printed for the part, which comes from the latest listing.
    /// </summary>
    static string Lantern(string output, string part) => Lines(output, "[Host] object " + part).Last();

    [Fact]
    public void N1_PlayStateFollowsTheMsgBoxOnlyWhenEquipped()
    {
        // Needolin on then off, with the haze listed after each.
        string output = HostRun.Run(Equipped + "needolin on\nobjects Haze\nneedolin off\nobjects Haze\nquit\n");
        Assert.Contains("[NeedolinWispfires] Needolin: PLAYING (via NeedolinMsgBox)", output);
        Assert.Contains("[NeedolinWispfires] Needolin: STOPPED (via NeedolinMsgBox)", output);
        var haze = Lines(output, "[Host] object Haze");
        Assert.Contains("active=True", haze[0]);
        Assert.Contains("active=False", haze[1]);

        // Unequipped: the box still logs, but the bus never says playing, so the lantern stays dark.
        output = HostRun.Run("scene Test_01\nneedolin on\nwait 2\nobjects Haze\nquit\n");
        Assert.Contains("Needolin: PLAYING (via NeedolinMsgBox)", output);
        Assert.Contains("active=False", Lantern(output, "Haze"));
        Assert.DoesNotContain("HELD wisp", output);
    }

    [Fact]
    public void N2_VolleysFlyAtTheEnemyAndFireAgainAfterASecondSceneLoad()
    {
        // Silk 10, a foe straight below the hero at (0, -6) and 3 s of play; then a stop, a load
        // of Test_02 and 1 s more of play.
        string output = HostRun.Run(Equipped + "silk 10\nenemy Foe 0 -6\nneedolin on\nwait 3\nstatus\nobjects Fireball\nobjects Fireball\n" +
            "needolin off\nscene Test_02\nneedolin on\nwait 1\nstatus\nquit\n");
        var status = Lines(output, "[Host] status");
        int spent = 10 - Silk(status[0]);
        // Silk is expected to drop by 4 to 6 over the 3 s.
        Assert.InRange(spent, 4, 6);
        // Only lines before the first status are counted, and the silk spent must equal the
        // fallback lines, one silk per wisp.
        Assert.Equal(spent, Count(output.Substring(0, output.IndexOf(status[0])), "Used Instantiate fallback."));

        // From one frame to the next a volley wisp moves 12/60 straight down at the foe.
        var pos = Positions(output, "Wisp Fireball(Clone)");
        // Some wisp at x 0 must appear again at x 0 in another listing, 0.2 lower within 0.011.
        Assert.Contains(pos, a => a.x == 0f && pos.Any(b => b.x == 0f && System.Math.Abs(a.y - b.y - 0.2f) < 0.011f));

        // Less silk at the second status than at the first shows wisps spent silk again after
        // Test_02 loaded.
        Assert.True(Silk(status[1]) < Silk(status[0]), "no wisp after the second scene load");
    }

    [Fact]
    public void N3_LanternLightsWhileTheMelodyPlaysOrAPhaseChargeHolds()
    {
        // Listing order: particles before playing; particles and haze while playing; both after
        // stopping; then both after Phase_Step is equipped and the wisp command runs.
        string output = HostRun.Run(Equipped + "objects Particles\nneedolin on\nobjects Particles\nobjects Haze\nneedolin off\nobjects Particles\nobjects Haze\n" +
            "equip Phase_Step\nwisp\nobjects Particles\nobjects Haze\nquit\n");
        var idle = Lines(output, "[Host] object Idle Particles");
        var haze = Lines(output, "[Host] object Haze");
        Assert.Contains("playing=False", idle[0]);
        Assert.Contains("playing=True", idle[1]);
        Assert.Contains("active=True", haze[0]);
        // idle[2] and haze[1] come from the listings after needolin off.
        Assert.Contains("playing=False", idle[2]);
        Assert.Contains("active=False", haze[1]);
        Assert.Contains("[PhaseStep] Charge granted.", output);
        Assert.Contains("playing=True", idle[3]);
        Assert.Contains("active=True", haze[2]);
    }

    [Fact]
    public void N4_ChantPlaysOnceEachTimePlayingStarts()
    {
        // A plugins copy with a 0.2 s rewind.wav and a 1 s chant.wav beside the DLLs.
        string plugins = HostRun.Plugins(null, ("rewind.wav", HostRun.Wav(0.2f)), ("chant.wav", HostRun.Wav(1f)));
        // Two ons in a row make one start, and off then on makes a second, hence 2 chants.
        string output = HostRun.Run(Equipped + "silk 0\nneedolin on\nneedolin on\nwait 1\nneedolin off\nneedolin on\nquit\n", plugins);
        Assert.Contains("[WispAudio] Loaded rewind.wav", output);
        Assert.Contains("[WispAudio] Loaded chant.wav", output);
        Assert.Equal(2, Count(output, "[Audio] chant 1.00s"));

        // Without the files nothing loads and nothing plays.
        output = HostRun.Run(Equipped + "needolin on\nwait 1\nquit\n");
        Assert.DoesNotContain("[WispAudio] Loaded", output);
        Assert.DoesNotContain("[Audio]", output);
    }

    [Fact]
    public void N5_AHitStopsTheMelody()
    {
        string plugins = HostRun.Plugins(null, ("chant.wav", HostRun.Wav(1f)));
        // Half a second of play, then a hit, then the needolin again.
        string output = HostRun.Run(Equipped + "silk 0\nneedolin on\nwait 0.5\nhit\nobjects Haze\nneedolin on\nquit\n", plugins);
        Assert.Contains("[WispTargetingSpawner] RELEASE", output);
        Assert.Contains("active=False", Lantern(output, "Haze"));
        // Playing starts afresh on the next note, so the chant plays a second time.
        Assert.Equal(2, Count(output, "[Audio] chant"));
    }

    [Fact]
    public void N6_HeldWispsWaitBesideTheHeroAndFlyOnStop()
    {
        string plugins = HostRun.Plugins(null, ("rewind.wav", HostRun.Wav(0.2f)));
        // The foe is at (4, 0), to the hero's right; after 3.2 s of play the wisps are listed
        // twice, then once more after stopping.
        string output = HostRun.Run(Equipped + "silk 0\nenemy Foe 4 0\nwait 0.5\nneedolin on\nwait 3.2\nobjects Fireball\nobjects Fireball\n" +
            "needolin off\nobjects Fireball\nquit\n", plugins);
        Assert.Contains("HELD wisp (count=3)", output);
        // Three held wisps at most: count=4 never appears.
        Assert.DoesNotContain("HELD wisp (count=4)", output);
        Assert.Equal(3, Count(output, "[Audio] rewind 0.20s"));
        Assert.Equal(3, Lines(output, "[Info   : Unity Log] [WispTargetingSpawner] RELEASE → dir=").Count(l => l.Contains("target=Foe")));

        var pos = Positions(output, "Wisp Fireball(Clone)");
        // Nine positions: three wisps in each of three listings.
        Assert.Equal(9, pos.Length);
        for (int i = 0; i < 3; i++)
        {
            // While held they sit at x 0 and do not move between the first two listings; after the
            // stop each has moved right, towards the foe.
            Assert.Equal(0f, pos[i].x);
            Assert.Equal(pos[i], pos[i + 3]);
            Assert.True(pos[i + 6].x > 0f, "a released wisp stayed put");
        }
    }
}
