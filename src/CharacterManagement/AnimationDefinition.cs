using System;

namespace Synotia.JediArena.Runtime.CharacterManagement
{
    /// <summary>
    /// One row of JK2_Animations.json; name is a Jk2Anim member name.
    /// </summary>
    [Serializable]
    public class AnimationDefinition
    {
        public string name;
        public int firstFrame;
        public int numFrames;
        /// <summary>
        /// Negative means the animation does not loop.
        /// </summary>
        public int loopFrames;
        /// <summary>
        /// Negative plays the frames backwards.
        /// </summary>
        public int framesPerSecond;
    }
}
