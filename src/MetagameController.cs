/*
 * Registers for MatchEnteredEvent in Awake and removes the listener in OnDestroy. When a match is
 * entered it deactivates every direct child of the application's view.
 */
using UnityEngine;

namespace Synotia.JediArena.Runtime
{
    public class MetagameController : Controller<MetagameApplication>
    {
        void Awake()
        {
            AddListener<MatchEnteredEvent>(OnMatchEntered);
        }
        void OnDestroy()
        {
            RemoveListeners();
        }

        internal override void RemoveListeners()
        {
            RemoveListener<MatchEnteredEvent>(OnMatchEntered);
        }

        void OnMatchEntered(MatchEnteredEvent evt)
        {
            DisableViewsAndListeners();
        }

        void DisableViewsAndListeners()
        {
            // Only direct children are switched off, and their descendants become inactive in the
            // hierarchy along with them.
            for (int i = 0; i < App.View.transform.childCount; i++)
            {
                App.View.transform.GetChild(i).gameObject.SetActive(false);
            }
        }
    }
}
