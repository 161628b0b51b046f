// Stands in for the mod loader and the game: reads the loader's preferences, starts the mod as the
// loader does, loads the save a world file describes, runs its frames and timeline, prints the end
// state and writes the preferences back.
using System;
using System.IO;
using MelonLoader;
using WorkerRestock;

namespace Host;

public static class Program
{
    public static int Main(string[] args)
    {
        if (args.Length != 1) { Console.Error.WriteLine("usage: dotnet run --project stubs/Host -- <world.json>"); return 2; }
        string prefs = Path.Combine("UserData", "MelonPreferences.cfg");
        MelonPreferences.Load(prefs);

        var mod = new RestockCore();
        mod.OnInitializeMelon();

        var world = World.Load(args[0]);
        world.Play(mod, Path.Combine("UserData", Path.GetFileNameWithoutExtension(args[0]) + ".save.json"));
        world.PrintState();

        MelonPreferences.Save(prefs);
        return 0;
    }
}
