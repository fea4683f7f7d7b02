// Stand-in for the Unity engine's transform hierarchy: local position, rotation and scale under a
// parent, world values and matrices worked out through the chain.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal List<Transform> Children = new();
        private Transform _parent;

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent
        {
            get => _parent;
            set => SetParent(value, true);
        }

        public Transform root => _parent == null ? this : _parent.root;
        public int childCount => Children.Count;
        public Transform GetChild(int index) => Children[index];

        public void SetParent(Transform parent) => SetParent(parent, true);

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (ReferenceEquals(parent, _parent)) return;
            Vector3 position = this.position, scale = lossyScale;
            var rotation = this.rotation;
            _parent?.Children.Remove(this);
            _parent = parent;
            parent?.Children.Add(this);
            if (!worldPositionStays) return;
            this.position = position;
            this.rotation = rotation;
            var ps = parent == null ? Vector3.one : parent.lossyScale;
            localScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
        }

        private static float Div(float a, float b) => Mathf.Abs(b) < 1e-8f ? a : a / b;

        internal void ResetLinks()
        {
            Children = new List<Transform>();
            _parent = null;
        }

        internal void Link(Transform parent)
        {
            _parent = parent;
            parent.Children.Add(this);
        }

        /// <summary>A RectTransform taking the place of a plain one.</summary>
        internal void TakeOver(Transform old)
        {
            localPosition = old.localPosition;
            localRotation = old.localRotation;
            localScale = old.localScale;
            foreach (var child in old.Children.ToArray()) child.Link(this);
            old.Children.Clear();
            if (old._parent != null)
            {
                var index = old._parent.Children.IndexOf(old);
                old._parent.Children[index] = this;
                _parent = old._parent;
            }
        }

        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.TransformPoint(localPosition);
            set => localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => _parent == null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        public Vector3 eulerAngles
        {
            get => rotation.eulerAngles;
            set => rotation = Quaternion.Euler(value);
        }

        public Vector3 localEulerAngles
        {
            get => localRotation.eulerAngles;
            set => localRotation = Quaternion.Euler(value);
        }

        public Vector3 lossyScale => _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);

        public Vector3 forward
        {
            get => rotation * Vector3.forward;
            set => rotation = Quaternion.LookRotation(value);
        }

        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                var local = Matrix4x4.TRS(localPosition, localRotation, localScale);
                return _parent == null ? local : _parent.localToWorldMatrix * local;
            }
        }

        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 TransformPoint(float x, float y, float z) => TransformPoint(new Vector3(x, y, z));
        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        public Vector3 TransformVector(Vector3 v) => localToWorldMatrix.MultiplyVector(v);

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }


        public bool IsChildOf(Transform parent) => ReferenceEquals(this, parent) || _parent != null && _parent.IsChildOf(parent);

        /// <summary>A child by name, or by a path of names split by '/'.</summary>
        public Transform Find(string path)
        {
            var at = this;
            foreach (var name in path.Split('/'))
            {
                at = at.Children.FirstOrDefault(c => c.name == name);
                if (at == null) return null;
            }
            return at;
        }

        public IEnumerator GetEnumerator() => Children.ToList().GetEnumerator();

        internal IEnumerable<T> InChildren<T>(bool includeInactive) where T : class
        {
            if (!includeInactive && !gameObject.activeInHierarchy) yield break;
            foreach (var c in gameObject.Components.OfType<T>()) yield return c;
            foreach (var child in Children.ToArray())
            foreach (var c in child.InChildren<T>(includeInactive))
                yield return c;
        }

        internal IEnumerable<T> InParents<T>() where T : class
        {
            for (var t = this; t != null; t = t._parent)
                foreach (var c in t.gameObject.Components.OfType<T>())
                    yield return c;
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new(100f, 100f);

        /// <summary>Its own size: sizeDelta, plus the parent's span between the anchors.</summary>
        public Rect rect
        {
            get
            {
                var parentSize = parent is RectTransform p ? p.rect.size : new Vector2(Screen.width, Screen.height);
                var w = sizeDelta.x + (anchorMax.x - anchorMin.x) * parentSize.x;
                var h = sizeDelta.y + (anchorMax.y - anchorMin.y) * parentSize.y;
                return new Rect(-pivot.x * w, -pivot.y * h, w, h);
            }
        }
    }

    public static class Screen
    {
        /// <summary>
        /// These stay at 1920 by 1080 unless the host sets them, whereas Unity reports the actual
        /// window size; RectTransform.rect uses them for a transform with no RectTransform parent.
        /// </summary>
        public static int width { get; internal set; } = 1920;
        public static int height { get; internal set; } = 1080;
    }
}
