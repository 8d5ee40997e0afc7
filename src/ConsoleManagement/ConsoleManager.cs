/*
 * Keeps the console application object alive across scene loads and exposes the most recently
 * awakened one through the static Instance property.
 */
using UnityEngine;

namespace Synotia.JediArena.Runtime.ConsoleManagement
{
    public class ConsoleManager : BaseApplication<ConsoleModel, ConsoleView, ConsoleController>
    {
        internal static ConsoleManager Instance { get; private set; }
        
        protected override void Awake()
        {
            base.Awake();
            DontDestroyOnLoad(gameObject);
            Instance = this;
        }
    }
}
