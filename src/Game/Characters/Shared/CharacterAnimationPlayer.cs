/*
 * Builds a manually clocked PlayableGraph on the model's Animator with a legs layer and a torso
 * layer; through an avatar mask, the torso layer overrides only the bones from a named bone
 * downward. Initialize must run once before Advance does anything. It indexes the clips by the
 * Jk2Anim suffix of their names and keeps the AnimationTable for frame timing. Each Advance hands
 * one animation number per layer to an AnimationLayer, which crossfades between two clip slots and
 * sets each clip's time by hand from elapsed milliseconds; the graph is then evaluated once and is
 * destroyed together with the component.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;

namespace Synotia.JediArena.Runtime.Game.Characters.Shared
{
   // Spielt Humanoid-Animationen als Playable-Graph - das Pendant zu den Legs- und Torso-Frames
   // im cg_entities.c: zwei voll ueberblendbare Schichten, die Torso-Schicht ueberschreibt nur
   // den Oberkoerper ab dem unteren Lendenbereich.
   // Ein AnimationClip-Playable kann keine reverse-Wiedergabe, bekommt seine Zeit aber von Hand
   // zugewiesen, seine Geschwindigkeit ist auf 0 gestellt. Ueber einen Mixer laeuft der
   // Ueberblend-Wechsel zwischen alter und neuer Clip-Instanz.
   [RequireComponent(typeof(Animator))]
   public sealed class CharacterAnimationPlayer: MonoBehaviour
   {
      private const int k_LegsLayer = 0;
      private const int k_TorsoLayer = 1;
      private const int k_LayerCount = 2;
      private const char k_ClipNameSeparator = '|';

      [SerializeField, Tooltip("Erster Bone, den die Torso-Animation ueberschreibt.")]
      private string m_TorsoRootBoneName = "lower_lumbar";
      /// <summary>
      /// A blend time of 0 switches animations instantly, because AnimationLayer.Advance then uses
      /// a full blend weight.
      /// </summary>
      [SerializeField, Tooltip("Ueberblendzeit beim Animationswechsel in Millisekunden.")]
      private int m_BlendTimeMs = 150;

      private Animator m_Animator;
      /// <summary>
      /// Entries stay null for animations without a clip; AnimationLayer.Start then keeps the
      /// current pose.
      /// </summary>
      private readonly AnimationClip[] m_ClipsByAnimation = new AnimationClip[1090];
      private AnimationTable m_Animations;

      private PlayableGraph m_Graph;
      private AnimationLayerMixerPlayable m_LayerMixer;
      private readonly AnimationLayer[] m_Layers = new AnimationLayer[k_LayerCount];

      public bool IsInitialized => m_Graph.IsValid();

      // Der Jk2Anim-Name steht am Clip-Ende hinter dem letzten '|'.
      public void Initialize(HumanoidAnimationSet animationSet, AnimationTable animations)
      {
         m_Animator = GetComponent<Animator>();
         // Skelettbewegung bleibt Entity-Sache.
         m_Animator.applyRootMotion = false;
         // AlwaysAnimate keeps the Animator posing the model even when it is not rendered.
         m_Animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;

         m_Animations = animations;
         // Clips must be indexed before the first Advance, since the layers look them up by index
         // whenever an animation starts.
         IndexClips(animationSet);

         m_Graph = PlayableGraph.Create(name + ".CharacterAnimation");
         // Wird nicht pro frame ge-updated, sondern von Hand in Advance!
         // Ohne mein eigenes SetTime bleibt die Zeit auf dem Ladezeitpunkt, das PlayableGraph wird auf einem Stehen evaluert.
         m_Graph.SetTimeUpdateMode(DirectorUpdateMode.Manual);

         m_LayerMixer = AnimationLayerMixerPlayable.Create(m_Graph, k_LayerCount);

         for (int layer = 0; layer < k_LayerCount; ++layer)
         {
            m_Layers[layer] = new AnimationLayer(m_Graph, m_BlendTimeMs);
            // Each layer's mixer feeds one input of the layer mixer at full weight; the torso
            // layer overrides the legs layer only where the mask set below allows.
            m_Graph.Connect(m_Layers[layer].Mixer, 0, m_LayerMixer, layer);
            m_LayerMixer.SetInputWeight(layer, 1.0f);
         }

         // Throws InvalidOperationException when the torso root bone is not found under this
         // object.
         m_LayerMixer.SetLayerMaskFromAvatarMask(k_TorsoLayer, BuildTorsoMask());

         // Die Pose ist nichts weiter, als der Output des LayerMixers!!!
         AnimationPlayableOutput output = AnimationPlayableOutput.Create(m_Graph, "Pose", m_Animator);
         output.SetSourcePlayable(m_LayerMixer);
         m_Graph.Play();
      }

      /// <summary>
      /// Both layers receive the same deltaMs and lockFrame, and the graph is evaluated only after
      /// both have set their clip times and weights.
      /// </summary>
      public void Advance(int legsAnim, int torsoAnim, int deltaMs, float legsSpeed, float torsoSpeed, int lockFrame)
      {
         if (!IsInitialized)
         {
            return;
         }

         m_Layers[k_LegsLayer].Advance(legsAnim, deltaMs, legsSpeed, lockFrame, m_ClipsByAnimation, m_Animations);
         m_Layers[k_TorsoLayer].Advance(torsoAnim, deltaMs, torsoSpeed, lockFrame, m_ClipsByAnimation, m_Animations);
         // Sonst wird die Zeit nicht aktualisiert und AnimatonPlayableOutput friert ein
         m_Graph.Evaluate();
      }

      private void OnDestroy()
      {
         if (m_Graph.IsValid())
         {
            m_Graph.Destroy();
         }
      }

      /// <summary>
      /// Takes the text after the last '|' of each clip name, or the whole name when there is none,
      /// so 'Take|X' maps to X. Names that do not parse as Jk2Anim are skipped, and a later clip
      /// with the same suffix replaces an earlier one.
      /// </summary>
      private void IndexClips(HumanoidAnimationSet animationSet)
      {
         foreach (AnimationClip clip in animationSet.Clips)
         {
            int separator = clip.name.LastIndexOf(k_ClipNameSeparator);
            if (Enum.TryParse(clip.name.Substring(separator + 1), out Jk2Anim anim))
            {
               m_ClipsByAnimation[(int)anim] = clip;
            }
         }
      }

      // Alle Bones ab TorsoRootBoneName abwaerts.
      private AvatarMask BuildTorsoMask()
      {
         Transform torsoRoot = FindDeep(transform, m_TorsoRootBoneName);
         if (torsoRoot == null)
         {
            throw new InvalidOperationException("[CharacterAnimationPlayer] Bone '" + m_TorsoRootBoneName + "' fehlt unter " + name + ".");
         }
         
         var paths = new List<string>();
         // Paths are relative to this object, the Animator's root, and include the torso root
         // itself.
         CollectPaths(transform, torsoRoot, paths);

         var mask = new AvatarMask { transformCount = paths.Count };
         for (int i = 0; i < paths.Count; ++i)
         {
            mask.SetTransformPath(i, paths[i]);
            mask.SetTransformActive(i, true);
         }
         return mask;
      }

      /// <summary>
      /// Adds the current bone first and then recurses into each child, giving a depth-first list.
      /// </summary>
      private static void CollectPaths(Transform root, Transform current, List<string> paths)
      {
         paths.Add(AnimationUtilityPath(root, current));
         foreach (Transform child in current)
         {
            CollectPaths(root, child, paths);
         }
      }

      /// <summary>
      /// Joins names up to but not including root, so a target c under b under a under root yields
      /// 'a/b/c'.
      /// </summary>
      private static string AnimationUtilityPath(Transform root, Transform target)
      {
         string path = target.name;
         for (Transform parent = target.parent; parent != null && parent != root; parent = parent.parent)
         {
            path = parent.name + "/" + path;
         }
         return path;
      }

      /// <summary>
      /// Checks the node itself before its children and returns the first depth-first match, or
      /// null.
      /// </summary>
      private static Transform FindDeep(Transform parent, string boneName)
      {
         if (parent.name == boneName)
         {
            return parent;
         }

         foreach (Transform child in parent)
         {
            Transform found = FindDeep(child, boneName);
            if (found != null)
            {
               return found;
            }
         }
         return null;
      }

      // --  AnimationLayer  --

      private sealed class AnimationLayer
      {
         /// <summary>
         /// Each layer holds two clip slots. The active slot fades in with weight blend while the
         /// other fades out with 1 - blend, and a new animation always takes over the older slot.
         /// </summary>
         private const int k_SlotCount = 2;

         public AnimationMixerPlayable Mixer { get; }

         private readonly PlayableGraph m_Graph;
         private readonly int m_BlendTimeMs;
         private readonly AnimationClipPlayable[] m_Slots = new AnimationClipPlayable[k_SlotCount];
         private readonly AnimationData[] m_SlotData = new AnimationData[k_SlotCount];
         private readonly float[] m_SlotElapsedMs = new float[k_SlotCount];
         private readonly float[] m_SlotSpeed = new float[k_SlotCount];
         private int m_ActiveSlot;
         /// <summary>
         /// Starts at -1 so that the first Advance calls Start for any animation value.
         /// </summary>
         private int m_CurrentAnimation = -1;
         /// <summary>
         /// Starting at the full blend time gives blend 1, so nothing fades before the first clip.
         /// </summary>
         private int m_BlendElapsedMs;

         public AnimationLayer(PlayableGraph graph, int blendTimeMs)
         {
            m_Graph = graph;
            m_BlendTimeMs = blendTimeMs;
            Mixer = AnimationMixerPlayable.Create(graph, k_SlotCount);
            m_BlendElapsedMs = blendTimeMs;
         }

         /// <summary>
         /// Starts a new clip when the number changes, advances both slots' elapsed time, maps it
         /// to clip time and sets the crossfade weights.
         /// </summary>
         public void Advance(int animation, int deltaMs, float speed, int lockFrame, AnimationClip[] clips, AnimationTable animations)
         {
            // The full number is compared, so a value that differs only in bit 2048 also restarts
            // the clip.
            if (animation != m_CurrentAnimation)
            {
               Start(animation, speed, clips, animations);
            }
            else if (speed != m_SlotSpeed[m_ActiveSlot] && IsOnFirstFrame(m_ActiveSlot))
            {
               // A new speed for the same animation is adopted only while the active slot is on
               // frame 0 of its cycle. Until then the old speed stays, and the check repeats on
               // later calls.
               m_SlotSpeed[m_ActiveSlot] = speed;
            }

            // Example with a 150 ms blend and 50 ms steps: 50, 100 and 150 give weights of about
            // 0.33, 0.67 and 1, after which the value stays clamped.
            m_BlendElapsedMs = Mathf.Min(m_BlendElapsedMs + deltaMs, m_BlendTimeMs);
            float blend = m_BlendTimeMs > 0 ? (float)m_BlendElapsedMs / m_BlendTimeMs: 1.0f; 

            for (int slot = 0; slot < k_SlotCount; ++slot)
            {
               if (!m_Slots[slot].IsValid())
               {
                  // A slot without a clip, such as the second slot before any switch, gets no
                  // weight.
                  Mixer.SetInputWeight(slot, 0.0f);
                  continue;
               }

               // Animationsframe festhalten, wenn lockFrame gesetzt ist.
               if (lockFrame != 0 && slot == m_ActiveSlot)
               {
                  // Only the active slot is pinned. For example, lockFrame 105 with firstFrame 100
                  // and a frameLerp of 50 gives 250 ms, which SampleTime maps back to frame 5. A
                  // lockFrame of 0 disables pinning, and the fading slot always keeps running.
                  m_SlotElapsedMs[slot] = (lockFrame - m_SlotData[slot].firstFrame) * Mathf.Abs(m_SlotData[slot].frameLerp);
               }
               else
               {
                  // Speed scales elapsed time; a negative speed counts it down, and SampleTime
                  // treats anything below 0 as frame 0.
                  m_SlotElapsedMs[slot] += deltaMs * m_SlotSpeed[slot];
               }
               m_Slots[slot].SetTime(SampleTime(m_Slots[slot], m_SlotData[slot], m_SlotElapsedMs[slot]));
               Mixer.SetInputWeight(slot, slot == m_ActiveSlot ? blend : 1.0f - blend);
            }
         }

         /// <summary>
         /// Example: 120 ms elapsed at 50 ms per frame with 10 frames is frame 2, so false.
         /// Animations with fewer than 2 frames or no frame time always count as on the first
         /// frame.
         /// </summary>
         private bool IsOnFirstFrame(int slot)
         {
            AnimationData data = m_SlotData[slot];
            int frameLerp = Mathf.Abs(data.frameLerp);
            if (data.numFrames < 2 || frameLerp == 0)
               return true;
            return Mathf.FloorToInt(Mathf.Repeat(m_SlotElapsedMs[slot] / frameLerp, data.numFrames)) == 0;
         }

         /// <summary>
         /// The number is recorded before the clip lookup, so a missing clip returns without
         /// touching the slots and is not looked up again until the number changes.
         /// </summary>
         private void Start(int animation, float speed, AnimationClip[] clips, AnimationTable animations)
         {
            m_CurrentAnimation = animation;
            // Clearing bit 2048 maps a flagged value to the same clip and table entry as the
            // unflagged one.
            int animIndex = animation & ~2048;

            AnimationClip clip = clips[animIndex];
            if (clip == null)
            {
               return;
            }
            
            // Checked before switching: when nothing has played yet, the new clip starts at full
            // weight instead of fading in.
            bool hasActiveSlot = m_Slots[m_ActiveSlot].IsValid();

            m_ActiveSlot = (m_ActiveSlot + 1) % k_SlotCount;

            // The reused slot holds the clip from two switches ago, which is disconnected and
            // destroyed; the previously active clip stays connected as the fade-out source.
            if (m_Slots[m_ActiveSlot].IsValid())
            {
               Mixer.DisconnectInput(m_ActiveSlot);
               m_Slots[m_ActiveSlot].Destroy();
            }

            AnimationClipPlayable slot = AnimationClipPlayable.Create(m_Graph, clip);
            // Speed 0 keeps the graph's clock from moving the clip, so only SetTime in Advance
            // moves it.
            slot.SetSpeed(0);
            m_Graph.Connect(slot, 0, Mixer, m_ActiveSlot);

            m_Slots[m_ActiveSlot] = slot;
            // An index the table does not define yields zeroed data, so SampleTime returns 0 and
            // the clip holds its first pose.
            m_SlotData[m_ActiveSlot] = animations[animIndex];
            m_SlotElapsedMs[m_ActiveSlot] = 0;
            m_SlotSpeed[m_ActiveSlot] = speed;
            // Controlled Blend-ueberblendung, von altem Clip zu neuem
            m_BlendElapsedMs = hasActiveSlot ? 0 : m_BlendTimeMs;
         }

         /// <summary>
         /// Converts elapsed ms to a frame, wraps it for looping data or clamps it for one-shot
         /// data, mirrors it for a negative frameLerp, and scales frame / lastFrame to the clip
         /// length. Example with 10 frames at 50 ms: 275 ms is frame 5.5, which is 5.5 / 9 of the
         /// clip. On a one-shot clip, 600 ms clamps to frame 9, the clip end. Reversed, frame 5.5
         /// becomes 3.5.
         /// </summary>
         private static double SampleTime(AnimationClipPlayable playable, AnimationData data, float elapsedMs)
         {
            int frameLerp = Mathf.Abs(data.frameLerp);
            if (data.numFrames <= 1 || frameLerp == 0)
            {
               return 0.0;
            }

            float frame = Mathf.Max(elapsedMs, 0.0f) / frameLerp;
            float lastFrame = data.numFrames - 1; 
            // Looping frames wrap over numFrames, so values between lastFrame and numFrames exceed
            // 1 before Clamp01 and hold the end pose.
            frame = data.IsLooping ? Mathf.Repeat(frame, data.numFrames) : Mathf.Min(frame, lastFrame);

            if (data.frameLerp < 0)
            {
               frame = lastFrame - Mathf.Min(frame, lastFrame);
            }
            return playable.GetAnimationClip().length * (double)Mathf.Clamp01(frame / lastFrame);            
         }
      }
   }
}
