// The host's part: what the game and BepInEx do around the plug-in, shared by Program.cs and the tests.
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using Fams.EditIfFamAdd;
using LwfEyeDrops;
using Pact;
using Pact.Pacts.GetItemPacts;
using Spine;
using Spine.Unity;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Utage;

public static class Host
{
    const int CellSize = 64, Padding = 1, Cell = CellSize - Padding * 2;

    /// <summary>As BepInEx does: the config under the game folder, the plug-in on its own object.</summary>
    public static GameObject StartPlugin(string game)
    {
        Paths.GameRootPath = game;
        var manager = new GameObject("BepInEx_Manager");
        manager.AddComponent<EyeDropsPlugin>();
        return manager;
    }

    /// <summary>Each fam file becomes a preview prefab; its address goes into the boot parameters.</summary>
    public static void BootFams(string game)
    {
        FamMaster.Instance = new FamMaster();
        foreach (var file in Directory.GetFiles(Path.Combine(game, "fams"), "*.json"))
        {
            var fam = Enum.Parse<FamType>(Path.GetFileNameWithoutExtension(file));
            var prefab = new GameObject(fam + "PivotPreview");
            prefab.AddComponent<SkeletonRenderer>().skeletonDataAsset = new SkeletonDataAsset { skeletonJSON = file };
            Addressables.Register("fams/" + fam, prefab);
            FamMaster.Instance.ParamsOnBoot[fam] = new FamParams("fams/" + fam);
        }
    }

    /// <summary>Dices standing/&lt;asset&gt;_&lt;expression&gt;.png into one DicingTextures per asset.</summary>
    public static void LoadStandingArt(string game)
    {
        var standing = new Dictionary<string, List<string>>();
        foreach (var file in Directory.GetFiles(Path.Combine(game, "standing"), "*.png"))
        {
            var name = Path.GetFileNameWithoutExtension(file);
            var asset = name.Substring(0, name.LastIndexOf('_'));
            if (!standing.ContainsKey(asset)) standing[asset] = new List<string>();
            standing[asset].Add(file);
        }
        foreach (var (asset, files) in standing)
            Resources.Register("ingameadventure/texture/character/" + asset, Dice(asset, files));
    }

    public static SkeletonData ReadSkeleton(string file)
    {
        return new SkeletonDataAsset { skeletonJSON = file }.GetSkeletonData(false);
    }

    /// <summary>A pacts.txt line: &lt;pact type&gt; &lt;icon png&gt; &lt;fam&gt; &lt;fam&gt; [&lt;fam&gt;].</summary>
    public static PactBase MakePact(string game, string line)
    {
        var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var sprite = LoadSprite(Path.Combine(game, words[1]));
        Addressables.Register(words[1], sprite);
        var fams = Array.ConvertAll(words[2..], Enum.Parse<FamType>);
        return words[0] == nameof(BuyFamsPact) ? new BuyFamsPact(words[1], fams) : new SponsorFamLotteryPact(words[1], fams);
    }

    public static Sprite LoadSprite(string png)
    {
        var icon = LoadPng(png);
        var sprite = Sprite.Create(icon, new Rect(0, 0, icon.width, icon.height), new Vector2(0.5f, 0.5f), 100f, 0,
            SpriteMeshType.FullRect);
        sprite.name = Path.GetFileNameWithoutExtension(png);
        return sprite;
    }

    /// <summary>
    /// As Utage's importer does: cells numbered from the picture's bottom-left, row by row upward;
    /// fully transparent cells share atlas slot 0.
    /// </summary>
    static DicingTextures Dice(string asset, List<string> files)
    {
        var slots = new List<(Texture2D Picture, Color32[] Pixels, int X, int Y)> { (null, null, 0, 0) };
        var dicing = new DicingTextures { CellSize = CellSize, Padding = Padding };
        var atlasName = asset + "_atlas";
        foreach (var file in files)
        {
            var picture = LoadPng(file);
            var pixels = picture.GetPixels32();
            var cells = new List<int>();
            for (var y = 0; y < picture.height; y += Cell)
                for (var x = 0; x < picture.width; x += Cell)
                {
                    var opaque = false;
                    for (var dy = 0; dy < Cell && !opaque; dy++)
                        for (var dx = 0; dx < Cell && !opaque; dx++)
                            opaque = Pixel(picture, pixels, x + dx, y + dy).a > 0;
                    cells.Add(opaque ? slots.Count : 0);
                    if (opaque) slots.Add((picture, pixels, x, y));
                }
            dicing.TextureDataList.Add(new DicingTextureData(Path.GetFileNameWithoutExtension(file), atlasName,
                picture.width, picture.height, cells, 0));
        }
        var columns = (int)Math.Ceiling(Math.Sqrt(slots.Count));
        var rows = (slots.Count + columns - 1) / columns;
        var atlas = new Texture2D(columns * CellSize, rows * CellSize, TextureFormat.RGBA32, false) { name = atlasName };
        var packed = atlas.GetPixels32();
        for (var n = 1; n < slots.Count; n++)
        {
            var (picture, pixels, x, y) = slots[n];
            // Atlas rows grow with the cell's height from its bottom; the padding repeats the neighbours.
            for (var sy = 0; sy < CellSize; sy++)
                for (var sx = 0; sx < CellSize; sx++)
                    packed[(n / columns * CellSize + sy) * atlas.width + n % columns * CellSize + sx] =
                        Pixel(picture, pixels, x + sx - Padding, y + sy - Padding);
        }
        atlas.SetPixels32(packed);
        dicing.AtlasTextures.Add(atlas);
        return dicing;
    }

    static Texture2D LoadPng(string file)
    {
        var texture = new Texture2D(1, 1, TextureFormat.RGBA32, false);
        texture.LoadImage(File.ReadAllBytes(file));
        return texture;
    }

    /// <summary>x from the left, y from the bottom; outside the picture is transparent.</summary>
    static Color32 Pixel(Texture2D picture, Color32[] pixels, int x, int y)
    {
        if (x < 0 || y < 0 || x >= picture.width || y >= picture.height) return default;
        return pixels[(picture.height - 1 - y) * picture.width + x];
    }
}
