// Starts the example host: dotnet run --project example -- [--seconds N] [--press KEY@SECOND ...] [--config DIR] [--lang CODE]
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

float seconds = 60f;
string config = Path.Combine("example", "config"), lang = null;
var presses = new List<(float, KeyCode)>();
// Options are read as flag-value pairs, so a last flag with no value after it is skipped without
// any error.
for (int i = 0; i + 1 < args.Length; i += 2)
{
    switch (args[i])
    {
        case "--seconds": seconds = float.Parse(args[i + 1], CultureInfo.InvariantCulture); break;
        case "--config": config = args[i + 1]; break;
        case "--lang": lang = args[i + 1]; break;
        case "--press":
            var p = args[i + 1].Split('@');
            presses.Add((float.Parse(p[1], CultureInfo.InvariantCulture), Enum.Parse<KeyCode>(p[0], true)));
            break;
        default: Console.Error.WriteLine("Unknown argument " + args[i]); return 2;
    }
}
// The level, its managers and the player are built before the plug-in component is added, so they
// already exist when it starts.
var player = Host.BuildLevel(lang);
Host.LoadPlugin(config);
Console.WriteLine($"[Host] config: {Path.GetFullPath(config)}; running {seconds} s");
Host.Run(seconds, 30f, presses);
Console.WriteLine($"[Host] done: {player.playerName} has {player.playerHealth.health} HP");
return 0;
