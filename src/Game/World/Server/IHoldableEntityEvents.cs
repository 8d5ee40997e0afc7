/*
 * Server-side sink with one method that publishes a holdable entity's state, passed by readonly
 * reference.
 */
using Synotia.JediArena.Runtime.Game.World.Shared;

namespace Synotia.JediArena.Runtime.Game.World.Server
{
    public interface IHoldableEntityEvents
    {
        void PublishHoldableState(in HoldableEntityState state);
    }
}
