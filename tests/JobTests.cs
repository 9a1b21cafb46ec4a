/*
 * Runs each plugin job end to end through Start, which gives every test a fresh config folder,
 * world and plugin, then feeds typed lines to a host and returns what they printed. Tests check
 * three outputs: the log Start captures, the config file the plugin writes, and the "screen" dump
 * of last frame's controls and canvas text. They also read world state such as World.Focus and
 * Flight.IsPiloting directly. Lobby chat shows up in the output as "chat Sam: OTDS1 ..." lines,
 * with 111 as the local player and 222 as Ann.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace DeskSwarm.Tests;

/// <summary>One test per job in JOBS.md, through the plugin as the start runs it.</summary>
public class JobTests
{
    [Fact] // 1. Load
    public void LoadBindsSavesPatchesRegistersAndSaysSo()
    {
        using var s = new Start();
        Assert.Contains("[Info   :Desk Swarm] Desk Swarm 0.3.0 loaded. Press F11 to open its window.", s.Log);
        foreach (var line in new[] { "WindowKey = F11", "FlyKey = None", "UpKey = Space", "DownKey = LeftShift", "FlySpeed = 6",
                     "ClimbSpeed = 3", "Tilt = true", "ThroughBuildings = true", "StartFormation = Ring", "ShowNotices = true",
                     "ShowIcon = true", "DebugLog = false" })
            Assert.Contains(line, s.Config);
        // Postfix owners are Harmony ids, so both the plugin's GUID and the shared icon bar's id
        // must be among the patches on InputManager.Update.
        var owners = Harmony.GetPatchInfo(AccessTools.Method(typeof(InputManager), "Update")).Postfixes.Select(p => p.owner);
        Assert.Contains(Plugin.PluginGuid, owners);
        Assert.Contains("OnTogetherMods.IconBar", owners);
        // Any owner will do for the SetFocus postfix; it only has to exist.
        Assert.NotEmpty(Harmony.GetPatchInfo(AccessTools.Method(typeof(PlayerFocusController), "SetFocus")).Postfixes);
        Assert.NotNull(SwarmController.Instance);
        Assert.StartsWith("Not flying.", s.Run("swarm"));
    }

    [Fact] // 2. Window
    public void WindowKeyAndIconOpenAndCloseTheWindowWithRowsForTheState()
    {
        using var s = new Start();
        // With no lobby, the window shows the session notice in place of the swarm buttons.
        s.Run("press F11");
        var shown = s.Screen();
        Assert.Contains("label \"DESK SWARM\"", shown);
        Assert.Contains("button \"Take off\"", shown);
        Assert.Contains("toggle \" Fly through buildings\" (on)", shown);
        Assert.Contains("label \"Swarms start once you're in a session\"", shown);
        // While the typing flag is on, F11 is ignored, so the window stays open until the icon
        // click closes it.
        s.Run("typing on", "press F11", "typing off");
        Assert.Contains("DESK SWARM", s.Screen());
        s.Run("click icon");
        Assert.DoesNotContain("DESK SWARM", s.Screen());
        // The one-second wait after joining lobby 900 lets the plugin see the session before the
        // window reopens, so it shows swarm rows.
        s.Run("lobby 900", "wait 1", "press F11");
        shown = s.Screen();
        Assert.Contains("button \"Start a swarm\"", shown);
        Assert.Contains("label \"No one else has a swarm here yet\"", shown);
    }

    [Fact] // 3. Icon
    public void IconShowsItsStateAndTipAndARightClickFlies()
    {
        using var s = new Start();
        // The 0.1 second wait runs frames so the icon is drawn before the screen is read.
        Assert.Contains("icon \"Desk Swarm (resting)\" tip \"Desk Swarm (F11)\\nRight-click: take off\"", s.Run("wait 0.1", "screen"));
        s.Run("rightclick icon");
        Assert.Contains("icon \"Desk Swarm (active)\" tip \"Desk Swarm (F11)\\nRight-click: stop flying\"", s.Screen());
        // Textures is a private static of IconBar, keyed by the mod name followed by the icon
        // title; reflection reads the art that was actually drawn.
        var art = Start.Static<Dictionary<string, Texture2D>>(typeof(OnTogetherMods.Shared.IconBar), "Textures")["DeskSwarmDesk Swarm (active)"];
        // Icon.Pixels rows run top-down while texture y runs bottom-up, hence 15 - row. A '.' must
        // have zero alpha, and any other character nonzero alpha.
        for (var row = 0; row < 16; row++)
            for (var column = 0; column < 16; column++)
                Assert.Equal(Icon.Pixels[row][column] == '.', art.GetPixel(column, 15 - row).a == 0);
        // The desk is still flying here, but the open window gives the icon its "(open)" title.
        s.Run("click icon");
        Assert.Contains("icon \"Desk Swarm (open)\"", s.Screen());
        s.Run("rightclick icon");
        Assert.False(Flight.IsPiloting);

        // A second Start inside the same test rebuilds the world and plugin, this time with the
        // icon turned off.
        using var hidden = new Start("[Display]\nShowIcon = false\n");
        Assert.DoesNotContain("icon", hidden.Run("wait 0.1", "screen"));
    }

    [Theory] // 4. Take off and stop
    [InlineData("press F11|click Take off", "click Stop flying")]
    [InlineData("rightclick icon", "rightclick icon")]
    [InlineData("press F", "press F")]
    [InlineData("swarm fly", "swarm land")]
    public void TakesOffAndStops(string takeOff, string stop)
    {
        // FlyKey is set to F so the "press F" row can toggle flight.
        using var s = new Start("[Keys]\nFlyKey = F\n");
        s.Run("wait 0.1");
        // A route of several lines is joined with '|' in the data and split here.
        s.Run(takeOff.Split('|'));
        Assert.True(Flight.IsPiloting);
        // Camera drift is off while piloting and comes back when flying stops.
        Assert.False(World.Movement.CameraDrifting);
        s.Run(stop);
        Assert.False(Flight.IsPiloting);
        // Slicing from the last "Took off." means only log text after this take-off counts.
        Assert.Contains("Stopped flying", s.Log[s.Log.LastIndexOf("Took off.")..]);
        Assert.True(World.Focus.IsFocus);
        Assert.True(World.Movement.CameraDrifting);
    }

    [Fact] // 5. Fly the desk
    public void MoveKeysFlyTiltAndStoppingLeavesYouSeatedWhereItStopped()
    {
        using var s = new Start();
        var desk = World.Player.transform;
        // "camera 0" points the camera so that W flies along +z. About two seconds of W covers
        // roughly 10 units, while x stays near zero and Tilt pitches the desk 5 to 12 degrees.
        s.Run("wait 0.1", "camera 0", "rightclick icon", "hold W 2");
        Assert.InRange(Start.At.z, 9, 11);
        Assert.InRange(Start.At.x, -0.3f, 0.3f);
        Assert.InRange(desk.eulerAngles.x, 5, 12);
        s.Run("hold Space 1");
        Assert.InRange(Start.At.y, 2.7f, 3.6f);
        Assert.True(World.Focus.IsFocus);
        // The three-second wait lets the tilt settle, so pitch plus roll must end within 0.01
        // degrees of level.
        s.Run("rightclick icon", "wait 3");
        Assert.InRange(Mathf.Abs(Mathf.DeltaAngle(0, desk.eulerAngles.x)) + Mathf.Abs(Mathf.DeltaAngle(0, desk.eulerAngles.z)), 0, 0.01f);
        var stopped = Start.At;
        Assert.True(World.Focus.IsFocus);
        // With flight stopped, Space stands the player up, and the desk stays exactly where it
        // stopped.
        s.Run("press Space");
        Assert.False(World.Focus.IsFocus);
        Assert.Equal(stopped, Start.At);
    }

    [Fact] // 6. Fly through buildings
    public void TheSwitchLandsOnRoofsOrFliesThrough()
    {
        using var s = new Start();
        // At x = 20 there is a roof at height 10 over ground at 1 (see RuleTests), and the desk
        // starts above both at 12.
        World.Player.transform.position = new Vector3(20, 12, 0);
        s.Run("sit", "press F11");
        // A click writes the setting to the config file at once.
        s.Click("Fly through buildings");
        Assert.Contains("ThroughBuildings = false", s.Config);
        Assert.Contains("toggle \" Fly through buildings\" (off)", s.Screen());
        s.Run("rightclick icon", "hold LeftShift 4");
        // With flying through switched off, four seconds of descent end on the roof.
        Assert.InRange(Start.At.y, 10, 10.2f);
        s.Click("Fly through buildings");
        Assert.Contains("ThroughBuildings = true", s.Config);
        // Switching it back on mid-flight lets the desk drop through the roof to the ground at
        // about 1.
        s.Run("hold LeftShift 5");
        Assert.InRange(Start.At.y, 1, 1.2f);
    }

    [Fact] // 7. Start and end a swarm
    public void WindowAndShellStartAndEndASwarm()
    {
        using var s = new Start();
        s.Run("lobby 900", "wait 1", "press F11");
        // The SWARM message carries the shape, the spread in tenths (10 is 1.0x) and THROUGH,
        // because ThroughBuildings defaults to true.
        Assert.Contains("chat Sam: OTDS1 SWARM Ring 10 THROUGH", s.Run("click Start a swarm"));
        var shown = s.Screen();
        Assert.Contains("label \"Your swarm: 0 desks following\"", shown);
        Assert.Contains("Swarm started.", shown);
        Assert.Contains("chat Sam: OTDS1 END", s.Run("click End swarm"));
        Assert.Contains("button \"Start a swarm\"", s.Screen());
        // The shell's lead and end commands send the same messages as the buttons.
        Assert.Contains("chat Sam: OTDS1 SWARM Ring 10 THROUGH", s.Run("swarm lead"));
        Assert.Contains("chat Sam: OTDS1 END", s.Run("swarm end"));
        Assert.Contains("Start a swarm", s.Screen());
    }

    [Fact] // 8. Join and leave
    public void OtherSwarmsAreListedJoinedAndLeft()
    {
        using var s = new Start();
        s.Lobby();
        // Ann announces a V swarm, and the 0.6 second wait gives the window time to list it.
        s.Run("say 222 OTDS1 SWARM V 10", "press F11", "wait 0.6");
        Assert.Contains("canvas text \"Ann's swarm  <alpha=#A6>V, 0 desks\"", s.Screen());
        Assert.Contains("Swarms here: Ann (v,", s.Run("swarm"));
        Assert.Contains("chat Sam: OTDS1 JOIN 222", s.Run("click Join"));
        // Ann's next SWARM lists 111, so this player is now a member, in spot 1 of 1.
        s.Run("say 222 OTDS1 SWARM V 10 111", "wait 0.6");
        var shown = s.Screen();
        Assert.Contains("canvas text \"Following Ann's swarm\"", shown);
        Assert.Contains("canvas text \"V, spot 1 of 1\"", shown);
        Assert.Contains("chat Sam: OTDS1 LEAVE 222", s.Run("click Leave"));
        Assert.Contains("chat Sam: OTDS1 JOIN 222", s.Run("swarm join ann"));
        Assert.Contains("chat Sam: OTDS1 LEAVE 222", s.Run("swarm leave"));
    }

    [Fact] // 9. Lead
    public void LeaderPicksShapeAndSpreadAndSeesFollowers()
    {
        using var s = new Start();
        // Ann's name carries an open color tag, which the canvas text shows closed.
        s.Lobby("<color=red>Ann 0 6 10");
        // After Ann (222) joins, every SWARM lists 222 as a member before the THROUGH flag.
        s.Run("swarm lead", "say 222 OTDS1 JOIN 111", "press F11", "wait 0.6");
        Assert.Contains("chat Sam: OTDS1 SWARM Heart 10 222 THROUGH", s.Run("click Heart"));
        // "+" and "-" step the spread by 2 tenths; "swarm spread 1.4" below becomes 14.
        Assert.Contains("chat Sam: OTDS1 SWARM Heart 12 222 THROUGH", s.Run("click +"));
        Assert.Contains("chat Sam: OTDS1 SWARM Heart 10 222 THROUGH", s.Run("click -"));
        Assert.Contains("chat Sam: OTDS1 SWARM Row 10 222 THROUGH\nThe swarm lands in a row.", s.Run("swarm form row"));
        Assert.Contains("chat Sam: OTDS1 SWARM Row 14 222 THROUGH\nSpread: 1.4x.", s.Run("swarm spread 1.4"));
        var shown = s.Run("wait 0.1", "screen");
        Assert.Contains("button \"Row\" (picked)", shown);
        Assert.Contains("label \"1.4x\"", shown);
        Assert.Contains("canvas text \"With <color=red>Ann</color>\"", shown);
    }

    /// <summary>
    /// Yields every Formation name, so test 10 runs once per shape.
    /// </summary>
    public static IEnumerable<object[]> Shapes => Enum.GetNames<Formation>().Select(f => new object[] { f });

    [Theory, MemberData(nameof(Shapes))] // 10. Follow
    public void FollowerFliesToItsSpotThenLooksForAMissingLeader(string name)
    {
        var shape = Enum.Parse<Formation>(name);
        using var s = new Start();
        s.Lobby();
        s.Follow($"{shape} 10");
        s.Run("press F11", "wait 8");
        // Works out the expected spot for member 0 of 1 around Ann at (0, 6, 10), using
        // Game.SharedTime so that moving shapes are checked at the current time.
        var spot = Formations.Place(shape, 0, 1, 1, new Vector3(0, 6, 10), 0, Game.SharedTime, null, out _);
        // Landing shapes put the desk on the ground, at y = 1.
        if (Formations.Lands(shape)) spot.y = 1;
        // These shapes keep moving, so their spot can drift between the calculation and the frame,
        // which is why they get 0.8 of slack instead of 0.1.
        var moves = shape is Formation.Ring or Formation.Wheel or Formation.Twister or Formation.Wave;
        Assert.InRange(Vector3.Distance(Start.At, spot), 0, moves ? 0.8f : 0.1f);
        // Once Ann is re-announced with "player 222 Ann" and no position, the follower reports
        // that it is looking for her.
        Assert.Contains("canvas text \"Looking for Ann...\"", s.Run("player 222 Ann", "wait 0.6", "screen"));
    }

    [Theory] // 11. Notices
    [InlineData(true)]
    [InlineData(false)]
    public void NoticeShowsForFourSecondsWhenNoticesAreOn(bool on)
    {
        using var s = new Start($"[Display]\nShowNotices = {on.ToString().ToLowerInvariant()}\n");
        const string Flying = "canvas text \"Flying! Move keys to fly, Space up, Shift down\"";
        // The notice lasts four seconds: it is still there after 3.9 seconds, and gone once 0.3
        // more have passed.
        Assert.Equal(on, s.Run("wait 0.1", "rightclick icon", "wait 3.8", "screen").Contains(Flying));
        Assert.DoesNotContain(Flying, s.Run("wait 0.3", "screen"));
    }

    [Fact] // 12. The swarm shell command
    public void ShellCommandAnswersStatusAliasesAndCompletion()
    {
        using var s = new Start();
        Assert.Equal("Not flying.\n~ No swarms here yet. swarm lead starts one.\n", s.Run("swarm"));
        // Taking off from the shell hands the keys back to the game, so the shell no longer holds
        // them.
        Assert.Equal("[Info   :Desk Swarm] Took off.\nFlying! (The keys are the game's again: click the console to type.)\n", s.Run("swarm takeoff"));
        Assert.False(ModShell.Shell.HoldsKeys);
        Assert.StartsWith("You're flying your desk (swarm land stops).", s.Run("swarm"));
        Assert.EndsWith("Stopped flying. Your desk stays where it is.\n", s.Run("swarm stop"));
        s.Lobby();
        Assert.EndsWith("Swarm started. Friends with Desk Swarm can join it (swarm join <your name>).\n", s.Run("swarm start"));
        Assert.EndsWith("The swarm flies in a tower.\n", s.Run("swarm shape TOWER"));
        Assert.Equal("Not flying.\nLeading a swarm: tower, spread 1.0x, nobody following yet.\n", s.Run("swarm"));
        // "?" lists every subcommand, "f?" lists only those starting with f, and shape completion
        // filters the same way.
        Assert.Equal("fly  land  lead  end  join  leave  form  spread\n", s.Run("swarm ?"));
        Assert.Equal("fly  form\n", s.Run("swarm f?"));
        Assert.Equal("tower  trail  twister  table\n", s.Run("swarm shape t?"));
        // Anna's name has a tag, but join completion lists her plainly.
        s.Run("player 333 <b>Anna 5 1 5", "say 333 OTDS1 SWARM V 10", "wait 0.1");
        Assert.Equal("Anna\n", s.Run("swarm join ?"));
    }

    [Fact] // 13. Clicks over the window and the icon
    public void ClicksOverWindowAndIconDontReachTheGame()
    {
        using var s = new Start();
        s.Run("press F11");
        // The host reports that the game saw no left click when the click lands on the window or
        // the icon.
        Assert.EndsWith("the game did not see a left click\n", s.Run("click Take off"));
        Assert.EndsWith("the game did not see a left click\n", s.Run("click icon"));
        // A click away from the window, at (300, 500), does reach InputManager.
        Input.SetMouse(new Vector2(300, 500));
        Input.SetMouseButton(0, true);
        Frames.Run(1);
        Assert.True(MonoSingleton<InputManager>.I.IsMouseButton0Down);
    }

    [Fact] // 14. Picking a focus while flying
    public void PickingAFocusWhileFlyingKeepsTheCameraStill()
    {
        using var s = new Start();
        // Sitting while flying keeps camera drift off; after flight stops, sitting lets it drift
        // again.
        s.Run("wait 0.1", "rightclick icon", "sit");
        Assert.False(World.Movement.CameraDrifting);
        s.Run("rightclick icon", "sit");
        Assert.True(World.Movement.CameraDrifting);
    }

    [Fact] // 15. Area exits
    public void StandingUpAfterFlyingAwayLeavesTheAreasThere()
    {
        using var s = new Start();
        // The desk flies two seconds away, stops and settles, then Space stands up far from the
        // seat, so the desk area is reported as left.
        s.Run("wait 0.1", "camera 0", "rightclick icon", "hold W 2", "rightclick icon", "wait 3", "press Space");
        Assert.Equal(new[] { "Desk Area" }, World.AreaChecker.Left);
        Assert.Contains("Stood up away from where you sat down, so told the game you left 1 area(s) there.", s.Log);
    }

    [Fact] // 16. Names
    public void NamesShowAsTheGameShowsThemClosedAndSteamNamesBeforeThat()
    {
        using var s = new Start();
        s.Run("lobby 900", "player 222 <b>Bob", "wait 1", "say 222 OTDS1 SWARM Ring 10", "press F11", "wait 0.6");
        // Before Bob's game name is known, his name is shown in Steam form, with its opening
        // bracket replaced so it can't start a tag.
        Assert.Contains("canvas text \"\u2039b>Bob's swarm  <alpha=#A6>Ring, 0 desks\"", s.Screen());
        // Once Bob has a position, the game's name is used, with its tag closed.
        s.Run("player 222 <b>Bob 0 1 10", "wait 0.6");
        Assert.Contains("canvas text \"<b>Bob</b>'s swarm  <alpha=#A6>Ring, 0 desks\"", s.Screen());
        Assert.Contains("Swarms here: Bob (ring,", s.Run("swarm"));
    }

    [Theory] // 17. DebugLog
    [InlineData(true)]
    [InlineData(false)]
    public void DebugLogWritesSwarmMessagesAndFlightChanges(bool on)
    {
        // DebugLog switches all three log lines on or off together.
        using var s = new Start($"[Debug]\nDebugLog = {on.ToString().ToLowerInvariant()}\n");
        s.Lobby();
        s.Run("swarm lead", "say 222 OTDS1 JOIN 111", "wait 0.1", "rightclick icon", "wait 0.1");
        Assert.Equal(on, s.Log.Contains("[Info   :Desk Swarm] Sent: SWARM Ring 10 222 THROUGH"));
        Assert.Equal(on, s.Log.Contains("[Info   :Desk Swarm] From Ann: JOIN 111"));
        // This line logs the floor found under the desk at take-off and whether it can be flown
        // through.
        Assert.Equal(on, s.Log.Contains("[Info   :Desk Swarm] Island Ground: land, can't fly through"));
    }
}
