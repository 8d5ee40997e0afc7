/*
 * End-to-end tests drive the account screens and the main menu through Game. Each test starts the
 * game, clicks and types into elements by their names, and checks Game.Screen for expected
 * strings, which pair an element's '#name' with its quoted text. Game.Until waits on each step
 * that needs a reply from the sign-in service, while checks made by the forms alone are asserted
 * right after the click. Tests that need a working service open a SignInService on k_SignInPort
 * and dispose of it at the end of the test through using; the other tests run with no service at
 * all.
 */
using SignIn;
using Synotia.JediArena.Runtime.ApplicationLifecycle;
using Synotia.JediArena.Runtime.SettingsManagement;
using UnityEngine;
using Xunit;

namespace Runtime.Tests
{
    /// <summary>The account screens and the main menu, from the game's start, against the sign-in service on the address its setting names.</summary>
    public class AccountTests
    {
        /// <summary>
        /// Each test that needs the service opens it on this port through using, and xUnit runs the
        /// tests of one class one after another, so no two of them hold the port at once.
        /// </summary>
        const int k_SignInPort = 7350;

        static void Register(string name, string password, string repeat)
        {
            // On the login screen this first click only switches to the register form, and the
            // last click of the helper submits it, as TheFormsCheckTheirFieldsBeforeAnyRequest
            // shows.
            Game.Click("register-button");
            Game.Type("username-text-field", name);
            Game.Type("email-text-field", name + "@example.com");
            Game.Type("password-text-field", password);
            Game.Type("repeat-password-text-field", repeat);
            Game.Click("register-button");
        }

        static void Login(string name, string password)
        {
            Game.Type("username-text-field", name);
            Game.Type("password-text-field", password);
            Game.Click("login-button");
        }

        [Fact]
        public void RegisterThenLoginOpensTheMainMenuAndLogoutReturns()
        {
            using var service = new SignInService(k_SignInPort);
            Game.Start();

            Register("luke", "pw", "pw");
            // The account is created only after the service replies, hence the wait, and the login
            // button then shows that the game has gone back to the login screen.
            Game.Until(() => Game.Screen.Contains("\"Account created. You can sign in now.\""));
            Assert.Contains("#login-button", Game.Screen);

            Login("luke", "wrong");
            Game.Until(() => Game.Screen.Contains("#status-label \"Wrong password.\""));
            Assert.DoesNotContain("#main-menu", Game.Screen);

            Login("luke", "pw");
            Game.Until(() => Game.Screen.Contains("#account-label \"ACCOUNT  luke\""));
            // An online sign-in must leave the session marked as not offline, unlike the offline
            // button's path below.
            Assert.False(ServiceLocator.Get<ClientSettings>().IsOfflineSession);

            Game.Click("logout-button");
            Game.Until(() => Game.Screen.Contains("#status-label \"Signed out.\""));
        }

        [Fact]
        public void ATakenNameIsRefusedOnTheRegisterScreen()
        {
            using var service = new SignInService(k_SignInPort);
            Game.Start();
            Register("leia", "pw", "pw");
            Game.Until(() => Game.Screen.Contains("Account created."));

            // Leia differs from leia only in case and is still refused, and the repeat-password
            // field is still present, so the game stays on the register form.
            Register("Leia", "pw", "pw");
            Game.Until(() => Game.Screen.Contains("\"The name 'Leia' is already taken.\""));
            Assert.Contains("#repeat-password-text-field", Game.Screen);
        }

        [Fact]
        public void WithoutTheServiceTheLoginSaysSoAndStays()
        {
            // No SignInService is opened here, so the login request has nothing to answer it.
            Game.Start();
            Login("han", "pw");
            Game.Until(() => Game.Screen.Contains("\"The sign-in service cannot be reached.\""));
            Assert.Contains("#login-button \"Log in\"", Game.Screen);
        }

        [Fact]
        public void TheFormsCheckTheirFieldsBeforeAnyRequest()
        {
            Game.Start();
            // With no Until and no service, each message must already be on screen straight after
            // the click, which shows these checks run before any request is sent.
            Login("ab", "pw");
            Assert.Contains("\"Username must be at least 3 characters long.\"", Game.Screen);
            Login("abc", "");
            Assert.Contains("\"Password cannot be empty.\"", Game.Screen);

            Game.Click("register-button");
            Game.Type("username-text-field", "abc");
            Game.Type("email-text-field", "not-an-address");
            Game.Type("password-text-field", "pw");
            Game.Click("register-button");
            Assert.Contains("\"Please enter a valid email address.\"", Game.Screen);
            Game.Type("email-text-field", "abc@example.com");
            // PW against pw: the passwords must match exactly, letter case included.
            Game.Type("repeat-password-text-field", "PW");
            Game.Click("register-button");
            Assert.Contains("\"Passwords do not match.\"", Game.Screen);
        }

        [Fact]
        public void PlayingOfflineOpensTheMainMenuWithTheOfflineFooter()
        {
            Game.Start();
            Game.Click("offline-button");

            Assert.Contains("#account-label \"OFFLINE - not signed in\"", Game.Screen);
            Assert.True(ServiceLocator.Get<ClientSettings>().IsOfflineSession);
            Game.Click("logout-button");
            Assert.Contains("#login-button", Game.Screen);
        }

        [Fact]
        public void TheMainMenuSectionsShowTheirScreens()
        {
            Game.Start();
            Game.Click("offline-button");
            Assert.Contains("#join-server-screen", Game.Screen);

            Game.Click("options-button");
            Assert.Contains("#OptionsView-container", Game.Screen);
            Assert.DoesNotContain("#join-server-screen", Game.Screen);
            // This reads the options button's class list from the main menu's UIDocument to see
            // that it is marked as the selected section.
            Assert.Contains("ja-button--selected", string.Join(" ", Object.FindAnyObjectByType<Synotia.JediArena.Runtime.MainMenuView>().GetComponent<UnityEngine.UIElements.UIDocument>().rootVisualElement.Q("options-button").GetClasses()));

            Game.Click("force-button");
            Assert.Contains("#ForceConfigView-container", Game.Screen);
            Assert.DoesNotContain("#OptionsView-container", Game.Screen);

            Game.Click("servers-button");
            Assert.Contains("#join-server-screen", Game.Screen);
        }

        [Fact]
        public void QuitEndsTheGameFromTheLoginScreenAndTheMainMenu()
        {
            Game.Start();
            Game.Click("quit-button");
            Assert.True(Application.IsQuitRequested);

            // The game is started again so that the main menu's quit button is reached and checked
            // as well.
            Game.Start();
            Game.Click("offline-button");
            Game.Click("quit-button");
            Assert.True(Application.IsQuitRequested);
        }
    }
}
