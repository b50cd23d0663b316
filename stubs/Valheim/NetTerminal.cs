// Stand-in for Valheim's Terminal console commands and the ZLog logger (only what TooManyLags uses).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public delegate List<string> ConsoleOptionsFetcher();

    public class ConsoleEventArgs
    {
        public string[] Args;
        public Terminal Context;
    }

    public class ConsoleCommand
    {
        public string Command;
        public string Description;
        private readonly ConsoleEvent action;

        // Registers itself under its lower-case name in Terminal.commands.
        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false, bool isNetwork = false, bool onlyServer = false,
            bool isSecret = false, bool allowInDevBuild = false, bool remoteOnly = false, ConsoleOptionsFetcher optionsFetcher = null,
            bool alwaysRefreshTabOptions = false, bool remoteCommand = false, bool onlyAdmin = false)
        {
            // All flags and the options fetcher are dropped; the game keeps them to decide who may
            // run the command.
            Command = command;
            Description = description;
            this.action = action;
            commands[command.ToLowerInvariant()] = this;
        }

        public void RunAction(ConsoleEventArgs args) { action(args); }
    }

    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();

    public readonly List<string> m_chatBuffer = new List<string>();

    public void AddString(string text)
    {
        // Goes to standard output here, not to the game's console window.
        Console.Out.WriteLine(text);
        m_chatBuffer.Add(text);
    }
}

public class ZLog
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Log(object o) { Console.Out.WriteLine(o); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void LogError(object o) { Console.Error.WriteLine(o); }
}
