using System;
using Landfall.TABS;
using UnityEngine;
using UnityEngine.UI;
using TabsTmp = TMPro;

namespace RoguelikeMode.Roguelike.UI
{
    /// <summary>
    /// Base for every mod screen (Play tab, options, credits). Hides the
    /// vanilla menu while alive and closes on the back input.
    /// </summary>
    public abstract class OverlayScreen : MonoBehaviour
    {
        public Action OnBack;
        protected virtual void Awake()
        {
            MenuVisibility.OnOverlayOpened();
        }

        /// <summary>
        /// Subclasses undo process-wide side effects here. Runs from OnDestroy.
        /// </summary>
        protected virtual void OnDestroyOverlay() { }

        private void OnDestroy()
        {
            OnDestroyOverlay();
            MenuVisibility.OnOverlayClosed();
        }

        private void OnApplicationFocus(bool focus)
        {
            // Drop cached preview values when focus returns.
            if (focus) PreviewRig.InvalidateAll();
        }

        protected virtual void Update()
        {
            var tabsInput = Landfall.TABS_Input.PlayerActions.Instance;
            if (tabsInput != null && tabsInput.m_back.WasPressed)
            {
                if (OnBack != null) OnBack();
                else Close();
            }
        }

        public void Close()
        {
            Destroy(gameObject);
        }
    }
}
