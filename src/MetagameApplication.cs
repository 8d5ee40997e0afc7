/*
 * Concrete application root that ties the metagame model, view and controller together and keeps
 * the latest awakened instance in a static property.
 */
using Synotia.JediArena.Runtime;
using UnityEngine;

namespace Synotia.JediArena.Runtime
{
    public class MetagameApplication : BaseApplication<MetagameModel, MetagameView, MetagameController>
    {
        internal static MetagameApplication Instance { get; private set; }
        protected override void Awake()
        {
            base.Awake();
            Instance = this;
        }
    }
}
