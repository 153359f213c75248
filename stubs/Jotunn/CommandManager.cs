// Stand-in for Jotunn's CommandManager: the console commands that mods add, by name.
using System;
using System.Collections.Generic;
using Jotunn.Entities;

namespace Jotunn.Managers
{
    public class CommandManager
    {
        private readonly List<ConsoleCommand> commands = new List<ConsoleCommand>();

        public static CommandManager Instance { get; } = new CommandManager();

        /// The added commands, in the order they were added.
        public IReadOnlyList<ConsoleCommand> CustomCommands => commands;

        public void AddConsoleCommand(ConsoleCommand cmd)
        {
            if (GetCommand(cmd.Name) != null)
            {
                Logger.LogWarning("AddConsoleCommand: a command named " + cmd.Name + " is already added");
                return;
            }
            commands.Add(cmd);
        }

        /// The command with this name (case ignored), or null; the host's console runs it with the words after the name.
        public ConsoleCommand GetCommand(string name)
        {
            return commands.Find(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));
        }
    }
}
