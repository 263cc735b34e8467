// The start: dotnet run --project example -- [--frames N] [plugin.dll ...]
using System;
using System.Collections.Generic;
using System.IO;
using Example;

// Reads a frame count and plug-in DLL paths from the command line, starts the game with those
// plug-ins, runs the frames with one checkpoint reload midway, then ends the level.
int frames = 180;
var mods = new List<string>();
for (int i = 0; i < args.Length; i++)
{
    if (args[i] == "--frames" && i + 1 < args.Length) frames = int.Parse(args[++i]);
    else mods.Add(args[i]);
}
var game = Game.Start(Path.Combine(AppContext.BaseDirectory, "config"), Game.LoadMods(mods));
Console.WriteLine($"[Info   :Game] In level; running {frames} frames");
for (int frame = 0; frame < frames; frame++)
{
    // With the default 180 frames the reload comes before frame 90; with 1 frame it comes before
    // frame 0, and with 0 frames never.
    if (frame == frames / 2)
    {
        Console.WriteLine("[Info   :Game] Checkpoint reloaded");
        game.ReloadCheckpoint();
    }
    game.Frame();
}
game.EndLevel();
Console.WriteLine("[Info   :Game] Level ended");
