// Stand-in for the engine (Unity): Transform and RectTransform composed through their parents, Canvas,
// Camera, Light and RectTransformUtility. Nothing is drawn.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal Vector3 m_LocalPosition;
        internal Quaternion m_LocalRotation = Quaternion.identity;
        internal Vector3 m_LocalScale = Vector3.one;
        [System.NonSerialized] internal Transform parentLink;
        [System.NonSerialized] internal readonly List<Transform> children = new List<Transform>();

        // Lets a canvas drive its own RectTransform before anything reads it.
        internal virtual void Sync() { }
        internal virtual Vector3 LocalPos { get => m_LocalPosition; set => m_LocalPosition = value; }

        public Vector3 localPosition { get { Sync(); return LocalPos; } set => LocalPos = value; }
        public Quaternion localRotation { get { Sync(); return m_LocalRotation; } set => m_LocalRotation = value; }
        public Vector3 localScale { get { Sync(); return m_LocalScale; } set => m_LocalScale = value; }
        public Transform parent { get => parentLink; set => SetParent(value, true); }
        public Transform root => parentLink == null ? this : parentLink.root;
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == parentLink) return;
            Vector3 pos = position, scale = lossyScale;
            var rot = rotation;
            Link(p);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
                var ps = p == null ? Vector3.one : p.lossyScale;
                localScale = new Vector3(scale.x / ps.x, scale.y / ps.y, scale.z / ps.z);
            }
            gameObject.Refresh();
        }

        // Re-links without keeping world placement or running the life cycle.
        internal void Link(Transform p)
        {
            parentLink?.children.Remove(this);
            parentLink = p;
            p?.children.Add(this);
        }

        public Transform Find(string n)
        {
            var t = this;
            foreach (var part in n.Split('/'))
                if ((t = t.children.FirstOrDefault(c => c.name == part)) == null) return null;
            return t;
        }

        /// <summary>
        /// A root transform always reports 0 here, unlike Unity, which gives its place among the
        /// scene's root objects.
        /// </summary>
        public int GetSiblingIndex() => parentLink == null ? 0 : parentLink.children.IndexOf(this);

        public void SetSiblingIndex(int index)
        {
            // On a root transform this does nothing, unlike Unity, which reorders it among the
            // scene's root objects.
            if (parentLink == null) return;
            var list = parentLink.children;
            list.Remove(this);
            list.Insert(Mathf.Clamp(index, 0, list.Count), this);
        }

        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        public Vector3 position
        {
            get => parentLink == null ? localPosition : parentLink.TransformPoint(localPosition);
            set => localPosition = parentLink == null ? value : parentLink.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parentLink == null ? localRotation : parentLink.rotation * localRotation;
            set => localRotation = parentLink == null ? value : Quaternion.Inverse(parentLink.rotation) * value;
        }

        public void Rotate(Vector3 axis, float angle, Space relativeTo = Space.Self)
        {
            if (relativeTo == Space.World) rotation = Quaternion.AngleAxis(angle, axis) * rotation;
            else localRotation = localRotation * Quaternion.AngleAxis(angle, axis);
        }

        public Vector3 lossyScale => parentLink == null ? localScale : Vector3.Scale(parentLink.lossyScale, localScale);

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                var local = Matrix4x4.TRS(localPosition, localRotation, localScale);
                return parentLink == null ? local : parentLink.localToWorldMatrix * local;
            }
        }

        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);
    }

    // Stores anchors, pivot, anchoredPosition and sizeDelta as the engine does; localPosition and rect follow
    // from them and the parent's rect.
    public sealed class RectTransform : Transform
    {
        private Vector2 m_AnchorMin = new Vector2(0.5f, 0.5f), m_AnchorMax = new Vector2(0.5f, 0.5f);
        private Vector2 m_Pivot = new Vector2(0.5f, 0.5f), m_AnchoredPosition, m_SizeDelta = new Vector2(100f, 100f);

        public Vector2 anchorMin { get { Sync(); return m_AnchorMin; } set => m_AnchorMin = value; }
        public Vector2 anchorMax { get { Sync(); return m_AnchorMax; } set => m_AnchorMax = value; }
        public Vector2 pivot { get { Sync(); return m_Pivot; } set => m_Pivot = value; }
        public Vector2 anchoredPosition { get { Sync(); return m_AnchoredPosition; } set => m_AnchoredPosition = value; }
        public Vector2 sizeDelta { get { Sync(); return m_SizeDelta; } set => m_SizeDelta = value; }

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                var d = value - offsetMin;
                sizeDelta -= d;
                anchoredPosition += Vector2.Scale(d, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                var d = value - offsetMax;
                sizeDelta += d;
                anchoredPosition += Vector2.Scale(d, pivot);
            }
        }

        private Rect ParentRect => parent is RectTransform p ? p.rect : default;

        public Rect rect
        {
            get
            {
                var size = sizeDelta + Vector2.Scale(ParentRect.size, anchorMax - anchorMin);
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        // The pivot's anchor point inside the parent's rect, plus anchoredPosition.
        private Vector2 AnchorPoint
        {
            get
            {
                var pr = ParentRect;
                return pr.min + Vector2.Scale(anchorMin + Vector2.Scale(anchorMax - anchorMin, pivot), pr.size);
            }
        }

        internal override Vector3 LocalPos
        {
            get
            {
                var p = AnchorPoint + anchoredPosition;
                return new Vector3(p.x, p.y, m_LocalPosition.z);
            }
            set
            {
                m_AnchoredPosition = (Vector2)value - AnchorPoint;
                m_LocalPosition = new Vector3(0f, 0f, value.z);
            }
        }

        // A root screen-space-overlay canvas covers the screen: screen-sized, centred, unscaled.
        internal override void Sync()
        {
            var c = go.GetComponent<Canvas>();
            if (c == null || c.renderMode != RenderMode.ScreenSpaceOverlay || !c.isRootCanvas) return;
            m_AnchorMin = m_AnchorMax = Vector2.zero;
            m_Pivot = new Vector2(0.5f, 0.5f);
            m_SizeDelta = new Vector2(Screen.width, Screen.height);
            var centre = new Vector3(Screen.width / 2f, Screen.height / 2f, 0f);
            m_AnchoredPosition = parent == null ? centre : parent.InverseTransformPoint(centre);
            m_LocalPosition = Vector3.zero;
            m_LocalRotation = Quaternion.identity;
            m_LocalScale = Vector3.one;
        }
    }

    public enum Space
    {
        World = 0,
        Self = 1,
    }

    /// <summary>
    /// Only the overlay mode is defined in this stub, while Unity's enum also has camera-space and
    /// world-space modes.
    /// </summary>
    public enum RenderMode
    {
        ScreenSpaceOverlay = 0,
    }

    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public Camera worldCamera { get; set; }
        public bool isRootCanvas => transform.parent == null || transform.parent.GetComponentInParent<Canvas>(true) == null;

        // The canvas closest to the root, or this one.
        public Canvas rootCanvas
        {
            get
            {
                var r = this;
                for (var t = transform.parent; t != null; t = t.parent)
                    r = t.GetComponent<Canvas>() ?? r;
                return r;
            }
        }
    }

    public sealed class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        /// <summary>
        /// Always the screen's width over its height and read-only here, unlike Unity, whose aspect
        /// can also be set.
        /// </summary>
        public float aspect => (float)Screen.width / Screen.height;

        // Half the view's height at distance z (camera space, unscaled as the engine's view matrix).
        private float HalfHeight(float z) => orthographic ? orthographicSize : z * Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            var l = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            var h = HalfHeight(l.z);
            return new Vector3((l.x / (h * aspect) + 1f) / 2f * Screen.width, (l.y / h + 1f) / 2f * Screen.height, l.z);
        }

        // Starts on the near plane, as the engine's.
        public Ray ScreenPointToRay(Vector3 pos)
        {
            float nx = pos.x / Screen.width * 2f - 1f, ny = pos.y / Screen.height * 2f - 1f, h = HalfHeight(1f);
            var rot = transform.rotation;
            var d = new Vector3(nx * h * aspect, ny * h, 1f);
            if (orthographic) return new Ray(transform.position + rot * new Vector3(d.x, d.y, nearClipPlane), rot * Vector3.forward);
            return new Ray(transform.position + rot * (d * nearClipPlane), rot * d);
        }
    }

    /// <summary>
    /// Has no members in this stub, unlike Unity's Light, which carries colour, intensity, range
    /// and more.
    /// </summary>
    public sealed class Light : Behaviour { }

    public static class RectTransformUtility
    {
        // With no camera (an overlay canvas) world units are screen pixels and the ray looks down +z.
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = Vector2.zero;
            var ray = cam != null ? cam.ScreenPointToRay(screenPoint) : new Ray(new Vector3(screenPoint.x, screenPoint.y, -100f), Vector3.forward);
            Vector3 normal = rect.rotation * Vector3.back, toRect = rect.position - ray.origin;
            float dist = 0f;
            if (Vector3.Dot(toRect.normalized, normal) != 0f)
            {
                float along = Vector3.Dot(ray.direction, normal);
                if (Mathf.Approximately(along, 0f) || (dist = Vector3.Dot(toRect, normal) / along) <= 0f) return false;
            }
            localPoint = rect.InverseTransformPoint(ray.GetPoint(dist));
            return true;
        }

        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint)
            => cam != null ? (Vector2)cam.WorldToScreenPoint(worldPoint) : new Vector2(worldPoint.x, worldPoint.y);
    }
}
