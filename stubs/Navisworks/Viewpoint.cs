// Stands in for Navisworks: viewpoints, their section (clip planes) and the current viewpoint.
using System;
using System.Linq;

namespace Autodesk.Navisworks.Api
{
    public enum ClipPlaneAlignment { None, Top, Bottom, Front, Back, Left, Right, View, Surface, Line, Custom }

    public enum ClipPlaneSetMode { Planes, Box }

    public class ClipPlane
    {
        public bool Enabled { get; set; }
        public ClipPlaneAlignment Alignment { get; set; }
        public UnitVector3D Normal { get; set; } = new UnitVector3D(0, 0, -1);
        public Point3D Origin { get; set; } = new Point3D(0, 0, 0);

        public void Reset()
        {
            Enabled = false;
            Alignment = ClipPlaneAlignment.None;
            Normal = new UnitVector3D(0, 0, -1);
            Origin = new Point3D(0, 0, 0);
        }

        public void AlignToPick(ClipPlaneAlignment alignment, Point3D origin, UnitVector3D normal)
        {
            Alignment = alignment;
            Origin = origin;
            Normal = normal;
        }

        internal ClipPlane Copy() => (ClipPlane)MemberwiseClone();
    }

    /// <summary>Six section planes and a section box; a set read from a viewpoint is read-only.</summary>
    public class ClipPlaneSet
    {
        private ClipPlane[] _planes = Enumerable.Range(0, 6).Select(i => new ClipPlane()).ToArray();
        private bool _enabled, _linked;
        private ClipPlaneSetMode _mode;
        private BoundingBox3D _box = new BoundingBox3D();
        private int _current;

        public bool IsReadOnly { get; private set; }
        public bool Enabled { get => _enabled; set { Write(); _enabled = value; } }
        public bool Linked { get => _linked; set { Write(); _linked = value; } }
        public ClipPlaneSetMode Mode { get => _mode; set { Write(); _mode = value; } }
        public BoundingBox3D Box { get => _box; set { Write(); _box = value ?? new BoundingBox3D(); } }
        public int CurrentPlaneIndex { get => _current; set { Write(); _current = value; } }

        public int Size() => _planes.Length;

        public ClipPlane Get(int index) => IsReadOnly ? _planes[index].Copy() : _planes[index];

        public void CopyFrom(ClipPlaneSet other)
        {
            Write();
            _planes = other._planes.Select(p => p.Copy()).ToArray();
            _enabled = other._enabled;
            _linked = other._linked;
            _mode = other._mode;
            _box = other._box;
            _current = other._current;
        }

        internal ClipPlaneSet ReadOnlyCopy()
        {
            var copy = new ClipPlaneSet();
            copy.CopyFrom(this);
            copy.IsReadOnly = true;
            return copy;
        }

        private void Write()
        {
            if (IsReadOnly) throw new InvalidOperationException("The clip plane set is read-only.");
        }
    }

    public enum ViewpointProjection { Perspective, Orthographic }

    public class Viewpoint
    {
        private ClipPlaneSet _clipPlanes = new ClipPlaneSet();

        public Point3D Position { get; set; } = new Point3D(0, 0, 0);
        public ViewpointProjection Projection { get; set; }
        public bool HasFocalDistance => FocalDistance > 0;
        public double FocalDistance { get; set; }
        public double HorizontalExtentAtFocalDistance { get; set; }
        public double VerticalExtentAtFocalDistance { get; set; }

        /// <summary>Read as a read-only copy; written back whole.</summary>
        public ClipPlaneSet ClipPlanes
        {
            get => _clipPlanes.ReadOnlyCopy();
            set { var copy = new ClipPlaneSet(); copy.CopyFrom(value); _clipPlanes = copy; }
        }

        public Viewpoint CreateCopy()
        {
            var copy = (Viewpoint)MemberwiseClone();
            copy.ClipPlanes = _clipPlanes;
            return copy;
        }
    }
}

namespace Autodesk.Navisworks.Api.DocumentParts
{
    /// <summary>The document's current viewpoint; changes to it raise Changed.</summary>
    public class DocumentCurrentViewpoint
    {
        public Viewpoint Value { get; private set; } = new Viewpoint();

        public event EventHandler<EventArgs> Changed;

        public Viewpoint CreateCopy() => Value.CreateCopy();

        public void CopyFrom(Viewpoint viewpoint)
        {
            Value = viewpoint.CreateCopy();
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }
}
