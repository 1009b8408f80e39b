using System;
using System.IO;
using System.Text.Json.Nodes;
using UnityEngine;
using Xunit;

// The plug-in and its stand-ins keep static state (patches, caches, GL's record): one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LwfEyeDrops.Tests
{
    /// <summary>The example's game data, and copies of its skeletons that tests may edit.</summary>
    static class Game
    {
        public static readonly string Folder = Find();
        static bool _fams, _standing;

        static string Find()
        {
            for (var dir = AppContext.BaseDirectory; dir != null; dir = Path.GetDirectoryName(dir))
                if (Directory.Exists(Path.Combine(dir, "example", "game"))) return Path.Combine(dir, "example", "game");
            throw new DirectoryNotFoundException("example/game");
        }

        public static string TempFolder()
        {
            var dir = Path.Combine(Path.GetTempPath(), "lwf-eyedrops-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// Copies skeletons/name.* to a new folder under a new hash, so the plug-in takes it for a
        /// skeleton it has not logged yet; edit changes the JSON, atlas adds lines to the atlas.
        /// </summary>
        public static string Skeleton(string name, Action<JsonNode> edit = null, string atlas = "")
        {
            var dir = TempFolder();
            var from = Path.Combine(Folder, "skeletons", name);
            var json = JsonNode.Parse(File.ReadAllText(from + ".json"));
            json["skeleton"]["hash"] = Guid.NewGuid().ToString("N");
            edit?.Invoke(json);
            File.WriteAllText(Path.Combine(dir, name + ".json"), json.ToJsonString());
            File.WriteAllText(Path.Combine(dir, name + ".atlas"), File.ReadAllText(from + ".atlas") + atlas);
            File.Copy(from + ".png", Path.Combine(dir, name + ".png"));
            return Path.Combine(dir, name + ".json");
        }

        /// <summary>Reads a fresh copy of the skeleton as the game would; log is what that printed.</summary>
        public static Spine.SkeletonData Read(string name, out string log)
        {
            var file = Skeleton(name);
            Spine.SkeletonData data = null;
            log = Capture(() => data = Host.ReadSkeleton(file));
            return data;
        }

        public static void BootFams()
        {
            if (!_fams) Host.BootFams(Folder);
            _fams = true;
        }

        public static void LoadStandingArt()
        {
            if (!_standing) Host.LoadStandingArt(Folder);
            _standing = true;
        }

        /// <summary>Makes the pact of a pacts.txt line, as the game does, and waits for its icon.</summary>
        public static Pact.PactBase LoadPact(string line)
        {
            var pact = Host.MakePact(Folder, line);
            pact.LoadSpriteAsync().GetAwaiter().GetResult();
            return pact;
        }

        public static Spine.Attachment At(Spine.SkeletonData data, string slot, string name)
        {
            return data.FindSkin("default").GetAttachment(data.FindSlot(slot).Index, name);
        }

        /// <summary>What the action writes to the console.</summary>
        public static string Capture(Action action)
        {
            var before = Console.Out;
            var writer = new StringWriter();
            Console.SetOut(writer);
            try { action(); }
            finally { Console.SetOut(before); }
            return writer.ToString();
        }
    }

    /// <summary>The plug-in started as BepInEx would, in a game folder of its own; disposing stops it.</summary>
    sealed class Plugin : IDisposable
    {
        public readonly string Folder = Game.TempFolder();
        public readonly string Output;
        GameObject _manager;

        /// <summary>cfg, when given, is the config file's text before the start.</summary>
        public Plugin(string cfg = null)
        {
            if (cfg != null)
            {
                Directory.CreateDirectory(Path.Combine(Folder, "BepInEx", "config"));
                File.WriteAllText(ConfigFile, cfg);
            }
            Output = Game.Capture(() => _manager = Host.StartPlugin(Folder));
        }

        public string ConfigFile => Path.Combine(Folder, "BepInEx", "config", EyeDropsPlugin.PluginGuid + ".cfg");

        public void Dispose() { UnityEngine.Object.Destroy(_manager); }
    }
}
