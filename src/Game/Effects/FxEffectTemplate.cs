using System.Collections.Generic;

namespace Synotia.JediArena.Runtime.Game.Effects
{
    /// <summary>
    /// A registered effect: its normalized name and the primitives PlayEffect spawns, in order.
    /// </summary>
    internal sealed class FxEffectTemplate
    {
        public string EffectName;
        public readonly List<FxPrimitiveTemplate> Primitives = new List<FxPrimitiveTemplate>();
    }
}
