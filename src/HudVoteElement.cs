/*
 * Shows or hides the vote banner, rewriting its labels only when the vote text changes.
 * m_ShownText remembers the last text written, and Hide clears it.
 */
using UnityEngine.UIElements;

namespace Synotia.JediArena.Runtime
{
   /// <summary>
   /// Voting-Banner (UXML #hud-vote): solange die Abstimmung laeuft, Frage
   /// und Hinweis.
   /// </summary>
   internal sealed class HudVoteElement
   {
      private const string k_BlockName = "hud-vote";
      private const string k_VoteLabelName = "vote-label";
      private const string k_HintLabelName = "vote-hint-label";
      private const string k_HiddenClass = "ja-hidden";
      private const string k_ViewName = "MatchView";

      private readonly VisualElement m_Block;
      private readonly Label m_VoteLabel;
      private readonly Label m_HintLabel;
      private string m_ShownText;

      internal HudVoteElement(VisualElement root)
      {
         m_Block     = HudQuery.Require<VisualElement>(root, k_BlockName, k_ViewName);
         m_VoteLabel = HudQuery.Require<Label>(root, k_VoteLabelName, k_ViewName);
         m_HintLabel = HudQuery.Require<Label>(root, k_HintLabelName, k_ViewName);
      }

      internal void Show(string voteText, string hint)
      {
         // A new hint with the same vote text is not applied. After Hide, the next Show with a
         // non-null text always rewrites both labels; a null text matches the cleared field and
         // skips the rewrite.
         if (voteText != m_ShownText)
         {
            m_ShownText = voteText;
            m_VoteLabel.text = HudRichText.ToRichText(voteText);
            m_HintLabel.text = hint;
         }

         m_Block.EnableInClassList(k_HiddenClass, false);
      }

      internal void Hide()
      {
         m_ShownText = null;
         m_Block.EnableInClassList(k_HiddenClass, true);
      }
   }
}
