// Starts the plug-in as BepInEx would, then does what the game does with it: boots the fams,
// loads the standing art, reads every skeleton twice, loads each pact's icon, and quits.
// Usage: dotnet run --project example -- [game folder]   (default example/game)
using System;
using System.IO;

var game = Path.GetFullPath(args.Length > 0 ? args[0] : "example/game");
var manager = Host.StartPlugin(game);
Host.BootFams(game);
Host.LoadStandingArt(game);

foreach (var file in Directory.GetFiles(Path.Combine(game, "skeletons"), "*.json"))
    for (var read = 0; read < 2; read++)
        Host.ReadSkeleton(file);

foreach (var line in File.ReadAllLines(Path.Combine(game, "pacts.txt")))
{
    if (line.Trim().Length == 0) continue;
    var pact = Host.MakePact(game, line);
    await pact.LoadSpriteAsync();
    var sprite = pact.Property.Sprite;
    Console.WriteLine(pact.GetType().Name + " icon: " + sprite.name + " " + sprite.rect.width + "x" + sprite.rect.height);
}

UnityEngine.Object.Destroy(manager);
