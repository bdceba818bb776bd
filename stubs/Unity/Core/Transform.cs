// Stand-in for the Unity engine: Transform and RectTransform (parent transforms composed, rects computed from the parent like Unity).
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal Transform parentTf;
        internal readonly List<Transform> children = new List<Transform>();
        internal Vector3 localPos;
        internal Quaternion localRot = new Quaternion(0, 0, 0, 1);
        internal Vector3 localScl = new Vector3(1, 1, 1);

        internal Transform() { }

        public virtual Vector3 localPosition { get => localPos; set => localPos = value; }
        public Quaternion localRotation { get => localRot; set => localRot = value; }
        public virtual Vector3 localScale { get => localScl; set => localScl = value; }

        public Vector3 position
        {
            get => parentTf == null ? localPosition : parentTf.TransformPoint(localPosition);
            set => localPosition = parentTf == null ? value : parentTf.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => parentTf == null ? localRot : parentTf.rotation * localRot;
            set => localRot = parentTf == null ? value : QMath.Inverse(parentTf.rotation) * value;
        }
        /// <summary>
        /// Multiplies scales axis by axis and ignores rotation. Unity derives lossyScale from the
        /// world matrix, so the two differ under a rotated parent with non-uniform scale.
        /// </summary>
        public Vector3 lossyScale
        {
            get
            {
                var s = localScale;
                if (parentTf == null) return s;
                var p = parentTf.lossyScale;
                return new Vector3(p.x * s.x, p.y * s.y, p.z * s.z);
            }
        }

        public Vector3 TransformPoint(Vector3 p)
        {
            var s = localScale;
            var l = localPosition + localRot * new Vector3(p.x * s.x, p.y * s.y, p.z * s.z);
            return parentTf == null ? l : parentTf.TransformPoint(l);
        }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            if (parentTf != null) p = parentTf.InverseTransformPoint(p);
            var r = QMath.Inverse(localRot) * (p - localPosition);
            var s = localScale;
            return new Vector3(Div(r.x, s.x), Div(r.y, s.y), Div(r.z, s.z));
        }
        /// <summary>The world-space box around the local box lo..hi (its eight corners through this transform).</summary>
        internal void WorldBox(Vector3 lo, Vector3 hi, out Vector3 wlo, out Vector3 whi)
        {
            wlo = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue); whi = -wlo;
            for (int i = 0; i < 8; i++)
            {
                var c = TransformPoint(new Vector3((i & 1) == 0 ? lo.x : hi.x, (i & 2) == 0 ? lo.y : hi.y, (i & 4) == 0 ? lo.z : hi.z));
                wlo = QMath.Min(wlo, c); whi = QMath.Max(whi, c);
            }
        }
        static float Div(float a, float b) => b == 0 ? 0 : a / b;

        public void Rotate(float x, float y, float z) => localRot = localRot * Quaternion.Euler(x, y, z);

        public Transform parent { get => parentTf; set => SetParent(value, true); }
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        /// <summary>
        /// Enumerates a copy of the child list taken when the loop starts, so children added,
        /// removed or moved during the loop are not seen; Unity's enumerator reads the live child
        /// list by index at each step.
        /// </summary>
        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == parentTf) return;
            bool was = go.activeInHierarchy;
            Vector3 wp = default, ws = default; Quaternion wr = default;
            if (worldPositionStays) { wp = position; wr = rotation; ws = lossyScale; }
            SetParentRaw(p);
            if (worldPositionStays)
            {
                rotation = wr;
                var ps = p == null ? new Vector3(1, 1, 1) : p.lossyScale;
                localScale = new Vector3(Div(ws.x, ps.x), Div(ws.y, ps.y), Div(ws.z, ps.z));
                position = wp;
            }
            bool now = go.activeInHierarchy;
            if (was != now) Lifecycle.ActivationChanged(go, now);
        }
        internal void SetParentRaw(Transform p)
        {
            if (parentTf != null) parentTf.children.Remove(this);
            else PlayerLoopHost.RemoveRoot(this);
            parentTf = p;
            if (p != null) p.children.Add(this);
            else if (!go.destroyed) PlayerLoopHost.AddRoot(this);
        }

        List<Transform> Siblings => parentTf != null ? parentTf.children : PlayerLoopHost.Roots;
        public int GetSiblingIndex() => Siblings.IndexOf(this);
        public void SetSiblingIndex(int index)
        {
            var s = Siblings;
            s.Remove(this);
            s.Insert(Mathf.Clamp(index, 0, s.Count), this);
        }
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        /// <summary>Swaps this plain Transform for a RectTransform in place (a UI part was added).</summary>
        internal void BecomeRect(GameObject owner)
        {
            var rt = new RectTransform { localPos = localPos, localRot = localRot, localScl = localScl };
            rt.go = owner;
            var list = Siblings;
            int i = list.IndexOf(this);
            rt.parentTf = parentTf;
            if (i >= 0) list[i] = rt;
            foreach (var c in children) { c.parentTf = rt; rt.children.Add(c); }
            children.Clear();
            owner.tf = rt;
            owner.components[0] = rt;
            destroyed = true;
        }
    }

    public sealed class RectTransform : Transform
    {
        Vector2 aMin = new Vector2(0.5f, 0.5f), aMax = new Vector2(0.5f, 0.5f), piv = new Vector2(0.5f, 0.5f);
        Vector2 aPos, size = new Vector2(100, 100);
        internal Canvas canvas;   // set when this object carries a Canvas

        public Vector2 anchorMin { get => aMin; set => aMin = value; }
        public Vector2 anchorMax { get => aMax; set => aMax = value; }
        public Vector2 pivot { get => piv; set => piv = value; }
        public Vector2 anchoredPosition { get => RootCanvas ? new Vector2(Screen.width * 0.5f, Screen.height * 0.5f) : aPos; set => aPos = value; }
        public Vector2 sizeDelta { get => RootCanvas ? ScreenSize : size; set => size = value; }
        public Vector2 offsetMin
        {
            get => aPos - Scale(size, piv);
            set
            {
                var o = value - (aPos - Scale(size, piv));
                size -= o;
                aPos += Scale(o, new Vector2(1 - piv.x, 1 - piv.y));
            }
        }
        public Vector2 offsetMax
        {
            get => aPos + Scale(size, new Vector2(1 - piv.x, 1 - piv.y));
            set
            {
                var o = value - (aPos + Scale(size, new Vector2(1 - piv.x, 1 - piv.y)));
                size += o;
                aPos += Scale(o, piv);
            }
        }
        static Vector2 Scale(Vector2 a, Vector2 b) => new Vector2(a.x * b.x, a.y * b.y);

        /// <summary>A root canvas takes the screen: centred, sized screen / scale factor, scaled by the factor.</summary>
        bool RootCanvas => canvas != null && !canvas.destroyed && canvas.isRootCanvas;
        Vector2 ScreenSize { get { float s = canvas.scaleFactor; return new Vector2(Screen.width / s, Screen.height / s); } }

        Rect ParentRect => parentTf is RectTransform p ? p.rect : new Rect(0, 0, 0, 0);

        public Rect rect
        {
            get
            {
                Vector2 sz;
                if (RootCanvas) sz = ScreenSize;
                else
                {
                    var pr = ParentRect;
                    sz = new Vector2(pr.width * (aMax.x - aMin.x) + size.x, pr.height * (aMax.y - aMin.y) + size.y);
                }
                return new Rect(-piv.x * sz.x, -piv.y * sz.y, sz.x, sz.y);
            }
        }

        Vector2 AnchorReference
        {
            get
            {
                var pr = ParentRect;
                return new Vector2(pr.x + pr.width * Mathf.Lerp(aMin.x, aMax.x, piv.x), pr.y + pr.height * Mathf.Lerp(aMin.y, aMax.y, piv.y));
            }
        }
        public override Vector3 localPosition
        {
            get
            {
                if (RootCanvas) return new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, 0);
                var r = AnchorReference;
                return new Vector3(r.x + aPos.x, r.y + aPos.y, localPos.z);
            }
            set
            {
                var r = AnchorReference;
                aPos = new Vector2(value.x - r.x, value.y - r.y);
                localPos.z = value.z;
            }
        }
        public override Vector3 localScale
        {
            get { if (RootCanvas) { float s = canvas.scaleFactor; return new Vector3(s, s, s); } return localScl; }
            set => localScl = value;
        }

        /// <summary>The rect on the screen in pixels (bottom-left origin), from its world corners; overlay canvases put world units on screen pixels.</summary>
        internal Rect ScreenRect()
        {
            var r = rect;
            WorldBox(new Vector3(r.xMin, r.yMin, 0), new Vector3(r.xMax, r.yMax, 0), out var lo, out var hi);
            return Rect.MinMaxRect(lo.x, lo.y, hi.x, hi.y);
        }
    }

    public static class RectTransformUtility
    {
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint) => RectangleContainsScreenPoint(rect, screenPoint, null);
        /// <summary>Overlay canvases only (the game's): screen pixels are world units, so the camera plays no part.</summary>
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            if (rect == null) return false;
            // Unity, given a camera, casts a ray from it onto the rect's plane. Here the screen
            // point is taken as a world point at the rect's own z, whatever camera is passed.
            var p = rect.InverseTransformPoint(new Vector3(screenPoint.x, screenPoint.y, rect.position.z));
            return rect.rect.Contains(new Vector2(p.x, p.y));
        }
    }

    /// <summary>What the hierarchy needs beyond the game's own math calls: the inverse of a unit rotation, and per-axis min and max.</summary>
    static class QMath
    {
        internal static Quaternion Inverse(Quaternion q) => new Quaternion(-q.x, -q.y, -q.z, q.w);
        internal static Vector3 Min(Vector3 a, Vector3 b) => new Vector3(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Min(a.z, b.z));
        internal static Vector3 Max(Vector3 a, Vector3 b) => new Vector3(Math.Max(a.x, b.x), Math.Max(a.y, b.y), Math.Max(a.z, b.z));
    }
}
