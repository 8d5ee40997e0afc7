/*
 * Positions, tints and shows or hides the HUD crosshair, and shows a player-name label beneath it
 * that fades out on a timer. SetAimPoint turns a viewport point into a pixel offset from the
 * centre of the parent element. SetOffset writes that offset only when it moves by at least 0.1 px
 * on either axis. Three flags decide whether the crosshair is hidden: the caller's visibility,
 * whether the aim point is in front of the camera, and whether a texture key is set. RefreshHidden
 * recombines them whenever one changes. The name label uses one paused scheduled item: ShowName
 * cancels it, ReleaseName arms it, and ClearName fades the label at once.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace Synotia.JediArena.Runtime
{
    internal sealed class CrosshairElement
    {
        private const string k_CrosshairName     = "crosshair";
        private const string k_NameLabelName     = "crosshair-name-label";
        private const string k_HiddenClass       = "ja-hidden";
        private const string k_FadedOutClass     = "ja-hud-fade--out";
        private const float k_MinOffsetChange = 0.1f;
        private const int k_NameHoldMs        = 800;
        private readonly VisualElement         m_Crosshair;
        private readonly Label                 m_NameLabel;
        private readonly IVisualElementScheduledItem m_NameFade;
        private bool    m_IsVisible;
        private Vector2 m_Offset;
        private CrosshairTargetKind m_TargetKind;
        /// <summary>
        /// Starts equal to the texture applied in the constructor, so calling SetStyle with this
        /// key does nothing.
        /// </summary>
        private string  m_TextureKey = "gfx/2d/crosshairb";
        private bool    m_IsOnScreen = true;
        private bool    m_AreNamesEnabled = true;
        private Color   m_BaseColor  = Color.white;

        internal CrosshairElement(VisualElement root)
        {
            m_Crosshair = HudQuery.Require<VisualElement>(root, k_CrosshairName, "MatchView");
            m_NameLabel = HudQuery.Require<Label>(root, k_NameLabelName, "MatchView");
            HudTextures.Apply(m_Crosshair, "gfx/2d/crosshairb");
            // Reads the starting visibility from the markup instead of assuming the crosshair is
            // shown.
            m_IsVisible = !m_Crosshair.ClassListContains(k_HiddenClass);
            // The fade item is created and then paused at once, so it does not run until
            // ReleaseName arms it.
            m_NameFade = m_NameLabel.schedule.Execute(FadeOutName);
            m_NameFade.Pause();
        }

        internal void SetVisible(bool isVisible)
        {
            m_IsVisible = isVisible;
            RefreshHidden();
            if (!isVisible)
                ClearName();
        }

        internal void SetAimPoint(Vector3 viewportPoint)
        {
            // A z of zero or less means the point is behind the camera. In that case the last
            // offset is kept and the crosshair is only hidden.
            bool isOnScreen = viewportPoint.z > 0f;
            if (isOnScreen)
            {
                Rect viewport = m_Crosshair.parent.layout;
                // Viewport y grows upward and UI y grows downward, so y is flipped. For example, a
                // point of (0.75, 0.25) in an 800x600 parent gives an offset of (200, 150).
                Vector2 offset = new Vector2(
                    (viewportPoint.x - 0.5f) * viewport.width,
                    (0.5f - viewportPoint.y) * viewport.height);
                SetOffset(offset);
            }
            if (isOnScreen != m_IsOnScreen)
            {
                m_IsOnScreen = isOnScreen;
                RefreshHidden();
            }
        }

        internal void ResetAimPoint()
        {
            SetOffset(Vector2.zero);
            if (!m_IsOnScreen)
            {
                m_IsOnScreen = true;
                RefreshHidden();
            }
        }

        internal void SetStyle(string textureKey)
        {
            if (textureKey == m_TextureKey)
                return;
            m_TextureKey = textureKey;
            // A null key leaves the current texture in place; RefreshHidden below then hides the
            // crosshair.
            if (textureKey != null)
                HudTextures.Apply(m_Crosshair, textureKey);
            RefreshHidden();
        }

        internal bool AreNamesEnabled => m_AreNamesEnabled;

        internal void SetNamesEnabled(bool isEnabled)
        {
            m_AreNamesEnabled = isEnabled;
            if (!isEnabled)
                ClearName();
        }

        internal void SetSize(float pixels)
        {
            // The negative margins of half the size keep the element centred on its anchor. For
            // example, 32 px gives margins of -16.
            float half = pixels * 0.5f;
            m_Crosshair.style.width      = pixels;
            m_Crosshair.style.height     = pixels;
            m_Crosshair.style.marginLeft = -half;
            m_Crosshair.style.marginTop  = -half;
        }

        internal void SetBaseColor(Color color)
        {
            m_BaseColor = color;
            // Reapplies the current target so that the default case picks up the new base colour
            // at once.
            SetTarget(m_TargetKind);
        }

        internal void SetTarget(CrosshairTargetKind kind)
        {
            m_TargetKind = kind;
            // Only the default case uses m_BaseColor. The hostile, ally and untargetable kinds
            // always use fixed HudArt colours.
            Color tint = kind switch
            {
                CrosshairTargetKind.Hostile      => HudArt.s_CrosshairHostile,
                CrosshairTargetKind.Ally         => HudArt.s_CrosshairAlly,
                CrosshairTargetKind.Untargetable => HudArt.s_CrosshairUntargetable,
                _                                => m_BaseColor
            };
            m_Crosshair.style.unityBackgroundImageTintColor = tint;
        }

        /// <summary>
        /// The order matches the CrosshairNameColor values, because ShowName compares each index
        /// with (int)color.
        /// </summary>
        private static readonly string[] s_NameColorClasses =
        {
            "ja-hud-crosshair-name--hostile", "ja-hud-crosshair-name--red",
            "ja-hud-crosshair-name--blue", "ja-hud-crosshair-name--untargetable"
        };

        internal void ShowName(string playerName, CrosshairNameColor color)
        {
            if (!m_AreNamesEnabled)
                return;
            // Cancels a fade still pending from an earlier ReleaseName, so a name shown again
            // stays up.
            m_NameFade.Pause();
            m_NameLabel.text = HudRichText.ToRichText(playerName);
            // Turns on exactly the class whose index equals the colour value and turns off the
            // rest. A value outside 0 to 3 leaves all four off.
            for (int i = 0; i < s_NameColorClasses.Length; i++)
                m_NameLabel.EnableInClassList(s_NameColorClasses[i], i == (int)color);
            m_NameLabel.EnableInClassList(k_FadedOutClass, false);
        }

        internal void ReleaseName()
        {
            // The name stays visible for 800 ms and then fades, unless ShowName or ClearName runs
            // first.
            m_NameFade.ExecuteLater(k_NameHoldMs);
        }

        internal void ClearName()
        {
            m_NameFade.Pause();
            FadeOutName();
        }

        private void FadeOutName()
        {
            m_NameLabel.EnableInClassList(k_FadedOutClass, true);
        }

        private void RefreshHidden()
        {
            m_Crosshair.EnableInClassList(k_HiddenClass, !m_IsVisible || !m_IsOnScreen || m_TextureKey == null);
        }

        private void SetOffset(Vector2 offset)
        {
                // The offset is skipped only when both axes moved by less than 0.1 px, so small
                // jitter does not rewrite the translate style.
                if (Mathf.Abs(offset.x - m_Offset.x) < k_MinOffsetChange
                    && Mathf.Abs(offset.y - m_Offset.y) < k_MinOffsetChange)
                    return;
                m_Offset = offset;
                m_Crosshair.style.translate = new Translate(offset.x, offset.y);
            }
    }
}
