/*
 * Declares an AppEvent subclass that adds no fields or members.
 */
using Synotia.JediArena.Runtime;

namespace Synotia.JediArena.Runtime
{
    class OpenOptionsEvent : AppEvent
    {
    }
}
