/*
 * Registers a "swarm" shell command and answers it from the state of SwarmController and its swarm
 * list. Run checks that a world is loaded and picks a branch from the first word. Each branch
 * tests the current state before it calls a controller or swarm method, and then returns one reply
 * line. Replies that start with "!" report a refusal or bad input, and replies that start with "~"
 * report that nothing changed. Complete supplies tab-completion words, using the same formation
 * lists and the same tag-stripped player names that Run matches against.
 */
using System.Linq;
using OnTogetherMods.Shared;

namespace DeskSwarm;

/// <summary>
/// swarm [fly | land | lead | end | join &lt;name&gt; | leave | form &lt;shape&gt; | spread &lt;n&gt;] in the shell: a keyboard
/// way to fly the desk and command a swarm.
/// </summary>
internal static class ShellCommands
{
    /// <summary>
    /// Hands the shell the command word, a title, the usage and help text, and Run and Complete as
    /// callbacks.
    /// </summary>
    public static void Register() =>
        ShellLink.Add("swarm", "Desk Swarm",
            "swarm [fly | land | lead | end | join <name> | leave | form <shape> | spread <0.6-2>]",
            "swarm shows what you and the swarms here are doing. swarm fly takes off (sit at your desk first) and "
                + "swarm land stops flying. swarm lead starts a swarm and swarm end ends it; swarm join <name> follows "
                + "someone's swarm and swarm leave stops. Leading, swarm form heart picks a shape (row, class, circle, "
                + "table and grid land on the ground) and swarm spread 1.4 how far apart the desks fly.",
            Run, Complete);

    private static string Run(string[] args)
    {
        var controller = SwarmController.Instance;
        // Checked before any other step, so the status reply and every subcommand need both a
        // controller and a loaded world.
        if (controller == null || !Game.InWorld) return "! Join a world first.";
        var swarms = controller.SwarmList;
        if (args.Length == 0) return Status(controller, swarms);

        // Everything after the subcommand is joined with single spaces, so "join Big Al" gives
        // rest "Big Al" and multi-word names still match.
        string rest = string.Join(" ", args.Skip(1));
        // The subcommand is lowercased, and each case also accepts an alias such as "takeoff" or
        // "shape".
        switch (args[0].ToLowerInvariant())
        {
            case "fly" or "takeoff":
                if (controller.Piloting) return "~ You're already flying. swarm land stops.";
                // Following holds the followed leader's id, and 0 means the player follows no one.
                if (swarms.Following != 0) return "! Your desk is following a swarm. swarm leave first, to fly it yourself.";
                if (!controller.CanFly) return "! Sit at your desk first (or do any activity on open ground).";
                controller.CommandToggleFlying();
                // Only takeoff gives the keys back, and the reply tells the player to click the
                // console to type again.
                ShellLink.HandBackKeys();
                return "Flying! (The keys are the game's again: click the console to type.)";

            case "land" or "stop":
                if (!controller.Piloting) return "~ You're not flying.";
                controller.CommandToggleFlying();
                return "Stopped flying. Your desk stays where it is.";

            case "lead" or "start":
                if (!swarms.InLobby) return "! Swarms start once you're in a session.";
                if (swarms.Mine != null) return "~ You're already leading a swarm.";
                swarms.Start();
                return "Swarm started. Friends with Desk Swarm can join it (swarm join <your name>).";

            case "end":
                if (swarms.Mine == null) return "~ You're not leading a swarm.";
                swarms.End();
                return "Swarm ended.";

            case "join":
                if (!swarms.InLobby) return "! Swarms start once you're in a session.";
                // FindLeader returns 0 and a reason when the typed name picks out no single
                // leader.
                var leader = FindLeader(swarms, rest, out string why);
                if (leader == 0) return "! " + why;
                if (swarms.Following == leader) return "~ You're already in " + Name(leader) + "'s swarm.";
                controller.CommandJoin(leader);
                // CanFly is read after the join, so the reply tells a player who isn't seated how
                // to reach their spot.
                return controller.CanFly
                    ? "Joined " + Name(leader) + "'s swarm."
                    : "Joined " + Name(leader) + "'s swarm. Sit at your desk to fly to your spot.";

            case "leave":
                if (swarms.Following == 0) return "~ You're not in anyone's swarm.";
                swarms.Leave();
                return "Left the swarm. Your desk stays where it is.";

            case "form" or "shape":
                if (swarms.Mine == null) return "! Only a swarm's leader picks its shape. swarm lead starts one.";
                // An unknown shape gets a reply listing the flying and landing formations
                // separately, in lowercase.
                if (!TryShape(rest, out var formation))
                    return "! Shapes: " + string.Join(", ", Formations.Flying.Select(Lower))
                        + "; landing: " + string.Join(", ", Formations.Landing.Select(Lower)) + ".";
                swarms.SetFormation(formation);
                return Formations.Lands(formation) ? "The swarm lands in a " + Lower(formation) + "." : "The swarm flies in a " + Lower(formation) + ".";

            case "spread":
                if (swarms.Mine == null) return "! Only a swarm's leader sets its spread. swarm lead starts one.";
                // Parsing uses the invariant culture, so "1.4" works in any locale. The reply
                // reads Mine.Spread back after SetSpread, so it shows the stored value rather than
                // the typed one.
                if (!float.TryParse(rest, System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out float spread))
                    return $"! Usage: swarm spread <{Swarms.MinSpread:0.0}-{Swarms.MaxSpread:0.0}> (it's {swarms.Mine.Spread:0.0} now).";
                swarms.SetSpread(spread);
                return $"Spread: {swarms.Mine.Spread:0.0}x.";

            default:
                return "! Usage: swarm [fly | land | lead | end | join <name> | leave | form <shape> | spread <n>]";
        }
    }

    /// <summary>
    /// Builds several lines of text: the flying state first, then either the swarm being led or the
    /// swarm being followed, then any other swarms nearby.
    /// </summary>
    private static string Status(SwarmController controller, Swarms swarms)
    {
        var line = new System.Text.StringBuilder(
            controller.Piloting ? "You're flying your desk (swarm land stops)." : "Not flying.");
        var mine = swarms.Mine;
        if (mine != null)
        {
            line.Append($"\nLeading a swarm: {Lower(mine.Formation)}, spread {mine.Spread:0.0}x, ");
            line.Append(mine.Members.Count == 0
                ? "nobody following yet." : "followed by " + string.Join(", ", mine.Members.Select(Name)) + ".");
        }
        else if (swarms.Following != 0)
        {
            var followed = swarms.Followed;
            // MySpot counts from zero, and a negative value means no spot has been assigned yet.
            // For example, spot 0 with 3 members reads "spot 1 of 3".
            int spot = swarms.MySpot;
            line.Append("\nIn " + Name(swarms.Following) + "'s swarm");
            line.Append(followed != null && spot >= 0
                ? $": {Lower(followed.Formation)}, spot {spot + 1} of {followed.Members.Count}."
                : " (waiting for a spot).");
        }
        // The followed swarm is already described above, so it is left out here. Its desk count is
        // Members + 1, which includes the leader.
        var others = swarms.Others.Where(s => s.Leader != swarms.Following).ToList();
        if (others.Count > 0)
        {
            line.Append("\nSwarms here: ").Append(string.Join(", ", others.Select(s =>
                $"{Name(s.Leader)} ({Lower(s.Formation)}, {s.Members.Count + 1} desks)")));
            line.Append("\n~ swarm join <name> follows one.");
        }
        else if (mine == null && swarms.Following == 0) line.Append("\n~ No swarms here yet. swarm lead starts one.");
        return line.ToString();
    }

    /// <summary>The leader a name means; the reason when it means none.</summary>
    private static ulong FindLeader(Swarms swarms, string typed, out string why)
    {
        why = null;
        // Three rules are tried in order: an exact name, then a prefix, then a substring, all
        // ignoring case. The first rule with exactly one match decides. A rule with several
        // matches stops the search with an ambiguity reply, and a rule with none passes to the
        // next. With leaders "Ann" and "Anna", typing "ann" picks Ann, while typing "an" reports 2
        // matches.
        var leaders = swarms.Others.Select(s => s.Leader).ToList();
        if (leaders.Count == 0) { why = "Nobody here is leading a swarm."; return 0; }
        if (string.IsNullOrWhiteSpace(typed)) { why = "Whose swarm? Usage: swarm join <name>"; return 0; }
        foreach (var rule in new System.Func<string, bool>[]
                 {
                     n => string.Equals(n, typed, System.StringComparison.OrdinalIgnoreCase),
                     n => n.StartsWith(typed, System.StringComparison.OrdinalIgnoreCase),
                     n => n.IndexOf(typed, System.StringComparison.OrdinalIgnoreCase) >= 0,
                 })
        {
            var chosen = leaders.Where(id => rule(Name(id))).ToList();
            if (chosen.Count == 1) return chosen[0];
            if (chosen.Count > 1) { why = $"{chosen.Count} leaders match {typed}. Type more of the name."; return 0; }
        }
        why = "Nobody called " + typed + " is leading a swarm. swarm lists them.";
        return 0;
    }

    private static bool TryShape(string typed, out Formation shape)
    {
        // Compares the trimmed text with each formation's enum name, ignoring case, across both
        // the flying and landing lists.
        foreach (var candidate in Formations.Flying.Concat(Formations.Landing))
        {
            if (string.Equals(candidate.ToString(), typed.Trim(), System.StringComparison.OrdinalIgnoreCase))
            {
                shape = candidate;
                return true;
            }
        }
        // On failure the out value is Formation.Ring, but the caller acts only on the false
        // return.
        shape = Formation.Ring;
        return false;
    }

    private static string Lower(Formation formation) => formation.ToString().ToLowerInvariant();

    /// <summary>
    /// Strips tags and trims, so FindLeader matches against the same text the replies display.
    /// </summary>
    private static string Name(ulong id) => PlayerNames.WithoutTags(Game.PlayerName(id)).Trim();

    /// <summary>Tab completion for the swarm words and for the names you'd join.</summary>
    private static string[] Complete(string[] args, int index)
    {
        // Position 0 offers only the main subcommand words. Position 1 offers shapes after form or
        // shape and leader names after join, and every other case returns null. The join list is
        // also null when SwarmList is null.
        if (index == 0) return new[] { "fly", "land", "lead", "end", "join", "leave", "form", "spread" };
        if (index == 1 && args.Length > 0)
        {
            if (args[0].Equals("form", System.StringComparison.OrdinalIgnoreCase) || args[0].Equals("shape", System.StringComparison.OrdinalIgnoreCase))
                return Formations.Flying.Concat(Formations.Landing).Select(Lower).ToArray();
            if (args[0].Equals("join", System.StringComparison.OrdinalIgnoreCase) && SwarmController.Instance is { } controller)
                return controller.SwarmList?.Others.Select(s => Name(s.Leader)).ToArray();
        }
        return null;
    }
}
