/*
 * Hands out regions of shared render atlases so many card and unit previews can share one camera
 * per page instead of each owning one. TryAcquire reuses a free tile on a live page with the same
 * tile size, MSAA and world scale, and otherwise builds a page with the lowest unused index. A
 * stage failure is logged once, and the method returns null so callers keep their own cameras. A
 * StageTile holds its place and atlas rect, marks its page's table dirty only when a display
 * setting actually changes, and gives itself back to the page exactly once through Release.
 * RefreshResult and RefreshDescriptor are plain data holders, and the descriptor carries two
 * delegates for checking and performing a refresh.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RoguelikeMode.Roguelike.UI
{
    public class RefreshResult
    {
        public CardChoice[] Cards;
        public ShopOffer[] Offers;
        public int Money;
        public int NextCost;
        public int NextFree;
        public bool NextEnabled;
    }

    public class RefreshDescriptor
    {
        public int Cost;
        public int Free;
        public bool Enabled;
        public Func<bool> CanRefreshNow;
        public Func<RefreshResult> OnRefresh;
    }

    /// <summary>
    /// A region of cells on the shared rig stage renders one card or unit - one
    /// camera per page instead of one per view.
    /// </summary>
    public static class RigStage
    {
        /// <summary>
        /// Six columns by four rows gives the 24 of MaxTiles.
        /// </summary>
        public const int Cols = 6;
        public const int Rows = 4;
        public const int MaxTiles = 24;

        public const int GutterPx = 8;

        public const int FirstPageRow = 3;

        /// <summary>
        /// This static list outlives any single screen. Destroyed pages compare equal to null and
        /// are pruned on each TryAcquire.
        /// </summary>
        static readonly List<StagePage> pages = new List<StagePage>();
        /// <summary>
        /// Ensures only the first failure is logged. Later failures return null silently.
        /// </summary>
        static bool warnedFailure;

        /// <summary>A free tile on a page of the same shape, or a new page. Null when the stage can't be built.</summary>
        public static StageTile TryAcquire(int tileW, int tileH, int msaa, float worldPerPx)
        {
            // Without the atlas material no page can be built, so the method returns null without
            // logging anything.
            if (CardAssets.RtOutlineAtlasMaterial == null) return null;
            pages.RemoveAll(p => p == null);
            foreach (var page in pages)
                if (page.Matches(tileW, tileH, msaa, worldPerPx))
                {
                    var hit = page.Take();
                    if (hit != null) return hit;
                }
            try
            {
                // An exception while building the page is caught below. The new page is added only
                // after Create succeeds.
                var page = StagePage.Create(FreePageIndex(), tileW, tileH, msaa, worldPerPx);
                pages.Add(page);
                return page.Take();
            }
            catch (Exception e)
            {
                if (!warnedFailure)
                {
                    warnedFailure = true;
                    Log.Warn("Rig stage unavailable (" + e.Message + "); views keep their own cameras.");
                }
                return null;
            }
        }

        /// <remarks>The lowest index no live page owns.</remarks>
        static int FreePageIndex()
        {
            // Returns the lowest index no page holds. For example, with pages 0 and 2 it returns
            // 1. The loop always ends because the page list is finite.
            for (int i = 0; ; i++)
            {
                bool owned = false;
                foreach (var page in pages)
                    if (page != null && page.Index == i) owned = true;
                if (!owned) return i;
            }
        }

        /// <summary>Invalidates every live page.</summary>
        public static void InvalidateAll()
        {
            // Every live page receives the same half-second value for holdSec.
            foreach (var page in pages)
                if (page != null) page.Invalidate(0.5f);
        }

        /// <summary>Frees pages whose last view went away.</summary>
        public static void TrimEmpty()
        {
            // Unity's Destroy takes effect only at the end of the frame, so a page destroyed here
            // may not compare equal to null yet. RemoveAll therefore also checks LiveTiles to drop
            // the page in this same call.
            foreach (var page in pages)
                if (page != null && page.LiveTiles == 0) UnityEngine.Object.Destroy(page.gameObject);
            pages.RemoveAll(p => p == null || p.LiveTiles == 0);
        }
    }

    /// <summary>One view's region of a rig-stage atlas.</summary>
    public sealed class StageTile
    {
        public readonly StagePage Page;

        public readonly int Index;
        public readonly Vector3 Center;

        /// <summary>Set once at acquire.</summary>
        public readonly Rect UvRect;

        /// <summary>
        /// A new tile starts with the stroke on in PreviewRig's idle outline colour, a black tint
        /// at zero amount, and no corner radius.
        /// </summary>
        UnityEngine.Color strokeColor = PreviewRig.OutlineIdleColor;
        bool stroke = true;
        float radiusPx;
        UnityEngine.Color tintColor = UnityEngine.Color.black;
        float tintAmount;
        bool suspended;

        public UnityEngine.Color StrokeColor
        {
            get => strokeColor;
            // Every setter calls Touch only when the value really changes, so assigning the same
            // value every frame never dirties the page table. Float and colour values compare
            // exactly.
            set { if (strokeColor != value) { strokeColor = value; Touch(); } }
        }

        public float RadiusPx
        {
            get => radiusPx;
            set { if (radiusPx != value) { radiusPx = value; Touch(); } }
        }

        public bool Stroke
        {
            get => stroke;
            set { if (stroke != value) { stroke = value; Touch(); } }
        }

        public float TintAmount
        {
            get => tintAmount;
            set { if (tintAmount != value) { tintAmount = value; Touch(); } }
        }

        public UnityEngine.Color TintColor
        {
            get => tintColor;
            set { if (tintColor != value) { tintColor = value; Touch(); } }
        }

        /// <summary>A suspended tile is not rendered but keeps its place.</summary>
        public bool Suspended
        {
            get => suspended;
            set { if (suspended != value) { suspended = value; Touch(); } }
        }

        /// <summary>
        /// Tiles without a page simply ignore changes.
        /// </summary>
        void Touch()
        {
            if (Page != null) Page.MarkTableDirty();
        }

        public bool Released { get; private set; }

        public StageTile(StagePage page, int index, Vector3 center, Rect uvRect)
        {
            Page = page;
            Index = index;
            Center = center;
            UvRect = uvRect;
        }

        public RenderTexture Atlas => Page != null ? Page.Atlas : null;

        /// <summary>
        /// A tile draws only while it is unreleased, not suspended, and on a page whose camera is
        /// on.
        /// </summary>
        public bool IsRendering => !Released && !Suspended && Page != null && Page.CameraOn;

        /// <summary>Safe after release.</summary>
        public void Invalidate(float holdSec)
        {
            // After release, or without a page, this call does nothing.
            if (!Released && Page != null) Page.Invalidate(holdSec);
        }

        public void Release()
        {
            // The guard makes Release idempotent, so the page is told about each tile only once.
            if (Released) return;
            Released = true;
            if (Page != null) Page.Release(this);
        }
    }
}
