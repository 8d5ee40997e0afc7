/*
 * Client view of a holdable entity that receives entity and holdable states by readonly reference
 * and is updated with a server time; it declares its own Dispose instead of implementing
 * IDisposable.
 */
using Synotia.JediArena.Runtime.Game.World.Shared;

namespace Synotia.JediArena.Runtime.Game.World.Client
{
    internal interface IHoldableEntityView
    {
        void SetEntityState(in WorldEntityState state);
        void SetHoldableState(in HoldableEntityState state);
        void Update(int serverTime);
        void Dispose();
    }
}
