/*
 * Holds a sound's id, source path and clip, stamped with the UTC time of construction. The id must
 * be non-empty and a null path is stored as empty. Code in the same assembly can attach or replace
 * the clip later, and HasClip reports whether one is set.
 */
using System;
using UnityEngine;

namespace Synotia.JediArena.Runtime.SoundManagement
{
    /// <summary>
    /// Represents sound data including name, file path, and audio clip.
    /// </summary>
    public class SoundData
    {
        public string Id { get; }
        public string FilePath { get; }
        public AudioClip Clip { get; internal set; }
        public DateTime LoadedAt { get; }

        public SoundData(string id, string filePath, AudioClip clip)
        {
            if (string.IsNullOrEmpty(id))
            {
                throw new ArgumentException("Id cannot be empty", nameof(id));
            }
            Id = id;
            FilePath = filePath ?? string.Empty;
            Clip = clip;
            LoadedAt = DateTime.UtcNow;
        }

        public bool IsValid()
        {
            return !string.IsNullOrEmpty(Id);
        }

        public bool HasClip()
        {
            return Clip != null;
        }
    }
}
