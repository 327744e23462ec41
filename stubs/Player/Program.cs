// Stand-in for the Unity player's executable: `Player SCENE [SCRIPT|-] [--touch] [--api URL] [game switches]`.
using System;
using System.Collections.Generic;
using System.IO;

namespace TorbeDor.Player
{
    /// <summary>
    /// Unlike the Unity player, which opens its build's first scene, this one loads the scene named
    /// as its first argument.
    /// </summary>
    internal static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length == 0 || !Scenes.All.ContainsKey(args[0]))
            {
                Console.Error.WriteLine("usage: Player SCENE [SCRIPT|-] [--touch] [--api URL] [switches]; scenes: " + string.Join(", ", Scenes.All.Keys));
                return 2;
            }
            int next = 1;
            string script = args.Length > 1 && (args[1] == "-" || !args[1].StartsWith("-")) ? args[next++] : "-";
            var switches = new List<string>(args[next..]);
            bool touch = switches.Remove("--touch");
            var host = PlayerHost.Start(args[0], touch, switches.ToArray());
            TextReader input = script == "-" ? Console.In : new StreamReader(script);
            for (string line; !host.Quit && (line = input.ReadLine()) != null;)
            {
                string said = host.Run(line);
                if (said.Length > 0) Console.WriteLine(said);
            }
            return 0;
        }
    }
}
