/*
 * Starts the game and checks that the screen text lists every login control, shows no login modal,
 * and has an empty, focused username field.
 */
using Xunit;

namespace Runtime.Tests
{
    public class StartTests
    {
        [Fact]
        public void TheGameStartsOnTheLoginScreen()
        {
            Game.Start();

            // The screen is read as one string, so each check below is a plain substring match.
            string screen = Game.Screen;
            foreach (var name in new[] { "#username-text-field", "#password-text-field", "#login-button", "#register-button", "#offline-button", "#quit-button", "#status-label" })
                Assert.Contains(name, screen);
            Assert.DoesNotContain("#login-modal", screen);
            Assert.Contains("#username-text-field [Username] value=\"\" (focused)", screen);
        }
    }
}
