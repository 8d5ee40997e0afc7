/*
 * Builds and drives the right-hand HUD block. The constructor looks up the required UXML elements,
 * applies the frame texture and creates fourteen absolutely positioned tic elements for force and
 * fourteen for ammo. SetForce and SetWeapon then only retint those prebuilt tics and change label
 * text and CSS classes, so updates never add or remove elements. Both bars share ApplyTics, which
 * turns a value and a per-tic step into black, grey or white tints. SetTint recolours only the
 * frame.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace Synotia.JediArena.Runtime
{
   /// <summary>
   /// Kraft-Block (UXML #force): Rahmen, Kraft-Leiste sowie Saber-Haltung
   /// bzw. Munitionsanzeige.
   /// </summary>
   internal sealed class HudForceElement
   {
      private const string k_BlockName = "force";
      private const string k_FrameName = "force-frame";
      private const string k_ForceTicksName = "force-ticks";
      private const string k_AmmoTicksName = "ammo-ticks";
      private const string k_ForceLabelName = "force-label";
      private const string k_StanceLabelName = "stance-label";
      private const string k_AmmoLabelName = "ammo-label";
      private const string k_NoArtClass = "ja-hud-block--no-art";
      private const string k_HiddenClass = "ja-hidden";
      private const string k_StanceHolsteredClass = "ja-hud-stance--holstered";
      private const string k_ViewName = "MatchView";
      private const string k_InnerFramePath = "gfx/hud/hudright_innerframe";

      private const float k_ForceDisplayMax = 100f;
      private const int k_TicCount = 14;
      /// <summary>
      /// This is the force held by one tic, about 7.14 (100 over 14). For example, a force of 30
      /// fills four tics fully and lights a fifth at 0.2 grey.
      /// </summary>
      private const float k_ForceTicIncrement = k_ForceDisplayMax / k_TicCount;
      private const float k_Scale = 2.25f;
      private const int k_WeaponNone = 0;
      private const int k_WeaponSaber = 2;

      private static readonly string[] s_StanceLevelClasses =
      {
         "ja-hud-stance--fast",
         "ja-hud-stance--medium",
         "ja-hud-stance--strong",
      };

      private readonly VisualElement m_Frame;
      private readonly VisualElement m_AmmoTicks;
      private readonly Label m_ForceLabel;
      private readonly Label m_StanceLabel;
      private readonly Label m_AmmoLabel;
      /// <summary>
      /// Filled once in the constructor and only retinted afterwards. ApplyTics lights index 13
      /// first.
      /// </summary>
      private readonly VisualElement[] m_ForceTics = new VisualElement[k_TicCount];
      private readonly VisualElement[] m_AmmoTics = new VisualElement[k_TicCount];

      internal HudForceElement(VisualElement root)
      {
         VisualElement block = HudQuery.Require<VisualElement>(root, k_BlockName, k_ViewName);
         m_Frame       = HudQuery.Require<VisualElement>(root, k_FrameName, k_ViewName);
         VisualElement forceTicks = HudQuery.Require<VisualElement>(root, k_ForceTicksName, k_ViewName);
         m_AmmoTicks   = HudQuery.Require<VisualElement>(root, k_AmmoTicksName, k_ViewName);
         m_ForceLabel  = HudQuery.Require<Label>(root, k_ForceLabelName, k_ViewName);
         m_StanceLabel = HudQuery.Require<Label>(root, k_StanceLabelName, k_ViewName);
         m_AmmoLabel   = HudQuery.Require<Label>(root, k_AmmoLabelName, k_ViewName);

         // If the frame texture is missing, the frame gets no image and the whole block gets the
         // no-art class.
         bool hasFrame = HudTextures.Apply(m_Frame, k_InnerFramePath);
         block.EnableInClassList(k_NoArtClass, !hasFrame);

         // Each tic is appended to its row container, so child order follows tic index.
         for (int i = 0; i < k_TicCount; i++)
         {
            m_ForceTics[i] = CreateTic(forceTicks, HudArt.ForceTicPos(i));
            m_AmmoTics[i]  = CreateTic(m_AmmoTicks, HudArt.AmmoTicPos(i));
         }
      }

      internal void SetForce(int forcePower)
      {
         m_ForceLabel.text = forcePower.ToString();
         // Values of 100 or more paint every tic white, and zero or below paints them all black.
         ApplyTics(m_ForceTics, forcePower, k_ForceTicIncrement);
      }

      internal void SetWeapon(int weapon, int saberDrawAnimLevel, bool isBladeActive, int ammo, int ammoMax)
      {
         bool isSaberWeapon = weapon == k_WeaponSaber;
         string stance      = isSaberWeapon ? PlayerHudText.GetSaberStanceName(saberDrawAnimLevel) : string.Empty;
         bool showStance    = !string.IsNullOrEmpty(stance);
         // Ammo shows only for a weapon that is neither saber nor none, with a non-negative count,
         // so an ammo of -1 hides both the label and its tics.
         bool showAmmo      = !isSaberWeapon && weapon != k_WeaponNone && ammo >= 0;

         // A hidden label keeps its last text until it is shown again.
         m_StanceLabel.EnableInClassList(k_HiddenClass, !showStance);
         m_AmmoLabel.EnableInClassList(k_HiddenClass, !showAmmo);
         m_AmmoTicks.EnableInClassList(k_HiddenClass, !showAmmo);

         if (showStance)
         {
            m_StanceLabel.text = stance;
            for (int i = 0; i < s_StanceLevelClasses.Length; i++)
            {
               // Levels 1, 2 and 3 enable the fast, medium or strong class (index is level minus
               // one). Any other level clears all three.
               m_StanceLabel.EnableInClassList(s_StanceLevelClasses[i], i == saberDrawAnimLevel - 1);
            }

            m_StanceLabel.EnableInClassList(k_StanceHolsteredClass, !isBladeActive);
         }

         if (showAmmo)
         {
            m_AmmoLabel.text = ammo.ToString();
            // The step is ammoMax over 14. With ammoMax 28 and ammo 5, two tics are white and a
            // third is half grey. An ammoMax of 0 gives a step of 0, which paints every tic white
            // for any positive ammo.
            ApplyTics(m_AmmoTics, ammo, ammoMax / (float)k_TicCount);
         }
      }

      internal void SetTint(Color tint)
      {
         m_Frame.style.unityBackgroundImageTintColor = tint;
      }

      /// <summary>
      /// Fuellt die Tics vom letzten Index abwaerts: je inc ein Tic voll weiss,
      /// ein angebrochener anteilig grau, der Rest schwarz.
      /// </summary>
      private static void ApplyTics(VisualElement[] tics, float value, float inc)
      {
         // Once the partial tic is passed, the remaining value is zero or negative, so every lower
         // index takes the black branch.
         for (int i = tics.Length - 1; i >= 0; i--)
         {
            Color tint;
            if (value <= 0f)
            {
               tint = Color.black;
            }
            else if (value < inc)
            {
               float fraction = value / inc;
               tint = new Color(fraction, fraction, fraction, 1f);
            }
            else
            {
               tint = Color.white;
            }

            tics[i].style.unityBackgroundImageTintColor = tint;
            value -= inc;
         }
      }

      private static VisualElement CreateTic(VisualElement parent, HudArt.TicPosition position)
      {
         // A negative width marks a mirrored tic whose x is its right edge. For example, x 40 and
         // width -8 give left 32 and width 8, which scale to 72 and 18.
         bool isFlipped   = position.width < 0;
         int width        = Mathf.Abs(position.width);
         int left         = isFlipped ? position.x - width : position.x;

         // Ignoring picking keeps tics from catching pointer events.
         var tic = new VisualElement { pickingMode = PickingMode.Ignore };
         tic.style.position = Position.Absolute;
         tic.style.left     = left * k_Scale;
         tic.style.top      = position.y * k_Scale;
         tic.style.width    = width * k_Scale;
         tic.style.height   = position.height * k_Scale;

         // Negative Breite spiegelt den Tic horizontal.
         if (isFlipped)
         {
            // Scaling x by -1 mirrors the image around the element's centre, so the computed left
            // and width stay correct.
            tic.style.scale = new Scale(new Vector3(-1f, 1f, 1f));
         }

         HudTextures.Apply(tic, position.file);
         parent.Add(tic);
         return tic;
      }
   }
}
