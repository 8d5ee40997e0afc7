/*
 * Caches the UIDocument on its GameObject in Awake, and in OnEnable reads the document's root
 * element but registers no handlers.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace Synotia.JediArena.Runtime
{
    [RequireComponent(typeof(UIDocument))]
    internal class LogoutView : View<MetagameApplication>
    {
        UIDocument m_UIDocument;

        void Awake()
        {
            m_UIDocument = GetComponent<UIDocument>();
        }

        void OnEnable()
        {
            VisualElement root = m_UIDocument.rootVisualElement;
        }
    }
}
