// Stand-in of the Unity engine: Transform and RectTransform with a real hierarchy and TRS math.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> m_children = new List<Transform>();
        Transform m_parent;
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        internal void CopyLocal(Transform other)
        {
            localPosition = other.localPosition;
            localRotation = other.localRotation;
            localScale = other.localScale;
            if (this is RectTransform r && other is RectTransform o)
                r.CopyRect(o);
        }

        public Transform parent
        {
            get => m_parent;
            set => SetParent(value, true);
        }
        public Transform root => m_parent == null ? this : m_parent.root;
        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 pos = position;
            Quaternion rot = rotation;
            m_parent?.m_children.Remove(this);
            m_parent = p;
            p?.m_children.Add(this);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
            }
            gameObject?.SetActiveChanged();
        }

        public Vector3 position
        {
            get => m_parent == null ? localPosition : m_parent.TransformPoint(localPosition);
            set => localPosition = m_parent == null ? value : m_parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => m_parent == null ? localRotation : m_parent.rotation * localRotation;
            set => localRotation = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 localEulerAngles { get => localRotation.eulerAngles; set => localRotation = Quaternion.Euler(value); }
        public Vector3 lossyScale => m_parent == null ? localScale : Vector3.Scale(m_parent.lossyScale, localScale);
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 s = lossyScale;
            Vector3 l = Quaternion.Inverse(rotation) * (p - position);
            return new Vector3(s.x != 0f ? l.x / s.x : 0f, s.y != 0f ? l.y / s.y : 0f, s.z != 0f ? l.z / s.z : 0f);
        }
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        public void SetPositionAndRotation(Vector3 p, Quaternion r)
        {
            position = p;
            rotation = r;
        }
        public void Translate(Vector3 v) => position += v;
        public void Rotate(Vector3 euler) => localRotation = localRotation * Quaternion.Euler(euler);
        public void LookAt(Vector3 target) => rotation = Quaternion.LookRotation(target - position);

        public int childCount => m_children.Count;
        public Transform GetChild(int index) => m_children[index];
        /// <summary>
        /// Every root reports 0, and SetSiblingIndex leaves roots alone, whereas Unity orders root
        /// objects within their scene.
        /// </summary>
        public int GetSiblingIndex() => m_parent == null ? 0 : m_parent.m_children.IndexOf(this);
        public void SetSiblingIndex(int index)
        {
            if (m_parent == null)
                return;
            List<Transform> list = m_parent.m_children;
            list.Remove(this);
            list.Insert(Mathf.Clamp(index, 0, list.Count), this);
        }
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public bool IsChildOf(Transform p)
        {
            for (Transform t = this; t != null; t = t.m_parent)
                if (t == p)
                    return true;
            return false;
        }
        public Transform Find(string n)
        {
            Transform t = this;
            foreach (string part in n.Split('/'))
            {
                Transform next = null;
                foreach (Transform c in t.m_children)
                    if (c.name == part)
                    {
                        next = c;
                        break;
                    }
                if (next == null)
                    return null;
                t = next;
            }
            return t;
        }
        /// <summary>
        /// Enumerates a copy taken at the start, so children reparented during the loop are still
        /// visited; Unity walks the live child list.
        /// </summary>
        public IEnumerator GetEnumerator() => m_children.ToArray().GetEnumerator();
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                Vector2 d = value - offsetMin;
                sizeDelta -= d;
                anchoredPosition += Vector2.Scale(d, Vector2.one - pivot);
            }
        }
        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                Vector2 d = value - offsetMax;
                sizeDelta += d;
                anchoredPosition += Vector2.Scale(d, pivot);
            }
        }

        internal void CopyRect(RectTransform o)
        {
            anchorMin = o.anchorMin;
            anchorMax = o.anchorMax;
            pivot = o.pivot;
            sizeDelta = o.sizeDelta;
            anchoredPosition = o.anchoredPosition;
        }

        // Tamaño del rectángulo: el del padre entre anclas más sizeDelta; un canvas raíz ocupa la pantalla.
        public Rect rect
        {
            get
            {
                Rect screen = ScreenRect();
                return new Rect(-pivot.x * screen.width, -pivot.y * screen.height, screen.width, screen.height);
            }
        }

        // El rectángulo en la pantalla (canvas superpuesto, escala 1, sin giros).
        internal Rect ScreenRect()
        {
            if (!(parent is RectTransform p))
                return GetComponent<Canvas>() != null ? new Rect(0f, 0f, Screen.width, Screen.height) : new Rect(-sizeDelta.x * pivot.x, -sizeDelta.y * pivot.y, sizeDelta.x, sizeDelta.y);
            Rect pr = p.ScreenRect();
            Vector2 aMin = pr.position + Vector2.Scale(pr.size, anchorMin);
            Vector2 aMax = pr.position + Vector2.Scale(pr.size, anchorMax);
            Vector2 size = aMax - aMin + sizeDelta;
            Vector2 pivotPos = aMin + Vector2.Scale(aMax - aMin, pivot) + anchoredPosition;
            return new Rect(pivotPos - Vector2.Scale(size, pivot), size);
        }
        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            Vector2 parentSize = parent is RectTransform p ? p.rect.size : new Vector2(Screen.width, Screen.height);
            Vector2 sd = sizeDelta;
            int i = (int)axis;
            float anchorSpan = i == 0 ? (anchorMax.x - anchorMin.x) * parentSize.x : (anchorMax.y - anchorMin.y) * parentSize.y;
            if (i == 0) sd.x = size - anchorSpan; else sd.y = size - anchorSpan;
            sizeDelta = sd;
        }
        // Esquinas en pantalla: abajo-izquierda, arriba-izquierda, arriba-derecha, abajo-derecha.
        public void GetWorldCorners(Vector3[] corners)
        {
            Rect r = ScreenRect();
            corners[0] = new Vector3(r.xMin, r.yMin, 0f);
            corners[1] = new Vector3(r.xMin, r.yMax, 0f);
            corners[2] = new Vector3(r.xMax, r.yMax, 0f);
            corners[3] = new Vector3(r.xMax, r.yMin, 0f);
        }
        public enum Axis { Horizontal, Vertical }
    }

    public static class RectTransformUtility
    {
        // Punto de pantalla → coordenadas locales del rectángulo (origen en el pivote).
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            // cam is ignored and the result is always true; Unity uses cam for camera and
            // world-space canvases and returns false when the screen ray misses the rectangle's
            // plane.
            Rect r = rect.ScreenRect();
            Vector2 pivotPos = r.position + Vector2.Scale(r.size, rect.pivot);
            localPoint = screenPoint - pivotPos;
            return true;
        }
    }

    public static class Screen
    {
        /// <summary>
        /// Settable here to fake a resolution; in Unity width and height are read-only and change
        /// through SetResolution or window resizing.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }
}
