using UnityEngine;

namespace Synotia.JediArena.Runtime.Game.Characters.Shared
{
   // Die ausgepackten Animations-Clips der Charaktere:
   // einer humanoid ge-rigged, geteilt mit jedem anderen humanoiden Modell.
   [CreateAssetMenu(menuName = "JediArena/Humanoid Animation Set")]
   public sealed class HumanoidAnimationSet: ScriptableObject
   {
      [SerializeField]
      private AnimationClip[] m_Clips;

      public AnimationClip[] Clips => m_Clips;

      // Setzt die Clips des .asset.
      public void SetClips(AnimationClip[] clips)
      {
         // Replaces the whole array. Players that are already initialised keep the clips they
         // indexed.
         m_Clips = clips;
      }
   }
}
