using System.Collections.Generic;

namespace Synotia.JediArena.Runtime.EffectManagement
{
    /// <summary>
    /// One effect of Data/JK2_Effects.json: the primitives it spawns, in file order.
    /// </summary>
    public class EffectDefinition
    {
        public List<EffectPrimitive> Primitives;
    }
}
