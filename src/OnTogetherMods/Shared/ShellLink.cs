using System;

namespace OnTogetherMods.Shared
{
    /// <summary>
    /// Commands for the in-game shell, a separate mod that a player may or may not have installed.
    /// It is found by name, so without it these do nothing and the mod works on through its window.
    /// </summary>
    internal static class ShellLink
    {
        private const string Shell = "ModShell.Shell";

        /// Hands a command to the shell: its word, title, usage and help, what runs it and what
        /// completes its words.
        public static void Add(string word, string title, string usage, string help,
            Func<string[], string> run, Func<string[], int, string[]> complete) =>
            Call("Register", word, title, usage, help, run, complete);

        /// Makes the shell let go of the keyboard, so the game's keys reach the game again.
        public static void HandBackKeys() => Call("ReleaseKeys");

        private static void Call(string method, params object[] args)
        {
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type shell = assembly.GetType(Shell);
                if (shell != null)
                {
                    shell.GetMethod(method)?.Invoke(null, args);
                    return;
                }
            }
        }
    }
}
