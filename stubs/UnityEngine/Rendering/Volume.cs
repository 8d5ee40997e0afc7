// Stand-in for the Unity engine: post-processing volumes, profiles and their components as plain holders; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine.Rendering
{
    public class Volume : MonoBehaviour
    {
        public bool isGlobal = true;
        public float priority;
        public VolumeProfile sharedProfile;
    }

    public class VolumeProfile : ScriptableObject
    {
        public List<VolumeComponent> components = new List<VolumeComponent>();

        /// <summary>Adds a new component of that type (one per type), its parameters overridden or not.</summary>
        public T Add<T>(bool overrides = false) where T : VolumeComponent
        {
            if (components.Exists(c => c is T))
                throw new InvalidOperationException("Component already exists in the volume");
            var component = CreateInstance<T>();
            component.SetAllOverridesTo(overrides);
            components.Add(component);
            return component;
        }
    }

    public class VolumeComponent : ScriptableObject
    {
        public bool active = true;

        public void SetAllOverridesTo(bool state)
        {
            foreach (var f in GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                if (f.GetValue(this) is VolumeParameter p)
                    p.overrideState = state;
        }
    }

    public abstract class VolumeParameter
    {
        public bool overrideState;
    }

    public class VolumeParameter<T> : VolumeParameter
    {
        public T value;

        public VolumeParameter(T value = default) { this.value = value; }

        public void Override(T x)
        {
            overrideState = true;
            value = x;
        }
    }
}
