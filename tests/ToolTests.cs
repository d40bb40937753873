/*
 * Checks that seven custom tools plus the Spark_Stone clone source are registered and stay
 * registered after a scene load. It also checks that Ctrl hotkeys unlock tools without equipping
 * them, and that a PNG beside the DLL becomes a tool's icon. Registered holds each tool's name,
 * its quoted display name with its padding and its type. Tool picks the nth listing line for a
 * name, so index 0 is the first tools command and index 1 the second.
 */
using System.Linq;
using Xunit;

public class ToolTests
{
    /// <summary>
    /// The spaces inside the quotes are part of the expected display names and are matched exactly.
    /// </summary>
    static readonly string[] Registered =
    {
        "Blue_Brolly_Spike \"  Merry Maker  \" Blue",
        "Blue_Reaper_OnBind \"Prototype Harvester\" Blue",
        "Blue_Reaper_Ticker \"    Soul Jar    \" Blue",
        "Poison_Bulwark \"   Plasmium Petri   \" Yellow",
        "Phase_Step \"Thread Igniter\" Blue",
        "Wisp_Fathers_Melody \"Wisp Father's Melody\" Blue",
        "Fisherpin_Follower_AttackSpawn \"  Weaver's Blades  \" Skill",
    };

    /// <summary>
    /// The trailing space stops one name from matching a longer name that starts with it. ElementAt
    /// throws, and so fails the test, when there are fewer listings than requested.
    /// </summary>
    static string Tool(string output, string name, int nth = 0)
        => output.Split('\n').Where(l => l.StartsWith("[Host] tool " + name + " ")).ElementAt(nth);

    [Fact]
    public void SevenToolsAreRegisteredAndSurviveASceneLoad()
    {
        string output = HostRun.Run("tools\nscene Elsewhere_02\ntools\nquit\n");
        foreach (string tool in Registered)
        {
            string name = tool.Split(' ')[0];
            Assert.Contains($"Injected '{name}' into ToolItemList.", output);
            Assert.StartsWith("[Host] tool " + tool + " unlocked=False equipped=False", Tool(output, name));
            Assert.StartsWith("[Host] tool " + tool + " ", Tool(output, name, 1));
        }
        Assert.Contains("Created tool clone from 'Spark_Stone'.", output);
        Assert.Equal("[Host] tool Spark_Stone \"Spark Stone\" Blue unlocked=False equipped=False icon=Spark_Stone_Icon", Tool(output, "Spark_Stone").TrimEnd());
        // Phase_Step is listed exactly twice, once per tools command, so the scene load adds no
        // duplicate.
        Assert.Equal(2, output.Split('\n').Count(l => l.StartsWith("[Host] tool Phase_Step ")));
    }

    [Fact]
    public void EachHotkeyUnlocksItsToolWithoutEquipping()
    {
        // Plain K is pressed before the first listing, and every tool is still locked there. Only
        // the Ctrl combinations unlock tools.
        string output = HostRun.Run("key K\ntools\nkey LeftControl K\nkey LeftControl J\nkey LeftControl L\nkey LeftControl F\nkey LeftControl N\nkey LeftControl W\ntools\nquit\n");
        foreach (string tool in Registered)
        {
            string name = tool.Split(' ')[0];
            Assert.Contains("unlocked=False equipped=False", Tool(output, name));
            Assert.Contains("unlocked=True equipped=False", Tool(output, name, 1));
        }
        Assert.Contains("[BrollySpike] Unlocked (no auto-equip). Injected=False", output);
        Assert.Contains("[FisherpinTool] Unlocked (no auto-equip). Injected=False", output);
        // Soul Jar shares Ctrl+K with Merry Maker; five plugins log under the "[Ticker]" tag.
        Assert.Equal(5, output.Split('\n').Count(l => l.Contains("[Ticker] Unlocked (no auto-equip). Injected=False")));
        // The clone source itself stays locked after all the hotkeys.
        Assert.Contains("unlocked=False", Tool(output, "Spark_Stone", 1));
    }

    [Fact]
    public void IconBesideTheDllBecomesTheClonesSprite()
    {
        string[] icons = { "brolly_spike_icon", "reaper_tithe_icon", "reaper_ticker_icon", "poison_bulwark_icon", "phasestep_icon", "wisp_melody_icon", "fisherpin_follower_icon" };
        // Each icon name is paired by index with the tool in the tools array and is supplied as a
        // 32x32 PNG.
        string plugins = HostRun.Plugins(null, icons.Select(i => (i + ".png", HostRun.Png(32, 32))).ToArray());
        string output = HostRun.Run("tools\nquit\n", plugins);
        string[] tools = { "Blue_Brolly_Spike", "Blue_Reaper_OnBind", "Blue_Reaper_Ticker", "Poison_Bulwark", "Phase_Step", "Wisp_Fathers_Melody", "Fisherpin_Follower_AttackSpawn" };
        for (int i = 0; i < tools.Length; i++)
            Assert.EndsWith($"icon={icons[i]}.png_Sprite", Tool(output, tools[i]).TrimEnd());
        Assert.EndsWith("icon=Spark_Stone_Icon", Tool(output, "Spark_Stone").TrimEnd());

        string plain = HostRun.Run("tools\nquit\n");
        // Without PNG files, a tool keeps the icon of the Spark_Stone source.
        Assert.EndsWith("icon=Spark_Stone_Icon", Tool(plain, "Phase_Step").TrimEnd());
    }
}
