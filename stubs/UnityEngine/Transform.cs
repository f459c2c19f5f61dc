// Stand-in for the engine (UnityEngine): Transform, the position/rotation/scale hierarchy of game objects.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new List<Transform>();
        private Transform _parent;
        private Vector3 _lp;
        private Quaternion _lr = Quaternion.identity;
        private Vector3 _ls = Vector3.one;

        internal Transform() { }

        public Transform parent { get => _parent; set => SetParent(value, true); }

        public Transform root
        {
            get
            {
                Transform t = this;
                while (t._parent != null) t = t._parent;
                return t;
            }
        }

        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();

        public Vector3 localPosition { get => _lp; set => _lp = value; }
        public Quaternion localRotation { get => _lr; set => _lr = value; }
        public Vector3 localScale { get => _ls; set => _ls = value; }

        public Vector3 position
        {
            get => _parent == null ? _lp : _parent.localToWorldMatrix.MultiplyPoint3x4(_lp);
            set => _lp = _parent == null ? value : _parent.worldToLocalMatrix.MultiplyPoint3x4(value);
        }

        public Quaternion rotation
        {
            get => _parent == null ? _lr : _parent.rotation * _lr;
            set => _lr = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        /// <summary>
        /// Scale is multiplied axis by axis and ignores any ancestor's rotation. Unity's lossyScale
        /// accounts for rotated parents, so this stub matches Unity only when no ancestor is
        /// rotated relative to its child's axes. SetParent's world-scale restore below inherits the
        /// same limit.
        /// </summary>
        public Vector3 lossyScale => _parent == null ? _ls : Vector3.Scale(_parent.lossyScale, _ls);

        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 right => rotation * Vector3.right;

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 m = Matrix4x4.TRS(_lp, _lr, _ls);
                return _parent == null ? m : _parent.localToWorldMatrix * m;
            }
        }

        public Matrix4x4 worldToLocalMatrix
        {
            get
            {
                Matrix4x4 m = Matrix4x4.InverseTRS(_lp, _lr, _ls);
                return _parent == null ? m : m * _parent.worldToLocalMatrix;
            }
        }

        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);
        public Vector3 TransformDirection(Vector3 d) => rotation * d;

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public void SetParent(Transform parent) => SetParent(parent, true);

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (ReferenceEquals(parent, _parent)) return;
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            Engine.Refresh(gameObject, () =>
            {
                _parent?.children.Remove(this);
                _parent = parent;
                parent?.children.Add(this);
            });
            if (!worldPositionStays) return;
            position = pos;
            rotation = rot;
            Vector3 ps = parent == null ? Vector3.one : parent.lossyScale;
            _ls = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
        }

        private static float Div(float a, float b) => b == 0f ? a : a / b;
    }
}
