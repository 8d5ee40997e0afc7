/*
 * Holds the labels and bars of the top-centre info block, all looked up once in the constructor,
 * and exposes one setter per piece of match state. Setters write text, mostly formatted by
 * PlayerHudText, or toggle the hidden class. For team scores, timer and performance labels these
 * two jobs are split into separate calls. The enemy info and health bar are linked: hiding the
 * info also hides the bar, but showing the info does not bring the bar back.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace Synotia.JediArena.Runtime
{
   /// <summary>
   /// Info-Block oben mitte (UXML #match-info): Uhr, Runde, Feind-Name + Leiste,
   /// Punkte bzw. Teamstaende.
   /// </summary>
   internal sealed class HudMatchInfoElement
   {
      private const string k_FpsLabelName = "fps-label";
      private const string k_PingLabelName = "ping-label";
      private const string k_TimerLabelName = "timer-label";
      private const string k_RoundLabelName = "round-label";
      private const string k_EnemyInfoName = "enemy-info";
      private const string k_EnemyNameLabelName = "enemy-name-label";
      private const string k_EnemyTitleLabelName = "enemy-title-label";
      private const string k_EnemyHealthBarName = "enemy-health-bar";
      private const string k_EnemyHealthFillName = "enemy-health-fill";
      private const string k_TeamScoreRowName = "team-score-row";
      private const string k_RedScoreLabelName = "red-score-label";
      private const string k_BlueScoreLabelName = "blue-score-label";
      private const string k_ScoreLabelName = "score-label";
      private const string k_HiddenClass = "ja-hidden";
      private const string k_ViewName = "MatchView";
      private const float k_FullPercent = 100f;

      private readonly Label m_FpsLabel;
      private readonly Label m_PingLabel;
      private readonly Label m_TimerLabel;
      private readonly Label m_RoundLabel;
      private readonly VisualElement m_EnemyInfo;
      private readonly Label m_EnemyNameLabel;
      private readonly Label m_EnemyTitleLabel;
      private readonly VisualElement m_EnemyHealthBar;
      private readonly VisualElement m_EnemyHealthFill;
      private readonly VisualElement m_TeamScoreRow;
      private readonly Label m_RedScoreLabel;
      private readonly Label m_BlueScoreLabel;
      private readonly Label m_ScoreLabel;

      internal HudMatchInfoElement(VisualElement root)
      {
         m_FpsLabel        = HudQuery.Require<Label>(root, k_FpsLabelName, k_ViewName);
         m_PingLabel       = HudQuery.Require<Label>(root, k_PingLabelName, k_ViewName);
         m_TimerLabel      = HudQuery.Require<Label>(root, k_TimerLabelName, k_ViewName);
         m_RoundLabel      = HudQuery.Require<Label>(root, k_RoundLabelName, k_ViewName);
         m_EnemyInfo       = HudQuery.Require<VisualElement>(root, k_EnemyInfoName, k_ViewName);
         m_EnemyNameLabel  = HudQuery.Require<Label>(root, k_EnemyNameLabelName, k_ViewName);
         m_EnemyTitleLabel = HudQuery.Require<Label>(root, k_EnemyTitleLabelName, k_ViewName);
         m_EnemyHealthBar  = HudQuery.Require<VisualElement>(root, k_EnemyHealthBarName, k_ViewName);
         m_EnemyHealthFill = HudQuery.Require<VisualElement>(root, k_EnemyHealthFillName, k_ViewName);
         m_TeamScoreRow    = HudQuery.Require<VisualElement>(root, k_TeamScoreRowName, k_ViewName);
         m_RedScoreLabel   = HudQuery.Require<Label>(root, k_RedScoreLabelName, k_ViewName);
         m_BlueScoreLabel  = HudQuery.Require<Label>(root, k_BlueScoreLabelName, k_ViewName);
         m_ScoreLabel      = HudQuery.Require<Label>(root, k_ScoreLabelName, k_ViewName);
      }

      internal void SetTimer(uint secondsRemaining)
      {
         m_TimerLabel.text = PlayerHudText.FormatTimer(secondsRemaining);
      }

      internal void SetRound(string roundText)
      {
         m_RoundLabel.text = roundText;
         // An empty or null round text hides the label, though the text is still assigned.
         m_RoundLabel.EnableInClassList(k_HiddenClass, string.IsNullOrEmpty(roundText));
      }

      internal void SetScore(int score)
      {
         m_ScoreLabel.text = PlayerHudText.FormatScore(score);
      }

      internal void SetTeamScoresVisible(bool isVisible)
      {
         m_TeamScoreRow.EnableInClassList(k_HiddenClass, !isVisible);
      }

      internal void SetTeamScores(int redScore, int blueScore)
      {
         // This only writes the numbers. The row's visibility stays as SetTeamScoresVisible last
         // set it.
         m_RedScoreLabel.text  = redScore.ToString();
         m_BlueScoreLabel.text = blueScore.ToString();
      }

      internal void ShowEnemyInfo(string playerName, string title)
      {
         // The name goes through HudRichText, which turns colour codes into colour tags and shows
         // any '<' as literal text. The title is assigned unchanged.
         m_EnemyNameLabel.text = HudRichText.ToRichText(playerName);
         m_EnemyTitleLabel.text = title;
         // Showing the info leaves the health bar as it is. Only SetEnemyHealth reveals the bar.
         m_EnemyInfo.EnableInClassList(k_HiddenClass, false);
      }

      internal void HideEnemyInfo()
      {
         m_EnemyInfo.EnableInClassList(k_HiddenClass, true);
         // Hiding the bar here means a later ShowEnemyInfo shows no stale bar until new health
         // arrives.
         HideEnemyHealth();
      }

      internal void SetEnemyHealth(int health, int maxHealth)
      {
         // The ratio is clamped to 0..1 before scaling: 30 of 120 gives 25 percent, and 150 of 100
         // gives 100. A maxHealth of 0 or less gives an empty bar without dividing.
         float percent = maxHealth > 0
            ? Mathf.Clamp01(health / (float)maxHealth) * k_FullPercent
            : 0f;
         // The width is a percentage of the bar, so the fill follows whatever size the layout
         // gives the bar.
         m_EnemyHealthFill.style.width = Length.Percent(percent);
         // Every health update reveals the bar, including after HideEnemyHealth.
         m_EnemyHealthBar.EnableInClassList(k_HiddenClass, false);
      }

      internal void HideEnemyHealth()
      {
         m_EnemyHealthBar.EnableInClassList(k_HiddenClass, true);
      }

      /// <summary>Uhr ein- oder ausblenden.</summary>
      internal void SetTimerVisible(bool isVisible)
      {
         m_TimerLabel.EnableInClassList(k_HiddenClass, !isVisible);
      }

      internal void SetPerformanceVisible(bool isVisible)
      {
         // FPS and ping share one visibility switch, and SetPerformance changes only their text.
         m_FpsLabel.EnableInClassList(k_HiddenClass, !isVisible);
         m_PingLabel.EnableInClassList(k_HiddenClass, !isVisible);
      }

      internal void SetPerformance(int framesPerSecond, int pingMs)
      {
         m_FpsLabel.text = PlayerHudText.FormatFps(framesPerSecond);
         m_PingLabel.text = PlayerHudText.FormatPing(pingMs);
      }
   }
}
