// Stand-in for the game BrinoNo.exe, which can't be had here: it records what the launcher gave it
// (its arguments, the session in BRINONO_SESSION and game/server.json) in launched.txt beside the
// launcher, the parent of its working folder, where the launcher's update pass leaves it, and exits.
using System;
using System.IO;

namespace JaldaLix.Stubs
{
    public static class Game
    {
        public static void Main(string[] args)
        {
            File.WriteAllText(Path.Combine("..", "launched.txt"),
                "args: " + string.Join(" ", args) + "\n" +
                "session: " + Environment.GetEnvironmentVariable("BRINONO_SESSION") + "\n" +
                "server: " + (File.Exists("server.json") ? File.ReadAllText("server.json") : "") + "\n");
        }
    }
}
