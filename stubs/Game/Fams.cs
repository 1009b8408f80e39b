// Stand-in for the game's familiar types: the kinds of fam and the fam master's boot parameters,
// which give each fam's preview prefab address.
using System.Collections.Generic;

namespace Fams.EditIfFamAdd
{
    public enum FamType { Goblin, Salamander, Slime, Alraune, Raven }

    public sealed class FamParams
    {
        public FamParams(string previewAddress) { PreviewAddress = previewAddress; }

        public string PreviewAddress { get; }
    }

    public sealed class FamMaster
    {
        /// <summary>Set once the game has booted the fam master.</summary>
        public static FamMaster Instance { get; set; }

        public Dictionary<FamType, FamParams> ParamsOnBoot { get; } = new Dictionary<FamType, FamParams>();
    }
}
