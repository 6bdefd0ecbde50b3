/*
 * Shared base for views that show a 3D card preview rig. It tracks real and simulated pointer
 * hover, forwards label, shadow and rendering calls to the rig, and owns a centered overlay label.
 * Each Update turns the hover state into edge events for subclasses and HoverChanged listeners,
 * then calls Animate with a frame-rate-independent blend factor. Subclasses supply setup cleanup,
 * label placement, and pointer-leave and right-click handling; the forwarding calls do nothing
 * while rig is null.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace RoguelikeMode.Roguelike.UI
{
    public abstract class RigViewBase : MonoBehaviour,
        IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler, ICardView
    {
        /// <summary>
        /// Raised only from Update, when the combined hover state changes and the view is not
        /// animation-owned, never from the pointer callbacks.
        /// </summary>
        public event Action<bool> HoverChanged;

        public bool IsHovered => hovered || simulatedHover;
        public virtual bool IsMilestone => false;
        // Tints the milestone trophies.
        public virtual UnityEngine.Color MilestoneTint => UnityEngine.Color.white;
        public virtual bool IsKeyhole => false;

        public Vector2 VisibleCardSize => rig == null ? Vector2.zero : rig.VisibleSize;
        public Rect FullRect => rig == null ? new Rect() : rig.FullRect;
        public RectTransform HitArea => rig == null ? null : rig.HitArea;
        public bool IsRendering => rig != null && rig.IsRendering;

        // While set, hover edges are suppressed and OnAnimationOwned runs each frame.
        public bool AnimationOwned { get; set; }

        // Faction card back; views of other shapes override.
        public abstract Sprite FactionSprite { get; }

        // Tears down what a failed TrySetup left behind.
        protected abstract void Cleanup();

        /// <summary>
        /// Returns true if build finishes. On any exception it logs the message and stack, calls
        /// Cleanup and returns false. fallback is appended right after the closing parenthesis, so
        /// it carries its own leading text. Cleanup also runs from OnDestroy, so it must handle
        /// running again after a failed setup.
        /// </summary>
        protected bool TrySetup(Action build, string kind, string fallback)
        {
            try
            {
                build();
                return true;
            }
            catch (Exception ex)
            {
                Log.Warn("3D " + kind + " setup failed (" + ex.Message + ")" + fallback + ".\n" + ex.StackTrace);
                Cleanup();
                return false;
            }
        }

        protected void RaiseHoverChanged(bool on)
        {
            if (HoverChanged != null) HoverChanged(on);
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            hovered = true;
            // Play the button hover sound here.
            PreviewRig.PlayHoverSound();
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            // OnPointerLeft runs right away, while the hover edge itself is handled on the next
            // Update.
            hovered = false;
            OnPointerLeft();
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Right)
                OnRightClick();
        }

        protected abstract void OnPointerLeft();
        protected abstract void OnRightClick();

        public virtual void SimulateHover(bool on) { simulatedHover = on; }
        public virtual void SetMilestoneHover(bool on) { }
        public void SetLabelsShown(bool on) { if (rig != null) rig.SetLabelsShown(on); }

        public void HideWithShadow() { if (rig != null) rig.HideWithShadow(); }
        public void SyncShadow() { if (rig != null) rig.SyncShadow(); }
        public void SetRendering(bool on) { if (rig != null) rig.SetRendering(on); }

        public void SetSilhouette(bool on) { silhouetteOn = on; }

        // Centered label on the card overlay, created on first use.
        public void SetCenterLabel(string text, Sprite icon, Color color, Color iconColor)
        {
            centerColor = color;
            centerIconColor = iconColor;
            // The label is created once with alpha 0, so it stays hidden until SetCenterLabelAlpha
            // fades it in. Later calls only change the text and ignore the icon argument. With no
            // rig, or when CenterLabelBox returns false, nothing is created and
            // OnCenterLabelChanged is skipped.
            if (centerText == null)
            {
                if (rig == null || !CenterLabelBox(out Vector3 localCenter, out float width, out float height)) return;
                // Font size is height * 10 * 0.62, so a box 0.5 high gives 3.1.
                centerText = rig.AddCenteredLabel(rig.Overlay, "CenterLabel", text, icon,
                    new Color(color.r, color.g, color.b, 0f), localCenter, width, height,
                    height * 10f * 0.62f, out centerIcon);
            }
            else if (centerText.text != text)
            {
                centerText.text = text;
            }
            OnCenterLabelChanged();
        }

        protected abstract bool CenterLabelBox(out Vector3 center, out float width, out float height);
        protected abstract void OnCenterLabelChanged();

        // Fades the centered label and its icon by t of their set alpha.
        protected void SetCenterLabelAlpha(float t)
        {
            // t scales the stored alpha: a color alpha of 0.8 with t 0.5 gives 0.4.
            float alpha = centerColor.a * t;
            if (centerText != null)
                centerText.color = new Color(centerColor.r, centerColor.g, centerColor.b, alpha);
            if (centerIcon != null)
                centerIcon.color = new Color(centerIconColor.r, centerIconColor.g, centerIconColor.b, alpha);
        }

        protected Color centerColor = Color.white;
        protected bool hovered;
        protected bool simulatedHover;
        protected PreviewRig rig;
        protected const float SilhouetteSec = 0.25f;
        protected const float ShopSilhouetteOpacity = 0.75f;
        protected bool silhouetteOn;
        protected TextMeshPro centerText;
        protected SpriteRenderer centerIcon;
        protected Color centerIconColor = Color.white;

        protected const float CenterLabelWidthFrac = 0.9f;
        protected bool wasHovered;

        protected abstract void OnHoverEdge(bool isHovered);
        protected virtual void OnHoverHeld() { }
        protected virtual void OnAnimationOwned() { }

        protected void Update()
        {
            if (rig == null || rig.AnimPivot == null) return;
            float dt = Time.unscaledDeltaTime;
            // Exponential smoothing factor. At 60 fps dt is about 0.0167, which gives k about
            // 0.154, and the approach per second stays the same at any frame rate.
            float k = 1f - Mathf.Exp(-10f * dt);

            bool isHovered = hovered || simulatedHover;
            // wasHovered is left untouched while owned, so when ownership ends an edge fires if
            // the hover state changed in the meantime.
            if (AnimationOwned)
            {
                isHovered = false;
                OnAnimationOwned();
            }
            else if (isHovered != wasHovered)
            {
                wasHovered = isHovered;
                OnHoverEdge(isHovered);
                RaiseHoverChanged(isHovered);
            }
            else if (isHovered)
            {
                OnHoverHeld();
            }

            Animate(dt, k, isHovered);
        }

        protected abstract void Animate(float dt, float k, bool isHovered);

        protected void OnDestroy()
        {
            Cleanup();
        }
    }
}
