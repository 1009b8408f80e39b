// Stand-in for the game's pacts: a pact loads its icon sprite into its property; the sponsor
// lottery and buy-fams pacts also name the fams they offer.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Cysharp.Threading.Tasks;
using Fams.EditIfFamAdd;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace Pact
{
    public sealed class PactProperty
    {
        public PactProperty(Sprite sprite) { Sprite = sprite; }

        public Sprite Sprite { get; private set; }
    }

    public abstract class PactBase
    {
        private PactProperty _property;
        readonly string _iconAddress;

        protected PactBase(string iconAddress) { _iconAddress = iconAddress; }

        public PactProperty Property => _property;

        /// <summary>Loads the icon once; a pact whose icon is loaded completes at once.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public UniTask LoadSpriteAsync()
        {
            if (_property != null) return new UniTask(Task.CompletedTask);
            return new UniTask(Task.Run(() =>
                _property = new PactProperty(Addressables.LoadAssetAsync<Sprite>(_iconAddress).WaitForCompletion())));
        }
    }
}

namespace Pact.Pacts.GetItemPacts
{
    public abstract class GetFamsPactBase : PactBase
    {
        readonly FamType[] _candidates;

        protected GetFamsPactBase(string iconAddress, IEnumerable<FamType> candidates) : base(iconAddress)
        {
            _candidates = new List<FamType>(candidates).ToArray();
        }

        public IReadOnlyList<FamType> GetCandidates() { return _candidates; }
    }

    public sealed class SponsorFamLotteryPact : GetFamsPactBase
    {
        public SponsorFamLotteryPact(string iconAddress, IEnumerable<FamType> candidates) : base(iconAddress, candidates) { }
    }

    public sealed class BuyFamsPact : GetFamsPactBase
    {
        public BuyFamsPact(string iconAddress, IEnumerable<FamType> candidates) : base(iconAddress, candidates) { }
    }
}
