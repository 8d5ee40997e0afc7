/*
 * A serializable spawn point with a position stored as three floats and a yaw angle.
 */
using System;
using UnityEngine;

namespace Synotia.JediArena.Runtime.DataManagement
{
    /// <summary>Ein Spawn-Punkt mit Position und Blickrichtung.</summary>
    [Serializable]
    public class SpawnPointData
    {
        public float x, y, z;
        public float yaw;
        public Vector3 ToVector3() => new Vector3(x, y, z);
    }
}
