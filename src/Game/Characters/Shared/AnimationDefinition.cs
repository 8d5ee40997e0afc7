/*
 * Turns rows of animation data into per-frame timing values and stores them in a fixed 1090-entry
 * table indexed by the Jk2Anim value parsed from each row's name. CharacterTables builds that
 * table once from a CharacterDataLoader, together with the saber move table and a weapon table
 * read from a JSON file under streaming assets. A row whose name does not parse aborts
 * construction. Indices that no row names keep a zeroed entry, which IsDefined reports as false.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Synotia.JediArena.Runtime.ApplicationLifecycle;
using Synotia.JediArena.Runtime.CharacterManagement;
using Synotia.JediArena.Runtime.DataManagement;
using UnityEngine;

namespace Synotia.JediArena.Runtime.Game.Characters.Shared
{
   // Eine Zeile aus animation_definitions:
   // firstFrame, numFrames, loopFrames, framesPerSecond
   public readonly struct AnimationData
   {
      public readonly int firstFrame; // First animation frame of animation
      public readonly int numFrames; // Amount of animation frames in sequence
      public readonly int loopFrames; // Loop frame of animation
      // Milliseconds per frame
      // < 0 = Backwards; > 0 = Forwards
      public readonly int frameLerp; 
      public readonly int initialLerp; // How fast will the anim START

      /// <summary>
      /// A framesPerSecond of 0 is treated as 1, giving 1000 ms per frame. The sign of the rate
      /// only decides the sign of frameLerp, and the magnitude is rounded up either way: 30 gives
      /// 34 and -30 gives -34, while initialLerp is 34 for both.
      /// </summary>
      public AnimationData(int firstFrame, int numFrames, int loopFrames, int framesPerSecond)
      {
         int fps = framesPerSecond == 0 ? 1 : framesPerSecond;
         this.firstFrame = firstFrame;
         this.numFrames = numFrames;
         this.loopFrames = loopFrames;
         frameLerp = fps < 0 ? Mathf.FloorToInt(1000 / (float)fps) : Mathf.CeilToInt(1000 / (float)fps);
         initialLerp = Mathf.CeilToInt(1000 / (float)Mathf.Abs(fps));
      }

      /// <summary>
      /// Uses the magnitude, so reversed animations last as long as forward ones: 10 frames at 30
      /// fps give 10 * 34 = 340 ms.
      /// </summary>
      public int DurationMs => numFrames * Mathf.Abs(frameLerp);

      /// <summary>
      /// Any negative loopFrames value marks a one-shot animation.
      /// </summary>
      public bool IsLooping => loopFrames >= 0;
   }

   // Laufzeittabelle aus Data/JK2_Animations.json - Enum == Index.
   // Nicht definierte Indizes bleiben auf dem Initialisierer-Default.
   public sealed class AnimationTable
   {
      private readonly AnimationData[] m_Animations = new AnimationData[1090];
      private readonly bool[] m_IsDefined = new bool[1090];

      public AnimationTable(IEnumerable<AnimationDefinition> definitions)
      {
         foreach (AnimationDefinition col in definitions)
         {
            // The enum value is the array index, so a later row with the same name overwrites an
            // earlier one.
            if (!Enum.TryParse(col.name, out Jk2Anim anim))
            {
               throw new ArgumentException("Unbekannte Animation in JK2_Animations.json: '" + col.name + "'");
            }
            m_Animations[(int)anim] = new AnimationData(col.firstFrame, col.numFrames, col.loopFrames, col.framesPerSecond);
            m_IsDefined[(int)anim] = true;
         }
      }

      public AnimationData this[Jk2Anim anim] => m_Animations[(int)anim];

      public AnimationData this[int animIndex] => m_Animations[animIndex];

      public bool IsDefined(Jk2Anim anim) => m_IsDefined[(int)anim];

      public int GetDurationMs(Jk2Anim anim) => m_Animations[(int)anim].DurationMs;
   }

   // Alle datengetriebenen Tabellen, die der geteilte Character-Kern braucht, einmalig
   // gebaut.
   public sealed class CharacterTables
   {
      private const string k_WeaponsPath = "Data/JK2_Weapons.json";
      public AnimationTable Animations { get; }
      public SaberMoveTable SaberMoves { get; }
      public WeaponDataTable Weapons { get; }

      public CharacterTables(CharacterDataLoader characterData)
      {
         // Animations are built before the weapon file is checked, but a missing file still throws
         // out of the constructor, so no instance exists in that case.
         Animations = new AnimationTable(characterData.Animations);
         SaberMoves = new SaberMoveTable(characterData.SaberMoves);
         // JK2_Weapons.json wird mit Tools/generate_jk2_weapons.py erzeugt.
         string path = Path.Combine(Application.streamingAssetsPath, k_WeaponsPath);
         if (!File.Exists(path))
         {
            throw new FileNotFoundException("[CharacterTables] Data/JK2_Weapons.json fehlt - mit Tools/generate_jk2_weapons.py erzeugen.", path);
         }
         Weapons = WeaponDataTable.FromJson(File.ReadAllText(path));
      }
   }
}
