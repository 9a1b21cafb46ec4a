// Stand-in for the in-game shell, a separate mod a player may or may not have: mods register commands, a typed
// line runs one, "?" at the end asks for completions. While the shell holds the keyboard the game's
// TaskManager.IsCancelInputs() is true. The plugin finds this class by name (ModShell.Shell).
using System;
using System.Collections.Generic;
using System.Linq;

namespace ModShell;

public static class Shell
{
    record Command(Func<string[], string> Run, Func<string[], int, string[]> Complete);

    static readonly SortedDictionary<string, Command> Commands = new(StringComparer.OrdinalIgnoreCase);

    // The shell has the keyboard: from each typed line until ReleaseKeys (or Escape, which the host handles).
    public static bool HoldsKeys { get; private set; }

    public static void Register(string word, string title, string usage, string help,
        Func<string[], string> run, Func<string[], int, string[]> complete) => Commands[word] = new Command(run, complete);

    public static void ReleaseKeys() => HoldsKeys = false;

    // Forgets every command and gives the keyboard back, for a fresh world.
    public static void Reset()
    {
        Commands.Clear();
        HoldsKeys = false;
    }

    public static string Run(string line)
    {
        HoldsKeys = true;
        line = line.Trim();
        var ask = line.EndsWith("?");
        if (ask) line = line[..^1];
        var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // "?" right after a word completes that word; after a space, the next one.
        var partial = ask && words.Length > 0 && !line.EndsWith(" ");
        if (words.Length == 0 && !ask) return "";
        if (words.Length == 0 || partial && words.Length == 1)
            return Choices(Commands.Keys, words.Length == 1 ? words[0] : "");
        if (!Commands.TryGetValue(words[0], out var command))
            return $"Unknown command \"{words[0]}\". Commands: {string.Join(", ", Commands.Keys)}";

        var args = words[1..];
        try
        {
            if (!ask) return command.Run(args) ?? "";
            var index = partial ? args.Length - 1 : args.Length;
            return Choices(command.Complete?.Invoke(args, index) ?? [], partial ? args[index] : "");
        }
        catch (Exception e)
        {
            return $"! {words[0]} failed: {e.Message}";
        }
    }

    static string Choices(IEnumerable<string> offered, string start)
    {
        var fit = offered.Where(w => w != null && w.StartsWith(start, StringComparison.OrdinalIgnoreCase)).ToList();
        return fit.Count == 0 ? "(nothing to complete)" : string.Join("  ", fit);
    }
}
