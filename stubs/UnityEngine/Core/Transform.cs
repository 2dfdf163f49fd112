// Stand-in for UnityEngine.Transform and RectTransform: the hierarchy and its local and world placement.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        Transform _parent;
        List<Transform> _children = new();
        Vector3 _localPosition;
        Quaternion _localRotation = Quaternion.identity;
        Vector3 _localScale = Vector3.one;

        public Transform parent => _parent;

        public int childCount => _children.Count;

        public Transform GetChild(int index) => _children[index];

        /// <summary>
        /// A root gives 0 here, unlike Unity, where a root object's sibling index is its place
        /// among the scene's root objects.
        /// </summary>
        public int GetSiblingIndex() => _parent == null ? 0 : _parent._children.IndexOf(this);

        public IEnumerator GetEnumerator() => ChildrenCopy().GetEnumerator();

        internal List<Transform> ChildrenCopy() => new(_children);

        public bool IsChildOf(Transform parent)
        {
            for (var t = this; t != null; t = t._parent)
                if (t == parent) return true;
            return false;
        }

        // A path of child names separated by '/', inactive children included.
        public Transform Find(string n)
        {
            Transform at = this;
            foreach (var part in n.Split('/'))
            {
                Transform next = null;
                foreach (var child in at._children)
                    if (child.name == part) { next = child; break; }
                if (next == null) return null;
                at = next;
            }
            return at;
        }

        public void SetParent(Transform p, bool worldPositionStays)
        {
            var position = this.position;
            var rotation = this.rotation;
            var scale = lossyScale;
            var behaviours = gameObject.GetComponentsInChildren<MonoBehaviour>(true);
            var wasActive = new bool[behaviours.Length];
            for (int i = 0; i < behaviours.Length; i++) wasActive[i] = behaviours[i].gameObject.activeInHierarchy;

            DetachFromParent();
            _parent = p;
            if (p != null) p._children.Add(this);
            if (worldPositionStays)
            {
                this.position = position;
                this.rotation = rotation;
                var parentScale = p != null ? p.lossyScale : Vector3.one;
                _localScale = new Vector3(Divide(scale.x, parentScale.x), Divide(scale.y, parentScale.y), Divide(scale.z, parentScale.z));
            }

            // Moving under an inactive or active parent changes what is active in the hierarchy.
            for (int i = 0; i < behaviours.Length; i++)
            {
                bool now = behaviours[i].gameObject.activeInHierarchy;
                if (now && !wasActive[i]) behaviours[i].Activate();
                else if (!now && wasActive[i]) behaviours[i].Deactivate();
            }
        }

        static float Divide(float a, float b) => b == 0f ? 0f : a / b;

        internal void DetachFromParent()
        {
            if (_parent != null) _parent._children.Remove(this);
            _parent = null;
        }

        // A fresh copy's root still points at the original's parent, which does not list it.
        internal void DetachForCopy() => _parent = null;

        public Vector3 localPosition
        {
            get => _localPosition;
            set => _localPosition = value;
        }

        public Quaternion localRotation
        {
            get => _localRotation;
            set => _localRotation = value;
        }

        public Vector3 localScale
        {
            get => _localScale;
            set => _localScale = value;
        }

        public Vector3 localEulerAngles
        {
            get => _localRotation.eulerAngles;
            set => _localRotation = Quaternion.Euler(value);
        }

        public Vector3 position
        {
            get => _parent == null ? _localPosition : _parent.localToWorldMatrix.MultiplyPoint3x4(_localPosition);
            set => _localPosition = _parent == null ? value : _parent.worldToLocalMatrix.MultiplyPoint3x4(value);
        }

        public Quaternion rotation
        {
            get => _parent == null ? _localRotation : _parent.rotation * _localRotation;
            set => _localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        public Vector3 eulerAngles => rotation.eulerAngles;

        public Vector3 lossyScale => _parent == null ? _localScale : Vector3.Scale(_parent.lossyScale, _localScale);

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public Vector3 forward => rotation * Vector3.forward;

        public Vector3 up => rotation * Vector3.up;

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                var local = Matrix4x4.TRS(_localPosition, _localRotation, _localScale);
                return _parent == null ? local : _parent.localToWorldMatrix * local;
            }
        }

        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);

        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);
    }

    public sealed class RectTransform : Transform
    {
        /// <summary>
        /// A stored value only: setting it moves nothing here, unlike Unity, where it places the
        /// rectangle relative to its anchors and so changes its local position.
        /// </summary>
        public Vector2 anchoredPosition { get; set; }
    }
}
