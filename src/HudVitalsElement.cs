/*
 * Drives the left-hand vitals block. The constructor applies five textures and creates a repeating
 * flash item in the paused state. SetHealth and SetArmor show their values by darkening tints
 * instead of resizing elements. Armor uses two overlaid rings, inner for the first 50 points and
 * outer for the next 50, plus a tic that flashes while the inner ring is less than half lit.
 * SetArmor pauses or resumes the flash, and ToggleArmorTic flips m_IsArmorTicVisible on each run.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace Synotia.JediArena.Runtime
{
   /// <summary>
   /// Vitals-Block (UXML #vitals): Rahmen, Ruestungs-Ueberlagerung,
   /// Lebens-Ring, Ruestungs-Tic am Ring und die Wertelabel.
   /// </summary>
   internal sealed class HudVitalsElement
   {
      private const string k_BlockName = "vitals";
      private const string k_FrameName = "vitals-frame";
      private const string k_ArmorOuterName = "armor-outer";
      private const string k_ArmorInnerName = "armor-inner";
      private const string k_HealthRingName = "health-ring";
      private const string k_ArmorTicName = "armor-tic";
      private const string k_HealthLabelName = "health-label";
      private const string k_ArmorLabelName = "armor-label";
      private const string k_NoArtClass = "ja-hud-block--no-art";
      private const string k_HiddenClass = "ja-hidden";
      private const string k_ViewName = "MatchView";
      private const string k_InnerFramePath = "gfx/hud/hudleft_innerframe";
      private const string k_Armor1Path = "gfx/hud/armor1";
      private const string k_Armor2Path = "gfx/hud/armor2";
      private const string k_ArmorTicPath = "gfx/hud/armor_tic";
      private const string k_HealthPath = "gfx/hud/health";

      private const int k_MaxHealth = 100;
      private const int k_TicFlashIntervalMs = 100;
      private const float k_ArmorFlashThreshold = 0.5f;

      private readonly VisualElement m_Frame;
      private readonly VisualElement m_ArmorOuter;
      private readonly VisualElement m_ArmorInner;
      private readonly VisualElement m_HealthRing;
      private readonly VisualElement m_ArmorTic;
      private readonly Label m_HealthLabel;
      private readonly Label m_ArmorLabel;
      private readonly IVisualElementScheduledItem m_TicFlash;
      private bool m_IsArmorTicVisible;

      internal HudVitalsElement(VisualElement root)
      {
         VisualElement block = HudQuery.Require<VisualElement>(root, k_BlockName, k_ViewName);
         m_Frame       = HudQuery.Require<VisualElement>(root, k_FrameName, k_ViewName);
         m_ArmorOuter  = HudQuery.Require<VisualElement>(root, k_ArmorOuterName, k_ViewName);
         m_ArmorInner  = HudQuery.Require<VisualElement>(root, k_ArmorInnerName, k_ViewName);
         m_HealthRing  = HudQuery.Require<VisualElement>(root, k_HealthRingName, k_ViewName);
         m_ArmorTic    = HudQuery.Require<VisualElement>(root, k_ArmorTicName, k_ViewName);
         m_HealthLabel = HudQuery.Require<Label>(root, k_HealthLabelName, k_ViewName);
         m_ArmorLabel  = HudQuery.Require<Label>(root, k_ArmorLabelName, k_ViewName);

         HudTextures.Apply(m_Frame, k_InnerFramePath);
         HudTextures.Apply(m_ArmorOuter, k_Armor1Path);
         HudTextures.Apply(m_ArmorInner, k_Armor2Path);
         HudTextures.Apply(m_ArmorTic, k_ArmorTicPath);
         // Only the health ring texture decides the no-art class; the other four textures may be
         // missing without affecting it.
         bool hasHealthRing = HudTextures.Apply(m_HealthRing, k_HealthPath);

         block.EnableInClassList(k_NoArtClass, !hasHealthRing);

         m_ArmorTic.style.unityBackgroundImageTintColor = HudArt.s_HudGreen;
         // Once resumed, this runs every 100 ms. It is paused now so the tic does not flash before
         // the first SetArmor.
         m_TicFlash = m_ArmorTic.schedule.Execute(ToggleArmorTic).Every(k_TicFlashIntervalMs);
         m_TicFlash.Pause();
      }

      internal void SetHealth(int health)
      {
         m_HealthLabel.text = health.ToString();

         // Ring wird anteilig zur Gesundheit abgedunkelt; leer ist er schwarz.
         float fraction = Mathf.Clamp(health, 0, k_MaxHealth) / (float) k_MaxHealth;
         // Health 40 gives a fraction of 0.4, so red at 40 percent brightness. Health at or below
         // 0 gives black, and above 100 stays full red.
         m_HealthRing.style.unityBackgroundImageTintColor = Dim(HudArt.s_HudRed, fraction);
      }

      internal void SetArmor(int armor)
      {
         m_ArmorLabel.text = armor.ToString();

         // Ruestungs-Ring: die erste Haelfte fuellt inner, der Rest darueber
         // outer; beide ganz dunkel = 0.
         int clampedArmor = Mathf.Min(armor, k_MaxHealth);
         // Armor 75 gives an outer fraction of 0.5, and 50 or less gives 0. Armor is clamped to
         // 100 first, so the outer ring is fully lit at 100 and above.
         float outerFraction = Mathf.Max(0f, (clampedArmor - 50) / 50f);
         m_ArmorOuter.style.unityBackgroundImageTintColor = Dim(HudArt.s_HudGreen, outerFraction);

         // Whenever the outer ring is lit at all, the inner ring is full. Otherwise armor 20 gives
         // 0.4, and negative armor gives 0.
         float innerFraction = outerFraction > 0f ? 1f : Mathf.Max(0f, armor / 50f);
         m_ArmorInner.style.unityBackgroundImageTintColor = Dim(HudArt.s_HudGreen, innerFraction);

         // Tic flasht nur unterhalb der Schwelle, solange noch Ruestung da
         // ist (sonst bliebe der leere Ring dauerhaft sichtbar).
         if (armor <= 0)
         {
            m_TicFlash.Pause();
            SetArmorTicVisible(false);
         }
         else if (innerFraction < k_ArmorFlashThreshold)
         {
            // An inner fraction below 0.5 means armor below 25. Resume keeps an already running
            // flash going, and toggling continues from the tic's current visibility.
            m_TicFlash.Resume();
         }
         else
         {
            m_TicFlash.Pause();
            // From 25 armor up, the tic stays shown without flashing.
            SetArmorTicVisible(true);
         }
      }

      internal void SetTint(Color tint)
      {
         m_Frame.style.unityBackgroundImageTintColor = tint;
      }

      private void ToggleArmorTic()
      {
         SetArmorTicVisible(!m_IsArmorTicVisible);
      }

      private void SetArmorTicVisible(bool isVisible)
      {
         // Kept in step with the class so ToggleArmorTic can flip from the current state.
         m_IsArmorTicVisible = isVisible;
         m_ArmorTic.EnableInClassList(k_HiddenClass, !isVisible);
      }

      /// <summary>Sprite dunkel tinten: 1 ist unveraendert, 0 komplett dunkel.</summary>
      private static Color Dim(Color color, float percent)
      {
         // Alpha is kept, so a fraction of 0 gives opaque black rather than a transparent sprite.
         return new Color(color.r * percent, color.g * percent, color.b * percent, color.a);
      }
   }
}
