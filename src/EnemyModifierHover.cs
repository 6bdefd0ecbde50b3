/*
 * Each frame during placement, Tick picks the enemy with modifiers under the pointer and passes it
 * to EnemyModifierTooltip.Show, and AnchorRect gives the panel a screen box over that enemy. A
 * target outlives the pointer by a short grace period, and a pointer resting on the panel keeps
 * it, so the user can move from the unit onto the panel. The box's offset and size are measured
 * once per tag and then follow the tag's position. The corner buffer and the other fields are
 * static, so these calls must all stay on Unity's main thread.
 */
using Landfall.TABS;
using Landfall.TABS.GameMode;
using Landfall.TABS.GameState;
using RoguelikeMode.Roguelike.UI;
using UnityEngine;
using UnityEngine.EventSystems;

namespace RoguelikeMode.Roguelike
{
    /// <summary>
    /// Hit-testing behind the enemy-modifier hover: the one place that decides
    /// whether the game's hovered object or the panel's own rect provides the
    /// target, and the screen-space box the panel paints over.
    /// </summary>
    public static class EnemyModifierHover
    {
        /// <summary>
        /// Example: at 60 frames per second (dt ≈ 0.016), a target is dropped on the seventh frame
        /// without hover.
        /// </summary>
        const float GraceSeconds = 0.1f;

        static EnemyModifierTag target;
        static float grace;
        static EnemyModifierTag anchorTag;
        static Vector3 anchorOffset;
        static Vector3 anchorSize;
        /// <summary>
        /// Re-fetched from Camera.main whenever the cached camera is destroyed or disabled.
        /// </summary>
        static Camera mainCamera;
        /// <summary>
        /// Scratch buffer reused by every Project call to avoid allocating.
        /// </summary>
        static readonly Vector3[] corners = new Vector3[8];

        public static EnemyModifierTag Target { get { return target; } }

        static Camera MainCamera()
        {
            if (mainCamera == null || !mainCamera.isActiveAndEnabled)
            {
                mainCamera = Camera.main;
            }
            return mainCamera;
        }

        /// <summary>
        /// Recomputes the target for this frame and hands it to the panel.
        /// </summary>
        public static void Tick(float dt)
        {
            // Outside the placement phase of an active battle, or in free look or with a menu
            // open, the target and anchor are cleared and the panel is hidden.
            Camera cam = InPlacement() && !Suppressed() ? MainCamera() : null;
            if (cam == null)
            {
                target = null;
                anchorTag = null;
                EnemyModifierTooltip.Show(null);
                return;
            }

            // Drop a target that died, was destroyed or lost its modifiers.
            if (target != null && !Alive(target))
            {
                target = null;
            }

            Vector2 mouse = Input.mousePosition;
            // While other UI holds the pointer nothing is hovered, so the
            // grace runs down and the target is dropped.
            bool onPanel = Input.mousePresent && EnemyModifierTooltip.ContainsScreenPoint(mouse);
            // Tested only when the pointer isn't on the panel, so the panel's own rect doesn't
            // count as other UI.
            bool overUi = !onPanel && EventSystem.current != null
                && EventSystem.current.IsPointerOverGameObject();
            // The game is asked for a hovered unit only when a mouse is present and no UI lies
            // under it.
            GameObject hovered = Input.mousePresent && !onPanel && !overUi ? GameHovered() : null;

            // With a target set, resting on the panel refreshes the grace so the target stays.
            if (onPanel && target != null)
            {
                grace = GraceSeconds;
            }
            else if (hovered != null)
            {
                EnemyModifierTag tag = hovered.GetComponent<EnemyModifierTag>();
                // Hovering a unit without a live tag clears the target at once, with no grace.
                target = Alive(tag) ? tag : null;
                grace = GraceSeconds;
            }
            else if (target != null)
            {
                // Grace only runs down on frames where nothing is hovered.
                grace -= dt;
                if (grace <= 0f)
                {
                    target = null;
                }
            }

            // Clearing the anchor makes AnchorRect measure afresh when a tag becomes the target
            // again.
            if (target == null)
            {
                anchorTag = null;
            }
            EnemyModifierTooltip.Show(target);
        }

        /// <summary>
        /// Screen-space box behind <paramref name="tag"/>, or false while it is
        /// off screen. The box's offset and size are measured once per tag and
        /// then follow its position.
        /// </summary>
        public static bool AnchorRect(EnemyModifierTag tag, out Rect rect)
        {
            // The rect is left zeroed whenever false is returned.
            rect = new Rect();
            float depth;
            Camera cam = MainCamera();
            if (cam == null || tag == null)
            {
                return false;
            }

            Vector3 position = tag.transform.position;
            // A new tag is measured from its renderers; later calls add the stored offset to its
            // current position, so the box follows the unit but does not resize as the pose
            // changes.
            if (tag != anchorTag)
            {
                Bounds bounds;
                // With no visible mesh renderer the anchor stays unset and the measurement is
                // retried on the next call.
                if (!WorldBounds(tag, out bounds))
                {
                    return false;
                }
                // Measure the offset and size once per tag.
                anchorTag = tag;
                anchorOffset = bounds.center - position;
                anchorSize = bounds.size;
            }

            // Fails when any corner of the box is behind the camera.
            if (!Project(new Bounds(position + anchorOffset, anchorSize), cam, out rect, out depth))
            {
                rect = new Rect();
                return false;
            }
            return true;
        }

        static bool InPlacement()
        {
            if (!RoguelikeState.BattleActive)
            {
                return false;
            }
            GameStateManager manager = ServiceLocator.GetService<GameStateManager>();
            return manager != null && manager.GameState == GameState.PlacementState;
        }

        static bool Suppressed()
        {
            GameModeService service = ServiceLocator.GetService<GameModeService>();
            BaseGameMode mode = service != null ? service.CurrentGameMode : null;
            return mode != null && (mode.IsInFreeLook || mode.IsMenuOpen());
        }

        /// <summary>
        /// Live means a tag with a unit, the tag active and enabled, a unit not marked dead
        /// (missing data counts as alive), and at least one modifier id.
        /// </summary>
        static bool Alive(EnemyModifierTag tag)
        {
            Unit unit = tag != null ? tag.Unit : null;
            if (unit != null && tag.isActiveAndEnabled)
            {
                if (unit.data == null || !unit.data.Dead)
                {
                    return tag.Ids.Count > 0;
                }
            }
            return false;
        }

        /// <summary>
        /// The unit the game mode's brush reports under the pointer; null without a game mode or
        /// brush.
        /// </summary>
        static GameObject GameHovered()
        {
            GameModeService service = ServiceLocator.GetService<GameModeService>();
            BaseGameMode mode = service != null ? service.CurrentGameMode : null;
            if (mode == null || mode.Brush == null)
            {
                return null;
            }
            return mode.Brush.HoveredUnit;
        }

        /// <summary>
        /// Union of the bounds of enabled, active mesh and skinned mesh renderers; other renderer
        /// types are ignored. Returns false when none qualify.
        /// </summary>
        static bool WorldBounds(EnemyModifierTag tag, out Bounds bounds)
        {
            bool found = false;
            bounds = new Bounds();
            foreach (Renderer renderer in tag.Renderers)
            {
                if (renderer == null || !renderer.enabled || !renderer.gameObject.activeInHierarchy)
                {
                    continue;
                }
                if (!(renderer is SkinnedMeshRenderer) && !(renderer is MeshRenderer))
                {
                    continue;
                }
                if (!found)
                {
                    bounds = renderer.bounds;
                    found = true;
                }
                else
                {
                    bounds.Encapsulate(renderer.bounds);
                }
            }
            return found;
        }

        static bool Project(Bounds bounds, Camera cam, out Rect rect, out float depth)
        {
            rect = new Rect();
            depth = 0f;
            Vector3 min = bounds.min;
            Vector3 max = bounds.max;
            // Bits 0, 1 and 2 of i pick max over min for x, y and z; e.g. i = 5 (binary 101) gives
            // (max.x, min.y, max.z).
            for (int i = 0; i < 8; i++)
            {
                corners[i] = new Vector3(
                    (i & 1) == 0 ? min.x : max.x,
                    (i & 2) == 0 ? min.y : max.y,
                    (i & 4) == 0 ? min.z : max.z);
            }

            Vector2 low = new Vector2(float.MaxValue, float.MaxValue);
            Vector2 high = new Vector2(float.MinValue, float.MinValue);
            for (int i = 0; i < 8; i++)
            {
                Vector3 screen = cam.WorldToScreenPoint(corners[i]);
                // A corner with z ≤ 0 is at or behind the camera, where the projection flips, so
                // the whole box is rejected.
                if (screen.z <= 0f)
                {
                    return false;
                }
                low = Vector2.Min(low, screen);
                high = Vector2.Max(high, screen);
            }
            // Screen pixels in Unity's convention, with the origin at the bottom left.
            rect = Rect.MinMaxRect(low.x, low.y, high.x, high.y);
            depth = cam.WorldToScreenPoint(bounds.center).z;
            return true;
        }
    }
}
