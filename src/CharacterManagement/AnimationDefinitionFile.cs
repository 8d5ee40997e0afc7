using System;

namespace Synotia.JediArena.Runtime.CharacterManagement
{
    /// <summary>
    /// Root object of JK2_Animations.json.
    /// </summary>
    [Serializable]
    public class AnimationDefinitionFile
    {
        public AnimationDefinition[] animations;
    }
}
