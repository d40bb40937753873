/*
 * Checks the Fisherpin follower tool by running host scripts and reading object lines back. The
 * tests cover where the idle pins hover and face, how an attack sends spines out and hides the
 * pins until they return, and how the nail slash shrinks only on side attacks. It also calls
 * ProjectileLab.SpawnProjectile in process against the engine stub. Positions are parsed with the
 * invariant culture to match the host's dotted decimals, and the in-process tests, which share the
 * engine's static state, sit in a collection xunit runs without parallelism.
 */
using System.Globalization;
using System.Linq;
using ProjectileLabNS;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

public class FisherpinTests
{
    /// <summary>
    /// Every host test but the last starts with this: equip the tool, then wait 2 s before anything
    /// is listed, so the three pins are already present in the first listing.
    /// </summary>
    const string Equip = "equip Fisherpin_Follower_AttackSpawn\nwait 2\n";

    /// <summary>
    /// Matches the text anywhere in a line, not only at its start.
    /// </summary>
    static string[] Lines(string output, string text) => output.Split('\n').Where(l => l.Contains(text)).ToArray();

    static (float x, float y) Pos(string line)
    {
        // Takes the text between "pos=(" and the next ")" and splits it on ", ", so pos=(-1.25,
        // 2.00) gives (-1.25, 2); a line with no pos= throws IndexOutOfRangeException.
        string[] p = line.Split("pos=(")[1].Split(')')[0].Split(", ");
        return (float.Parse(p[0], CultureInfo.InvariantCulture), float.Parse(p[1], CultureInfo.InvariantCulture));
    }

    [Fact]
    public void IdlePinsHoverAboveTheHeroMirrorItsFacingAndGoWhenUnequipped()
    {
        string output = HostRun.Run(Equip + "objects FisherpinIdle\nface right\nwait 0.5\nobjects FisherpinIdle\n"
            + "unequip Fisherpin_Follower_AttackSpawn\nwait 1.5\nobjects FisherpinIdle\nquit\n");
        string[] pins = Lines(output, "[Host] object FisherpinIdle_");
        // Three pins in each of the two listings before the unequip; the listing after it adds
        // none.
        Assert.Equal(6, pins.Length);
        // The hero starts facing left, so the pins sit behind it on the right, above its head.
        Assert.All(pins.Take(3), l => Assert.True(Pos(l).x > 0f && Pos(l).y > 1.3f, l));
        Assert.All(pins.Take(3), l => Assert.Contains("scale=(-1.00, 1.00) active=True", l));
        Assert.All(pins.Skip(3), l => Assert.True(Pos(l).x < 0f && Pos(l).y > 1.3f, l));
        Assert.All(pins.Skip(3), l => Assert.Contains("scale=(1.00, 1.00) active=True", l));
    }

    [Fact]
    public void AttackSendsThreeSpinesOutFromThePinsAndBack()
    {
        // Lists spines and pins 0.2 s into the attack and again 0.8 s later.
        string output = HostRun.Run(Equip + "attack\nwait 0.2\nobjects Barb\nobjects FisherpinIdle\n"
            + "wait 0.8\nobjects Barb\nobjects FisherpinIdle\nquit\n");
        string[] spines = Lines(output, "[Host] object Tool Barb Spine ");
        string[] pins = Lines(output, "[Host] object FisherpinIdle_");
        // 0.2 s in: the first two are out to the left, the third just left the top pin; all pins hidden.
        Assert.Equal(3, spines.Length);
        Assert.All(spines.Take(2), l => Assert.True(Pos(l).x < -4f, l));
        Assert.Contains("scale=(-1.00, 1.00)", spines[0]);
        // pins[2] is the third pin of the first listing, compared with the third spine exactly,
        // with no tolerance.
        Assert.Equal(Pos(pins[2]), Pos(spines[2]));
        Assert.All(pins.Take(3), l => Assert.Contains("shown=False", l));
        // Then back: the copies are gone and the pins show again.
        Assert.Equal(6, pins.Length);
        Assert.All(pins.Skip(3), l => Assert.Contains("shown=True", l));
    }

    [Fact]
    public void NailReachIsThreeQuartersDuringAnAttackButNotDownward()
    {
        // The slash is listed 0.05 s into a side attack and again 0.5 s later; the down attack is
        // then listed 0.05 s in.
        string output = HostRun.Run(Equip + "attack\nwait 0.05\nobjects Slash\nwait 0.5\nobjects Slash\n"
            + "attack down\nwait 0.05\nobjects Slash\nquit\n");
        string[] slash = Lines(output, "[Host] object Slash ");
        Assert.Contains("scale=(0.75, 0.75)", slash[0]);
        Assert.Contains("scale=(1.00, 1.00)", slash[1]);
        // Last() takes the DownSlash line printed after the down attack, skipping any from earlier
        // listings.
        Assert.Contains("[Host] object DownSlash pos=(0.00, 0.00) scale=(1.00, 1.00)", Lines(output, "DownSlash").Last());
    }

    [Fact]
    public void NotEquippedAnAttackThrowsNothingAndKeepsTheNail()
    {
        // The same 2 s wait as Equip but no equip, so only the tool's absence differs.
        string output = HostRun.Run("wait 2\nattack\nwait 0.05\nobjects Slash\nwait 0.2\nobjects Barb\nobjects FisherpinIdle\nquit\n");
        Assert.Contains("[Host] object Slash pos=(0.00, 0.00) scale=(1.00, 1.00)", output);
        Assert.Empty(Lines(output, "[Host] object Tool Barb Spine"));
        Assert.Empty(Lines(output, "[Host] object FisherpinIdle_"));
    }
}

// The engine's state is static, so in-process engine tests never run alongside each other.
[CollectionDefinition("In-process engine", DisableParallelization = true)]
public class InProcessEngine { }

[Collection("In-process engine")]
public class ProjectileLabTests
{
    [Fact]
    public void SpawnProjectileCopiesTheNamedObjectAimedTintedAndFollowingTheHero()
    {
        // A scene with a hero tagged Player and an inactive bolt carrying a sprite and a body; the
        // bolt is the template SpawnProjectile finds by name.
        SceneManager.LoadScene("Lab_Room");
        var hero = new GameObject("Hero") { tag = "Player" };
        hero.transform.position = new Vector3(4f, 2f, 0f);
        var bolt = new GameObject("Lab Bolt", typeof(SpriteRenderer), typeof(Rigidbody2D));
        bolt.GetComponent<SpriteRenderer>().color = new Color(1f, 0.5f, 1f, 1f);
        bolt.SetActive(false);
        Engine.Step();

        // Direction (-2, 0) at speed 8 is expected to give velocity (-8, 0), the unit direction
        // times 8, and leftward flips x scale to -1. The tint multiplies the template colour per
        // channel: (1, 0.5, 1, 1) × (0.5, 1, 1, 1) = (0.5, 0.5, 1, 1).
        GameObject shot = ProjectileLab.SpawnProjectile("Lab Bolt", new Vector3(1f, 1f, 0f), new Vector2(-2f, 0f), 8f, new Color(0.5f, 1f, 1f, 1f));
        // Speed 0, no tint and true last; the test expects no velocity and, after the hero moves
        // and one step, the copy sitting at the hero's position.
        GameObject held = ProjectileLab.SpawnProjectile("Lab Bolt", Vector3.zero, Vector2.right, 0f, null, true);

        // A new object, active although the template was left inactive.
        Assert.NotSame(bolt, shot);
        Assert.Equal("Lab Bolt", shot.name);
        Assert.True(shot.activeSelf);
        Assert.Equal(new Vector3(1f, 1f, 0f), shot.transform.position);
        Assert.Equal(-1f, shot.transform.localScale.x);
        Assert.Equal(new Color(0.5f, 0.5f, 1f, 1f), shot.GetComponent<SpriteRenderer>().color);
        Assert.Equal(new Vector2(-8f, 0f), shot.GetComponent<Rigidbody2D>().velocity);
        Assert.Equal(1f, held.transform.localScale.x);
        Assert.Equal(Vector2.zero, held.GetComponent<Rigidbody2D>().velocity);

        hero.transform.position = new Vector3(-3f, 5f, 0f);
        Engine.Step();
        Assert.Equal(hero.transform.position, held.transform.position);
        // An unknown name gives null.
        Assert.Null(ProjectileLab.SpawnProjectile("No Such Thing", Vector3.zero, Vector2.right));
    }
}
