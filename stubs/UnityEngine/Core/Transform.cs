// Stand-in for UnityEngine.Transform and RectTransform: the hierarchy, local/world placement, and uGUI rect layout
// (a RectTransform's rect follows its parent's rect and its anchors; a root Canvas spans the Screen).
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum Space { World, Self }

    public class Transform : Component, IEnumerable
    {
        internal Transform m_Parent;
        internal List<Transform> m_Children = new List<Transform>();
        private Vector3 m_LocalPosition;
        private Quaternion m_LocalRotation = Quaternion.identity;
        private Vector3 m_LocalScale = Vector3.one;

        internal Transform() { }

        internal virtual Vector3 GetLocalPosition() => m_LocalPosition;
        internal virtual void SetLocalPosition(Vector3 v) => m_LocalPosition = v;

        /// <summary>Takes the place of <paramref name="old"/> (a GameObject's Transform becoming a RectTransform).</summary>
        internal void TakeOver(Transform old)
        {
            m_Parent = old.m_Parent;
            if (!(m_Parent is null)) m_Parent.m_Children[m_Parent.m_Children.IndexOf(old)] = this;
            m_Children = old.m_Children;
            old.m_Children = new List<Transform>();
            foreach (Transform c in m_Children) c.m_Parent = this;
            m_LocalRotation = old.m_LocalRotation;
            m_LocalScale = old.m_LocalScale;
            SetLocalPosition(old.GetLocalPosition());
        }

        public Vector3 localPosition { get => GetLocalPosition(); set => SetLocalPosition(value); }
        public Quaternion localRotation { get => m_LocalRotation; set => m_LocalRotation = Quaternion.Normalize(value); }
        public Vector3 localScale { get => m_LocalScale; set => m_LocalScale = value; }
        public Vector3 localEulerAngles { get => m_LocalRotation.eulerAngles; set => m_LocalRotation = Quaternion.Euler(value); }

        public Vector3 position
        {
            get => m_Parent is null ? localPosition : m_Parent.TransformPoint(localPosition);
            set => localPosition = m_Parent is null ? value : m_Parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => m_Parent is null ? m_LocalRotation : m_Parent.rotation * m_LocalRotation;
            set => localRotation = m_Parent is null ? value : Quaternion.Inverse(m_Parent.rotation) * value;
        }

        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 lossyScale => m_Parent is null ? m_LocalScale : Vector3.Scale(m_Parent.lossyScale, m_LocalScale);

        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.rotation = rotation;
            this.position = position;
        }

        public void Rotate(Vector3 eulers, Space relativeTo = Space.Self)
        {
            Quaternion q = Quaternion.Euler(eulers);
            if (relativeTo == Space.Self) localRotation = m_LocalRotation * q;
            else rotation = q * rotation;
        }

        public void Rotate(float xAngle, float yAngle, float zAngle, Space relativeTo = Space.Self) =>
            Rotate(new Vector3(xAngle, yAngle, zAngle), relativeTo);

        public void Rotate(Vector3 axis, float angle, Space relativeTo = Space.Self)
        {
            if (relativeTo == Space.Self) localRotation = m_LocalRotation * Quaternion.AngleAxis(angle, axis);
            else rotation = Quaternion.AngleAxis(angle, axis) * rotation;
        }

        public void LookAt(Transform target) => LookAt(target.position, Vector3.up);
        public void LookAt(Vector3 worldPosition) => LookAt(worldPosition, Vector3.up);
        public void LookAt(Vector3 worldPosition, Vector3 worldUp) => rotation = Quaternion.LookRotation(worldPosition - position, worldUp);

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 v = localPosition + m_LocalRotation * Vector3.Scale(m_LocalScale, p);
            return m_Parent is null ? v : m_Parent.TransformPoint(v);
        }

        public Vector3 TransformPoint(float x, float y, float z) => TransformPoint(new Vector3(x, y, z));

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 local = m_Parent is null ? p : m_Parent.InverseTransformPoint(p);
            return InverseScale(Quaternion.Inverse(m_LocalRotation) * (local - localPosition));
        }

        public Vector3 InverseTransformPoint(float x, float y, float z) => InverseTransformPoint(new Vector3(x, y, z));

        private Vector3 InverseScale(Vector3 v) => new Vector3(
            m_LocalScale.x == 0f ? 0f : v.x / m_LocalScale.x,
            m_LocalScale.y == 0f ? 0f : v.y / m_LocalScale.y,
            m_LocalScale.z == 0f ? 0f : v.z / m_LocalScale.z);

        public Transform parent { get => m_Parent; set => SetParent(value, true); }
        public Transform root => m_Parent is null ? this : m_Parent.root;
        public int childCount => m_Children.Count;

        public void SetParent(Transform p) => SetParent(p, true);

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p is object && p.destroyed) p = null;
            if (ReferenceEquals(p, m_Parent)) return;
            if (p is object && p.IsChildOf(this))
            {
                Debug.LogError("Cannot make a GameObject a child of itself or of its own children");
                return;
            }
            bool wasActive = gameObject.activeInHierarchy;
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            m_Parent?.m_Children.Remove(this);
            m_Parent = p;
            p?.m_Children.Add(this);
            if (worldPositionStays)
            {
                rotation = rot;
                Vector3 ps = p is null ? Vector3.one : p.lossyScale;
                m_LocalScale = new Vector3(ps.x == 0f ? 0f : scale.x / ps.x, ps.y == 0f ? 0f : scale.y / ps.y, ps.z == 0f ? 0f : scale.z / ps.z);
                position = pos;
            }
            bool nowActive = gameObject.activeInHierarchy;
            if (wasActive != nowActive) Lifecycle.ActiveChanged(gameObject, nowActive);
        }

        public Transform GetChild(int index)
        {
            if (index < 0 || index >= m_Children.Count) throw new UnityException("Transform child out of bounds");
            return m_Children[index];
        }

        public Transform Find(string n)
        {
            Transform t = this;
            foreach (string part in n.Split('/'))
            {
                if (part.Length == 0) continue;
                Transform next = null;
                foreach (Transform c in t.m_Children)
                    if (c.name == part) { next = c; break; }
                if (next is null) return null;
                t = next;
            }
            return t;
        }

        public bool IsChildOf(Transform p)
        {
            for (Transform t = this; !(t is null); t = t.m_Parent)
                if (ReferenceEquals(t, p)) return true;
            return false;
        }

        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        public void SetSiblingIndex(int index)
        {
            // Does nothing on a root Transform, unlike Unity, which reorders the scene's root
            // objects.
            if (m_Parent is null) return;
            List<Transform> list = m_Parent.m_Children;
            list.Remove(this);
            list.Insert(Math.Clamp(index, 0, list.Count), this);
        }

        /// <summary>
        /// Walks a copy of the child list, so children reparented or reordered during a foreach are
        /// still visited in their old order, unlike Unity, whose enumerator reads the live children
        /// by index.
        /// </summary>
        public IEnumerator GetEnumerator() => m_Children.ToArray().GetEnumerator();
    }

    public sealed class RectTransform : Transform
    {
        private Vector2 m_AnchorMin = new Vector2(0.5f, 0.5f), m_AnchorMax = new Vector2(0.5f, 0.5f);
        private Vector2 m_AnchoredPosition, m_SizeDelta = new Vector2(100f, 100f), m_Pivot = new Vector2(0.5f, 0.5f);
        private float m_Z;

        public Vector2 anchorMin { get => m_AnchorMin; set => m_AnchorMin = value; }
        public Vector2 anchorMax { get => m_AnchorMax; set => m_AnchorMax = value; }
        public Vector2 anchoredPosition { get => m_AnchoredPosition; set => m_AnchoredPosition = value; }
        public Vector2 sizeDelta { get => m_SizeDelta; set => m_SizeDelta = value; }
        public Vector2 pivot { get => m_Pivot; set => m_Pivot = value; }

        public Vector2 offsetMin
        {
            get => m_AnchoredPosition - Vector2.Scale(m_SizeDelta, m_Pivot);
            set
            {
                Vector2 d = value - offsetMin;
                m_SizeDelta -= d;
                m_AnchoredPosition += Vector2.Scale(d, Vector2.one - m_Pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => m_AnchoredPosition + Vector2.Scale(m_SizeDelta, Vector2.one - m_Pivot);
            set
            {
                Vector2 d = value - offsetMax;
                m_SizeDelta += d;
                m_AnchoredPosition += Vector2.Scale(d, m_Pivot);
            }
        }

        /// <summary>A root RectTransform of a Canvas is driven by it: it spans the Screen.</summary>
        private bool IsRootCanvas()
        {
            if (m_Parent is RectTransform || gameObject == null) return false;
            foreach (Component c in gameObject.components)
                if (c.GetType().FullName == "UnityEngine.Canvas") return true;
            return false;
        }

        private Rect ParentRect() => m_Parent is RectTransform p ? p.rect : new Rect(0f, 0f, 0f, 0f);

        public Rect rect
        {
            get
            {
                Vector2 size;
                if (IsRootCanvas()) size = new Vector2(Screen.width, Screen.height);
                else size = Vector2.Scale(ParentRect().size, m_AnchorMax - m_AnchorMin) + m_SizeDelta;
                return new Rect(-m_Pivot.x * size.x, -m_Pivot.y * size.y, size.x, size.y);
            }
        }

        private Vector2 AnchorReference()
        {
            Rect pr = ParentRect();
            return new Vector2(
                pr.x + pr.width * Mathf.LerpUnclamped(m_AnchorMin.x, m_AnchorMax.x, m_Pivot.x),
                pr.y + pr.height * Mathf.LerpUnclamped(m_AnchorMin.y, m_AnchorMax.y, m_Pivot.y));
        }

        internal override Vector3 GetLocalPosition()
        {
            if (IsRootCanvas()) return new Vector3(m_Pivot.x * Screen.width, m_Pivot.y * Screen.height, m_Z);
            Vector2 p = AnchorReference() + m_AnchoredPosition;
            return new Vector3(p.x, p.y, m_Z);
        }

        internal override void SetLocalPosition(Vector3 v)
        {
            m_AnchoredPosition = new Vector2(v.x, v.y) - AnchorReference();
            m_Z = v.z;
        }

        public void GetLocalCorners(Vector3[] fourCornersArray)
        {
            Rect r = rect;
            fourCornersArray[0] = new Vector3(r.xMin, r.yMin, 0f);
            fourCornersArray[1] = new Vector3(r.xMin, r.yMax, 0f);
            fourCornersArray[2] = new Vector3(r.xMax, r.yMax, 0f);
            fourCornersArray[3] = new Vector3(r.xMax, r.yMin, 0f);
        }

        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            GetLocalCorners(fourCornersArray);
            for (int i = 0; i < 4; i++) fourCornersArray[i] = TransformPoint(fourCornersArray[i]);
        }
    }
}
