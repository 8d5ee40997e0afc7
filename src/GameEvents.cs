namespace Synotia.JediArena.Runtime
{
    // Events published by the in-match views.

    /// <summary>The pause menu's Resume button was clicked — resume the match.</summary>
    internal class ResumeButtonClickedEvent : AppEvent { }

    /// <summary>The pause menu's Quit button was clicked — leave the match.</summary>
    internal class QuitButtonClickedEvent : AppEvent { }

    /// <summary>The pause menu's Disconnect button was clicked — drop the network connection.</summary>
    internal class DisconnectButtonClickedEvent : AppEvent { }

    /// <summary>The pause menu's Switch Team button was clicked — request a team change.</summary>
    internal class SwitchTeamRequestedEvent : AppEvent { }

    /// <summary>The pause menu's Spectate button was clicked — leave the match as a spectator.</summary>
    internal class SpectateRequestedEvent : AppEvent { }

    /// <summary>The intermission's ready button was clicked — the player is done with the match-end screen.</summary>
    internal class MatchEndAcknowledgedEvent : AppEvent { }

    /// <summary>
    /// Like the other events here, this one carries no data; the event type alone is the signal.
    /// </summary>
    internal class StartMatchEvent : AppEvent { }

    internal class MenuToggleEvent : AppEvent { }

    internal class EndMatchEvent : AppEvent { }

    internal class ScoreboardShowEvent : AppEvent { }

    internal class ScoreboardHideEvent : AppEvent { }

    /// <summary>One kill-feed entry: the killer and victim names and the means of death.</summary>
    internal class KillFeedReceivedEvent : AppEvent
    {
        /// <summary>
        /// These fields have no defaults, so the publisher must fill all three; any it leaves out
        /// arrive as null.
        /// </summary>
        public string killerName;
        public string victimName;
        public string meansOfDeath;
    }
}
