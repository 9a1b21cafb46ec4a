using OnTogetherMods.Shared;
using UnityEngine;
using Xunit;

namespace DeskSwarm.Tests;

/// <summary>The rules under the jobs: floors, names, areas, the config, the shell, and what rules out what.</summary>
public class RuleTests
{
    [Theory] // A flying desk comes down no lower than the ground, a roof (unless flying through) or the sea.
    [InlineData(0, true, 1)]
    [InlineData(20, false, 10)]
    [InlineData(20, true, 1)]
    [InlineData(70, true, 0.1f)]
    public void FlyingDeskStopsOnTheFloorUnderIt(float x, bool through, float floor)
    {
        using var s = new Start($"[Flying]\nThroughBuildings = {through.ToString().ToLowerInvariant()}\n");
        World.Player.transform.position = new Vector3(x, 12, 0);
        s.Run("sit", "wait 0.1", "rightclick icon", "hold LeftShift 6");
        Assert.InRange(Start.At.y, floor, floor + 0.15f);
    }

    [Theory] // Open tags in a name are closed, newest first; closed, stray and unknown tags are left alone.
    [InlineData("<color=red>Ann", "<color=red>Ann</color>")]
    [InlineData("<b><color=red>Ann", "<b><color=red>Ann</color></b>")]
    [InlineData("<#f00>Ann", "<#f00>Ann</color>")]
    [InlineData("<SIZE=12>Ann", "<SIZE=12>Ann</size>")]
    [InlineData("<b>Ann</b>", "<b>Ann</b>")]
    [InlineData("</b><i>Ann</i>", "</b><i>Ann</i>")]
    [InlineData("<foo>Ann", "<foo>Ann")]
    [InlineData("<noparse><b>Ann", "<noparse><b>Ann</noparse>")]
    public void NamesHaveTheirOpenTagsClosed(string name, string shown) => Assert.Equal(shown, PlayerNames.ForText(name));

    [Fact] // A Steam name can't open a tag; matching ignores tags; a seen name is remembered after the player goes.
    public void NamesArePlainWithoutTagsAndRemembered()
    {
        Assert.Equal("\u2039b>Ann", PlayerNames.Plain("<b>Ann"));
        Assert.Equal("Ann Lee", PlayerNames.WithoutTags("<color=#f00>Ann</color> <b>Lee"));
        using var s = new Start();
        s.Run("lobby 900", "player 222 <b>Bob 0 1 10", "wait 1", "say 222 OTDS1 SWARM Ring 10", "wait 0.6", "gone 222", "player 222 <b>Bob");
        s.Run("say 222 OTDS1 SWARM Ring 10", "press F11", "wait 0.6");
        Assert.Contains("canvas text \"<b>Bob</b>'s swarm", s.Screen());
    }

    [Fact] // Standing up where you sat, after flying or not, leaves no area.
    public void StandingUpWhereYouSatLeavesNoArea()
    {
        using var s = new Start();
        s.Run("press Space", "sit", "wait 0.1", "rightclick icon", "rightclick icon", "wait 2", "press Space");
        Assert.False(World.Focus.IsFocus);
        Assert.Empty(World.AreaChecker.Left);
        Assert.DoesNotContain("area(s)", s.Log);
    }

    [Fact] // Values outside a setting's range are clamped, and the file says so; the start formation is used.
    public void ConfigClampsRangesAndStartsSwarmsInItsFormation()
    {
        using var s = new Start("[Flying]\nFlySpeed = 50\nClimbSpeed = 0.1\n\n[Swarm]\nStartFormation = Heart\n");
        Assert.Contains("FlySpeed = 20\n", s.Config);
        Assert.Contains("ClimbSpeed = 0.5\n", s.Config);
        s.Run("lobby 900", "wait 1");
        Assert.Contains("chat Sam: OTDS1 SWARM Heart 10 THROUGH", s.Run("swarm lead"));
    }

    [Theory] // Space doesn't stand you up while flying when it's a flying key; otherwise it does, and flying stops.
    [InlineData("", true)]
    [InlineData("[Keys]\nUpKey = E\nDownKey = Space\n", true)]
    [InlineData("[Keys]\nUpKey = E\n", false)]
    public void StandUpKeyIsHiddenOnlyWhenItFlies(string config, bool seated)
    {
        using var s = new Start(config);
        s.Run("wait 0.1", "rightclick icon", "press Space");
        Assert.Equal(seated, World.Focus.IsFocus);
        Assert.Equal(seated, Flight.IsPiloting);
        Assert.Equal(!seated, s.Log.Contains("Stood up, so stopped flying."));
    }

    [Fact] // No taking off while standing or following: a notice says why.
    public void TakeOffIsRefusedStandingOrFollowing()
    {
        using var s = new Start();
        s.Run("press Space", "rightclick icon");
        Assert.Contains("Sit at your desk first (or do any activity on open ground)", s.Screen());
        s.Run("sit");
        s.Lobby();
        s.Follow();
        s.Run("rightclick icon");
        Assert.False(Flight.IsPiloting);
        Assert.Contains("Your desk is following a swarm. Leave it to fly your desk yourself.", s.Screen());
    }

    [Fact] // Flying yourself, leading and following rule each other out.
    public void FlyingLeadingAndFollowingRuleEachOtherOut()
    {
        using var s = new Start();
        s.Lobby();
        s.Run("say 222 OTDS1 SWARM V 10", "wait 0.1", "swarm fly", "swarm lead");
        Assert.Contains("Stopped flying.\nchat Sam: OTDS1 END\n[Info   :Desk Swarm] Ended your swarm.\nchat Sam: OTDS1 JOIN 222", s.Run("swarm join ann"));
        Assert.False(Flight.IsPiloting);
        Assert.Contains("chat Sam: OTDS1 LEAVE 222", s.Run("swarm lead"));
    }

    [Theory] // The shell's refusals, and what it does with bad input.
    [InlineData("", "swarm land", "~ You're not flying.")]
    [InlineData("swarm fly", "swarm fly", "~ You're already flying. swarm land stops.")]
    [InlineData("press Space", "swarm fly", "! Sit at your desk first (or do any activity on open ground).")]
    [InlineData("follow", "swarm fly", "! Your desk is following a swarm. swarm leave first, to fly it yourself.")]
    [InlineData("", "swarm lead", "! Swarms start once you're in a session.")]
    [InlineData("", "swarm join ann", "! Swarms start once you're in a session.")]
    [InlineData("lobby", "swarm join ann", "! Nobody here is leading a swarm.")]
    [InlineData("follow", "swarm join", "! Whose swarm? Usage: swarm join <name>")]
    [InlineData("follow", "swarm join ann", "~ You're already in Ann's swarm.")]
    [InlineData("lead", "swarm lead", "~ You're already leading a swarm.")]
    [InlineData("", "swarm end", "~ You're not leading a swarm.")]
    [InlineData("", "swarm leave", "~ You're not in anyone's swarm.")]
    [InlineData("", "swarm form heart", "! Only a swarm's leader picks its shape. swarm lead starts one.")]
    [InlineData("", "swarm spread 1", "! Only a swarm's leader sets its spread. swarm lead starts one.")]
    [InlineData("lead", "swarm form blob", "! Shapes: ring, v, line, tower, trail, heart, wheel, twister, wave, stairs; landing: row, class, circle, table, grid.")]
    [InlineData("lead", "swarm spread wide", "! Usage: swarm spread <0.6-2.0> (it's 1.0 now).")]
    [InlineData("lead", "swarm spread 5", "Spread: 2.0x.")]
    [InlineData("", "swarm dance", "! Usage: swarm [fly | land | lead | end | join <name> | leave | form <shape> | spread <n>]")]
    [InlineData("menu", "swarm", "! Join a world first.")]
    public void ShellRefusesWhatItCantDo(string state, string line, string reply)
    {
        using var s = new Start();
        if (state == "menu") UnityEngine.SceneManagement.SceneManager.LoadScene(1);
        else if (state is "lobby" or "lead" or "follow") s.Lobby();
        else s.Run(state);
        if (state == "lead") s.Run("swarm lead");
        if (state == "follow") s.Follow();
        Assert.EndsWith(reply + "\n", s.Run(line));
    }

    [Theory] // swarm join picks one leader by exact name, then prefix, then substring, ignoring case and tags.
    [InlineData("ann", "JOIN 222")]
    [InlineData("ANNA", "JOIN 333")]
    [InlineData("ro", "JOIN 444")]
    [InlineData("ob", "JOIN 444")]
    [InlineData("an", "! 2 leaders match an. Type more of the name.")]
    [InlineData("zed", "! Nobody called zed is leading a swarm. swarm lists them.")]
    public void ShellJoinMatchesLeadersByName(string typed, string result)
    {
        using var s = new Start();
        s.Run("lobby 900", "player 222 Ann 1 1 9", "player 333 Anna 2 1 9", "player 444 <color=red>Rob 3 1 9", "wait 1");
        s.Run("say 222 OTDS1 SWARM V 10", "say 333 OTDS1 SWARM V 10", "say 444 OTDS1 SWARM V 10", "wait 0.1");
        Assert.Contains(result, s.Run("swarm join " + typed));
    }
}
