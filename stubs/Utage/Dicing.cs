// Stand-in for Utage's diced textures: a picture cut into square cells, packed into atlas textures;
// each picture lists, row by row from the bottom-left, the atlas slot of every cell.
using System.Collections.Generic;
using UnityEngine;

namespace Utage
{
    public class DicingTextures : ScriptableObject
    {
        public List<DicingTextureData> TextureDataList { get; } = new List<DicingTextureData>();
        public List<Texture2D> AtlasTextures { get; } = new List<Texture2D>();
        /// <summary>Pixels per atlas slot, padding included.</summary>
        public int CellSize { get; set; }
        public int Padding { get; set; }
    }

    public class DicingTextureData
    {
        private List<int> cellIndexList;
        private int transparentIndex;

        public DicingTextureData(string name, string atlasName, int width, int height,
            List<int> cellIndexList, int transparentIndex)
        {
            Name = name;
            AtlasName = atlasName;
            Width = width;
            Height = height;
            this.cellIndexList = cellIndexList;
            this.transparentIndex = transparentIndex;
        }

        public string Name { get; }
        public string AtlasName { get; }
        public int Width { get; }
        public int Height { get; }
    }
}
