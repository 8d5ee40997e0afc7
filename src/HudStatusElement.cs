/*
 * Shows and hides the status lines of the match view; through SetLine, an empty text means hidden.
 * The countdown and the hit confirm each own one scheduled item that hides its label, created
 * paused in the constructor. ExecuteLater replaces any pending run, and Pause cancels it. This
 * lets the countdown stay up indefinitely, last for a set duration or be hidden at once, while
 * each hit confirm restarts its own one-second timer.
 */
using UnityEngine.UIElements;

namespace Synotia.JediArena.Runtime
{
   /// <summary>
   /// Statuszeilen (UXML #status-center + Hit-Confirm): Wartezustaende vor
   /// Matchbeginn, Warmup-Info, Countdownzahlen und der Hit-Confirm-Eintrag.
   /// </summary>
   internal sealed class HudStatusElement
   {
      private const string k_WaitingLabelName = "waiting-label";
      private const string k_GametypeLabelName = "gametype-label";
      private const string k_WarmupLabelName = "warmup-label";
      private const string k_CountdownLabelName = "countdown-label";
      private const string k_HitConfirmLabelName = "hit-confirm-label";
      private const string k_StateTitleLabelName = "state-title-label";
      private const string k_StateHintLabelName = "state-hint-label";
      private const string k_HiddenClass = "ja-hidden";
      private const string k_ViewName = "MatchView";

      /// <summary>Hit-Confirm-Eintrag bleibt genau 1 Sekunde stehen.</summary>
      private const int k_HitConfirmMs = 1000;

      private readonly Label m_WaitingLabel;
      private readonly Label m_GametypeLabel;
      private readonly Label m_WarmupLabel;
      private readonly Label m_CountdownLabel;
      private readonly Label m_HitConfirmLabel;
      private readonly Label m_StateTitleLabel;
      private readonly Label m_StateHintLabel;
      private readonly IVisualElementScheduledItem m_CountdownHide;
      private readonly IVisualElementScheduledItem m_HitConfirmHide;

      internal HudStatusElement(VisualElement root)
      {
         m_WaitingLabel    = HudQuery.Require<Label>(root, k_WaitingLabelName, k_ViewName);
         m_GametypeLabel   = HudQuery.Require<Label>(root, k_GametypeLabelName, k_ViewName);
         m_WarmupLabel     = HudQuery.Require<Label>(root, k_WarmupLabelName, k_ViewName);
         m_CountdownLabel  = HudQuery.Require<Label>(root, k_CountdownLabelName, k_ViewName);
         m_HitConfirmLabel = HudQuery.Require<Label>(root, k_HitConfirmLabelName, k_ViewName);
         m_StateTitleLabel = HudQuery.Require<Label>(root, k_StateTitleLabelName, k_ViewName);
         m_StateHintLabel  = HudQuery.Require<Label>(root, k_StateHintLabelName, k_ViewName);

         // Created paused so nothing is hidden before the first show, then reused for every later
         // timeout.
         m_CountdownHide = m_CountdownLabel.schedule.Execute(HideCountdownLabel);
         m_CountdownHide.Pause();
         m_HitConfirmHide = m_HitConfirmLabel.schedule.Execute(HideHitConfirm);
         m_HitConfirmHide.Pause();
      }

      internal void SetWaiting(string message)
      {
         SetLine(m_WaitingLabel, message);
      }

      internal void SetWarmup(string gametypeName, string startsIn)
      {
         SetLine(m_GametypeLabel, gametypeName);
         SetLine(m_WarmupLabel, startsIn);
      }

      internal void ShowCountdown(string text)
      {
         // Pausing cancels a hide still pending from a timed countdown, so this text stays up.
         m_CountdownHide.Pause();
         SetLine(m_CountdownLabel, text);
      }

      internal void ShowCountdown(string text, int durationMs)
      {
         SetLine(m_CountdownLabel, text);
         // ExecuteLater cancels a pending hide and starts the delay again. An empty text hides the
         // label at once, and the scheduled run just hides it again.
         m_CountdownHide.ExecuteLater(durationMs);
      }

      internal void HideCountdown()
      {
         m_CountdownHide.Pause();
         HideCountdownLabel();
      }

      internal void ShowHitConfirm(int damage)
      {
         // The label is shown directly rather than through SetLine, so it appears even if the
         // formatted text is empty.
         m_HitConfirmLabel.text = PlayerHudText.FormatHitConfirm(damage);
         m_HitConfirmLabel.EnableInClassList(k_HiddenClass, false);
         // Each hit restarts the timer, so the entry stays until one second after the last hit.
         m_HitConfirmHide.ExecuteLater(k_HitConfirmMs);
      }

      internal void SetState(string title, string hint)
      {
         SetLine(m_StateTitleLabel, title);
         SetLine(m_StateHintLabel, hint);
      }

      private void HideCountdownLabel()
      {
         m_CountdownLabel.EnableInClassList(k_HiddenClass, true);
      }

      private void HideHitConfirm()
      {
         m_HitConfirmLabel.EnableInClassList(k_HiddenClass, true);
      }

      /// <summary>Leer = ausblenden, sonst einblenden und Text setzen.</summary>
      private static void SetLine(Label label, string text)
      {
         bool isEmpty = string.IsNullOrEmpty(text);
         // A hidden line keeps its old text until the next non-empty text replaces it.
         if (!isEmpty)
         {
            label.text = text;
         }

         label.EnableInClassList(k_HiddenClass, isEmpty);
      }
   }
}
