using System.Linq;
using UnityEngine;
using Xunit;

namespace DeskSwarm.Tests;

/// <summary>The swarm messages in the lobby chat, as other players' clients send them.</summary>
public class SwarmMessageTests
{
    static string Ids(int from, int count) => string.Join(" ", Enumerable.Range(from, count));

    [Theory] // Malformed or untagged messages are dropped whole.
    [InlineData("OTDS1 SWARM V 10", true)]
    [InlineData("OTDS1 SWARM", false)]
    [InlineData("OTDS1 SWARM Blob 10", false)]
    [InlineData("OTDS1 SWARM V ten", false)]
    [InlineData("OTDS2 SWARM V 10", false)]
    [InlineData("SWARM V 10", false)]
    public void MalformedSwarmMessagesAreDropped(string said, bool listed)
    {
        using var s = new Start();
        s.Lobby();
        s.Run("say 222 " + said, "wait 0.1");
        Assert.Equal(listed, s.Run("swarm").Contains("Swarms here: Ann (v,"));
    }

    [Fact] // The member list skips the leader, repeats and junk, and stops at 24; past that, you're told it's full.
    public void MemberListStopsAtTwentyFour()
    {
        using var s = new Start();
        s.Lobby();
        s.Run($"say 222 OTDS1 SWARM V 10 222 5 5 x {Ids(6, 30)}", "wait 0.1");
        Assert.Contains("Swarms here: Ann (v, 25 desks)", s.Run("swarm"));
        s.Follow($"V 10 {Ids(1, 24)}");
        Assert.Contains("Ann's swarm is full", s.Screen());
        Assert.DoesNotContain("In Ann's swarm", s.Run("swarm"));
    }

    [Fact] // A leader with 24 followers turns the next joiner away.
    public void FullSwarmTurnsAwayTheNextJoiner()
    {
        using var s = new Start();
        s.Run("lobby 900", "wait 1", "swarm lead");
        for (var id = 1; id <= 25; id++) s.Run($"player {id} P{id}", $"say {id} OTDS1 JOIN 111");
        var said = s.Run("wait 0.1");
        Assert.Contains("P25 tried to join, but your swarm is full", s.Screen());
        Assert.EndsWith($"chat Sam: OTDS1 SWARM Ring 10 {Ids(1, 24)} THROUGH\n", said);
    }

    [Fact] // An unanswered join is asked twice more, three seconds apart, then given up.
    public void UnansweredJoinIsRetriedThenGivenUp()
    {
        using var s = new Start();
        s.Lobby();
        s.Run("say 222 OTDS1 SWARM V 10", "wait 0.1", "swarm join ann");
        Assert.Contains("chat Sam: OTDS1 JOIN 222", s.Run("wait 3.1"));
        Assert.Contains("chat Sam: OTDS1 JOIN 222", s.Run("wait 3.1"));
        var said = s.Run("wait 3.1");
        Assert.Contains("chat Sam: OTDS1 LEAVE 222", said);
        Assert.Equal(3, s.Log.Split("chat Sam: OTDS1 JOIN 222").Length - 1);
        Assert.Contains("Ann didn't answer, so you're not in their swarm", s.Screen());
    }

    [Fact] // A listing without you drops you only once the join's grace is over.
    public void UnlistingDropsYouAfterTheGrace()
    {
        using var s = new Start();
        s.Lobby();
        s.Run("say 222 OTDS1 SWARM V 10", "wait 0.1", "swarm join ann", "say 222 OTDS1 SWARM V 10", "wait 0.1");
        Assert.Contains("In Ann's swarm (waiting for a spot).", s.Run("swarm"));
        s.Run("say 222 OTDS1 SWARM V 10 111", "wait 3.5", "say 222 OTDS1 SWARM V 10", "wait 0.1");
        Assert.Contains("You're not in Ann's swarm any more", s.Screen());
        Assert.DoesNotContain("In Ann's swarm", s.Run("swarm"));
    }

    [Theory] // The followed leader saying HELLO or END, or leaving the lobby, ends the follow.
    [InlineData("say 222 OTDS1 HELLO", "Ann's swarm is over")]
    [InlineData("say 222 OTDS1 END", "Ann ended their swarm")]
    [InlineData("gone 222", "Ann left, so their swarm is over")]
    public void FollowerLosesItsLeader(string line, string notice)
    {
        using var s = new Start();
        s.Lobby();
        s.Follow();
        s.Run(line, "wait 0.1");
        Assert.Contains(notice, s.Screen());
        Assert.StartsWith("Not flying.\n~ No swarms here yet.", s.Run("swarm"));
    }

    [Theory] // A follower leaving, saying HELLO, leading its own swarm or going is dropped; messages for others aren't.
    [InlineData("say 222 OTDS1 LEAVE 111", "Ann left your swarm", true)]
    [InlineData("gone 222", "Ann left your swarm", true)]
    [InlineData("say 222 OTDS1 HELLO", "", true)]
    [InlineData("say 222 OTDS1 SWARM V 10", "", true)]
    [InlineData("say 222 OTDS1 LEAVE 999", "", false)]
    [InlineData("say 222 OTDS1 JOIN 999", "", false)]
    public void LeaderDropsOrKeepsAFollower(string line, string notice, bool dropped)
    {
        using var s = new Start();
        s.Lobby();
        s.Run("swarm lead", "say 222 OTDS1 JOIN 111", "wait 0.1");
        var said = s.Run(line, "wait 0.1");
        Assert.Equal(dropped, said.Contains("chat Sam: OTDS1 SWARM Ring 10 THROUGH"));
        Assert.Contains(dropped ? "nobody following yet" : "followed by Ann", s.Run("swarm"));
        Assert.Contains(notice, s.Screen());
    }

    [Fact] // A join for a swarm that's over is answered with END.
    public void JoinWithoutASwarmIsAnsweredWithEnd()
    {
        using var s = new Start();
        s.Lobby();
        Assert.Contains("chat Sam: OTDS1 END", s.Run("say 222 OTDS1 JOIN 111", "wait 0.1"));
    }

    [Theory] // Another lobby, or none, ends your swarm; in a new lobby you say HELLO.
    [InlineData(true, 901)]
    [InlineData(false, 0)]
    public void NewLobbyEndsYourSwarm(bool lead, int lobby)
    {
        using var s = new Start();
        s.Lobby();
        if (lead) s.Run("swarm lead");
        else s.Follow();
        var said = s.Run($"lobby {lobby}", "wait 1");
        Assert.Contains("You left the lobby, so your swarm is over", s.Screen());
        Assert.Equal(lobby != 0, said.Contains("chat Sam: OTDS1 HELLO"));
        Assert.StartsWith("Not flying.\n~ No swarms here yet.", s.Run("swarm"));
    }

    [Theory] // Followers fly through buildings as the leader's SWARM says, or come down on the roof.
    [InlineData(" THROUGH", 6, "on")]
    [InlineData("", 10, "off")]
    public void FollowersTakeTheLeadersFlyThroughChoice(string through, float height, string shown)
    {
        using var s = new Start();
        World.Player.transform.position = new Vector3(18.3f, 14, 0);
        s.Run("sit");
        s.Lobby("Ann 20 6 0");
        s.Follow("Line 10" + through);
        s.Run("press F11", "wait 6");
        Assert.InRange(Start.At.y, height, height + 0.15f);
        Assert.Contains($"toggle \" Fly through buildings\" ({shown}) (disabled)", s.Screen());
    }

    [Fact] // The leader's switch goes out in SWARM.
    public void LeadersSwitchIsSent()
    {
        using var s = new Start();
        s.Lobby();
        s.Run("swarm lead", "press F11");
        s.Click("Fly through buildings");
        Assert.EndsWith("chat Sam: OTDS1 SWARM Ring 10\n", s.Log);
    }
}
