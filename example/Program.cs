// The example: the host's part of the game's start (the mod loader and the game), then what a player
// would read. Run from the game's folder the build lays out: mono game/Example.exe [--no-riskofoptions] [--no-lookingglass] [--client]
using System;
using System.IO;
using System.Linq;

static partial class Program
{
    static string game;

    static void Main(string[] args)
    {
        game = Path.GetDirectoryName(Path.GetFullPath(typeof(Program).Assembly.Location));
        Preload();
        Start(!args.Contains("--no-riskofoptions"), !args.Contains("--no-lookingglass"));
        if (args.Contains("--client"))
        {
            Network();
            return;
        }
        StartRun();
        Play();
        Hover();
        Panel();
        Reset();
        OtherMod();
        GameEnd();
    }

    static void Section(string title) => Console.WriteLine($"\n=== {title} ===");
}
