/* Stand-in for the engine: Transform (hierarchy, local and world placement) and RectTransform (anchors, pivot,
   offsets and the rect worked out from them and the parent's rect). */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{

    public class Transform : Component, IEnumerable
    {
        [NonSerialized] internal Transform parentTr;
        [NonSerialized] internal List<Transform> children = new List<Transform>();
        internal Vector3 localPos;
        internal Quaternion localRot = Quaternion.identity;
        internal Vector3 localScl = Vector3.one;

        public virtual Vector3 localPosition { get => localPos; set => localPos = value; }
        public Quaternion localRotation { get => localRot; set => localRot = value; }
        public Vector3 localScale { get => localScl; set => localScl = value; }
        public Transform parent { get => parentTr; set => SetParent(value, true); }
        public Transform root { get { var t = this; while (t.parentTr != null) t = t.parentTr; return t; } }
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                var m = Matrix4x4.TRS(localPosition, localRot, localScl);
                return parentTr == null ? m : parentTr.localToWorldMatrix * m;
            }
        }
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
        public Vector3 position
        {
            get => parentTr == null ? localPosition : parentTr.localToWorldMatrix.MultiplyPoint3x4(localPosition);
            set => localPosition = parentTr == null ? value : parentTr.worldToLocalMatrix.MultiplyPoint3x4(value);
        }
        public Quaternion rotation
        {
            get => parentTr == null ? localRot : parentTr.rotation * localRot;
            set => localRot = parentTr == null ? value : Quaternion.Inverse(parentTr.rotation) * value;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 lossyScale => parentTr == null ? localScl : Vector3.Scale(parentTr.lossyScale, localScl);
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }
        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }
        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);
        public void LookAt(Transform target) => LookAt(target.position, Vector3.up);
        public void LookAt(Vector3 worldPosition) => LookAt(worldPosition, Vector3.up);
        public void LookAt(Vector3 worldPosition, Vector3 worldUp) { var d = worldPosition - position; if (d != Vector3.zero) rotation = Quaternion.LookRotation(d, worldUp); }

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == parentTr) return;
            for (var t = p; t != null; t = t.parentTr) if (t == this) { Debug.LogError("SetParent would make a transform its own ancestor."); return; }
            bool wasActive = go.activeInHierarchy;
            Vector3 pos = position, scale = lossyScale; Quaternion rot = rotation;
            var oldScene = root.gameObject.sceneData;
            parentTr?.children.Remove(this);
            parentTr = p;
            if (p != null) p.children.Add(this); else go.sceneData = oldScene;
            if (worldPositionStays)
            {
                position = pos; rotation = rot;
                var ps = p != null ? p.lossyScale : Vector3.one;
                localScl = new Vector3(ps.x != 0f ? scale.x / ps.x : 0f, ps.y != 0f ? scale.y / ps.y : 0f, ps.z != 0f ? scale.z / ps.z : 0f);
            }
            if (wasActive && !go.activeInHierarchy) go.DeactivateTree();
            else if (!wasActive && go.activeInHierarchy) go.ActivateTree();
        }
        internal void Link(Transform p) { parentTr = p; p.children.Add(this); }

        public Transform Find(string path)
        {
            Transform t = this;
            foreach (var part in path.Split('/'))
            {
                t = part == "" ? t : t.children.FirstOrDefault(c => c.name == part);
                if (t == null) return null;
            }
            return t;
        }
        public bool IsChildOf(Transform p) { for (var t = this; t != null; t = t.parentTr) if (t == p) return true; return false; }
        /// <summary>
        /// A root gives 0 in this stub. Unity gives its place among its scene's root objects.
        /// </summary>
        public int GetSiblingIndex() => parentTr != null ? parentTr.children.IndexOf(this) : 0;
        public void SetSiblingIndex(int index)
        {
            // A root is left where it is here. Unity reorders it among its scene's root objects.
            if (parentTr == null) return;
            var list = parentTr.children; list.Remove(this);
            list.Insert(Mathf.Clamp(index, 0, list.Count), this);
        }
        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        internal virtual void CopyLocal(Transform src) { localPos = src.localPos; localRot = src.localRot; localScl = src.localScl; }
        // Puts another transform in this one's place (a GameObject that gets a RectTransform).
        internal void ReplaceWith(Transform nt)
        {
            nt.localPos = localPos; nt.localRot = localRot; nt.localScl = localScl;
            nt.gameObject = go; go.tr = nt; go.components[go.components.IndexOf(this)] = nt;
            nt.parentTr = parentTr;
            if (parentTr != null) parentTr.children[parentTr.children.IndexOf(this)] = nt;
            nt.children = children; foreach (var c in children) c.parentTr = nt;
            children = new List<Transform>(); parentTr = null; destroyed = true;
        }
    }

    public sealed class RectTransform : Transform
    {
        public enum Edge { Left, Right, Top, Bottom }
        Vector2 anchorMinV = new Vector2(0.5f, 0.5f), anchorMaxV = new Vector2(0.5f, 0.5f), pivotV = new Vector2(0.5f, 0.5f);
        Vector2 anchoredPos, size = new Vector2(100f, 100f);

        public Vector2 anchorMin { get => anchorMinV; set => anchorMinV = value; }
        public Vector2 anchorMax { get => anchorMaxV; set => anchorMaxV = value; }
        public Vector2 pivot { get => pivotV; set => pivotV = value; }
        public Vector2 anchoredPosition { get => anchoredPos; set => anchoredPos = value; }
        public Vector2 sizeDelta { get => size; set => size = value; }
        public Vector2 offsetMin
        {
            get => anchoredPos - Vector2.Scale(size, pivotV);
            set { var d = value - offsetMin; size -= d; anchoredPos += Vector2.Scale(d, Vector2.one - pivotV); }
        }
        public Vector2 offsetMax
        {
            get => anchoredPos + Vector2.Scale(size, Vector2.one - pivotV);
            set { var d = value - offsetMax; size += d; anchoredPos += Vector2.Scale(d, pivotV); }
        }

        // A root canvas is driven to the screen: its rect is the screen's size and its corner sits at the world origin,
        // so world positions of screen-space UI are pixels. Elsewhere the anchors stretch over the parent's rect (a
        // parent without a rect counts as an empty rect at its origin).
        bool ScreenDriven => parentTr == null && go != null && go.GetComponent<Canvas>() is Canvas c && c.renderMode != RenderMode.WorldSpace;
        Rect ParentRect => parentTr is RectTransform p ? p.rect : new Rect(0f, 0f, 0f, 0f);
        public Rect rect
        {
            get
            {
                Vector2 s = ScreenDriven ? new Vector2(Screen.width, Screen.height) : Vector2.Scale(ParentRect.size, anchorMaxV - anchorMinV) + size;
                return new Rect(-pivotV.x * s.x, -pivotV.y * s.y, s.x, s.y);
            }
        }
        Vector2 AnchorReference { get { var pr = ParentRect; return pr.min + Vector2.Scale(pr.size, anchorMinV + Vector2.Scale(anchorMaxV - anchorMinV, pivotV)); } }
        public override Vector3 localPosition
        {
            get
            {
                if (ScreenDriven) return new Vector3(pivotV.x * Screen.width, pivotV.y * Screen.height, 0f);
                var a = AnchorReference + anchoredPos;
                return new Vector3(a.x, a.y, localPos.z);
            }
            set { anchoredPos = (Vector2)value - AnchorReference; localPos.z = value.z; }
        }
        /// <summary>
        /// A null array, or one shorter than four, throws here. Unity logs an error instead.
        /// </summary>
        public void GetWorldCorners(Vector3[] corners)
        {
            var r = rect;
            corners[0] = new Vector3(r.xMin, r.yMin); corners[1] = new Vector3(r.xMin, r.yMax);
            corners[2] = new Vector3(r.xMax, r.yMax); corners[3] = new Vector3(r.xMax, r.yMin);
            var m = localToWorldMatrix;
            for (int i = 0; i < 4; i++) corners[i] = m.MultiplyPoint3x4(corners[i]);
        }
        internal override void CopyLocal(Transform src)
        {
            base.CopyLocal(src);
            if (src is RectTransform r) { anchorMinV = r.anchorMinV; anchorMaxV = r.anchorMaxV; pivotV = r.pivotV; anchoredPos = r.anchoredPos; size = r.size; }
        }
    }
}
