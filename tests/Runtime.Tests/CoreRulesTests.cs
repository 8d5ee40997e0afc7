/*
 * Tests EventManager dispatch and the ServiceLocator registry. Listeners are keyed by the exact
 * event type, a handler registered twice still runs once, and a handler added during a broadcast
 * runs only from the next broadcast. The ServiceLocator is keyed by the type argument, not by the
 * object's runtime type, and ClearAll empties the services' caches as well as the registry.
 */
using System.Collections.Generic;
using Synotia.JediArena.Runtime;
using Synotia.JediArena.Runtime.ApplicationLifecycle;
using Xunit;

namespace Runtime.Tests
{
    public class CoreRulesTests
    {
        /// <summary>
        /// DerivedEvent extends BaseEvent so the test can show that a base-type listener does not
        /// receive derived broadcasts.
        /// </summary>
        class BaseEvent : AppEvent { }
        class DerivedEvent : BaseEvent { }

        [Fact]
        public void EventManagerDispatchesOncePerHandlerToTheExactTypeOnly()
        {
            var events = new EventManager();
            var calls = new List<string>();
            void OnBase(BaseEvent e) => calls.Add("base");
            void OnDerived(DerivedEvent e) => calls.Add("derived");

            events.AddListener<BaseEvent>(OnBase);
            events.AddListener<BaseEvent>(OnBase);
            events.AddListener<DerivedEvent>(OnDerived);
            events.Broadcast(new DerivedEvent());
            events.Broadcast(new BaseEvent());
            // OnBase was added twice but ran once, and the DerivedEvent broadcast reached only
            // OnDerived.
            Assert.Equal(new[] { "derived", "base" }, calls);

            events.RemoveListener<BaseEvent>(OnBase);
            events.Broadcast(new BaseEvent());
            // One RemoveListener drops OnBase, even though it was added twice.
            Assert.Equal(2, calls.Count);
        }

        [Fact]
        public void EventManagerChangesMadeInsideAHandlerApplyFromTheNextBroadcast()
        {
            var events = new EventManager();
            int late = 0;
            void OnLate(BaseEvent e) => late++;
            void OnFirst(BaseEvent e) => events.AddListener<BaseEvent>(OnLate);
            events.AddListener<BaseEvent>(OnFirst);

            events.Broadcast(new BaseEvent());
            // OnFirst adds OnLate during the broadcast, and OnLate does not run in that same
            // broadcast.
            Assert.Equal(0, late);
            events.Broadcast(new BaseEvent());
            // The second broadcast adds OnLate again, yet it runs only once.
            Assert.Equal(1, late);

            // Clear removes every listener, so late stays at 1.
            events.Clear();
            events.Broadcast(new BaseEvent());
            Assert.Equal(1, late);
        }

        class CachingService
        {
            public int Cleared;
            public void ClearCache() => Cleared++;
        }

        [Fact]
        public void ServiceLocatorKeysByTheTypeArgumentAndClearAllEmptiesTheCaches()
        {
            // The ServiceLocator is static and shared across tests, so it is emptied first.
            ServiceLocator.ClearAll();
            var service = new CachingService();
            ServiceLocator.Register<object>(service);
            // The service was registered under object, so looking it up by its own type finds
            // nothing.
            Assert.Null(ServiceLocator.Get<CachingService>());
            Assert.Same(service, ServiceLocator.Get<object>());

            ServiceLocator.Register(service);
            ServiceLocator.ClearAll();
            // Registered under two type keys, the service has its ClearCache called once for each
            // registration.
            Assert.Equal(2, service.Cleared);
            Assert.Null(ServiceLocator.Get<object>());
        }
    }
}
