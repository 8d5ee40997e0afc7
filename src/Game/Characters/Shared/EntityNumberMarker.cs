using UnityEngine;

namespace Synotia.JediArena.Runtime.Game.Characters.Shared
{
   // Traegt die Entity-Nummer an einem GameObject.
   public sealed class EntityNumberMarker: MonoBehaviour
   {
      /// <summary>
      /// Until an owner assigns a number, the marker reports 1023 rather than 0.
      /// </summary>
      public int EntityNumber { get; set; } = 1023; // ENTITYNUM_NONE
   }
}
