// Stand-in for the Navisworks API: cameras (viewpoints), the document's current viewpoint, the 3D view
// with its projection, picking and redlines, saved viewpoints, and section (clip) planes. The camera
// is a real pinhole/orthographic model; picking hits the items' bounding boxes.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Navisworks.Api.Interop;

namespace Autodesk.Navisworks.Api
{
    public enum ViewpointProjection { Perspective, Orthographic }
    public enum ViewpointRenderStyle { Shaded, FullRender, Wireframe, HiddenLine }
    public enum ClipPlaneSetMode { Individual, Box }
    public enum ClipPlaneState { Disabled, Enabled }
    public enum ClipPlaneAlignment { Top, Bottom, Front, Back, Left, Right, UserSpecified }
    [Flags] public enum ViewRedrawRequests { None = 0, Render = 1, OverlayRender = 2, All = 3 }

    public class ClipPlane : NativeHandle
    {
        public ClipPlaneState State { get; set; }
        public ClipPlaneAlignment Alignment { get; private set; } = ClipPlaneAlignment.UserSpecified;
        /// <summary>The point of the plane nearest the origin: the plane is normal·p = distance.</summary>
        public Point3D Origin => new Point3D(Normal.X * Distance, Normal.Y * Distance, Normal.Z * Distance);
        public UnitVector3D Normal { get; private set; } = new UnitVector3D(0, 0, 1);
        public double Distance { get; private set; }

        public void Initialize(ClipPlaneAlignment alignment, UnitVector3D normal, double distance)
        {
            Alignment = alignment; Normal = normal; Distance = distance;
        }

        /// <summary>The side the normal points to is kept: a point is cut away where normal·p &lt; distance.</summary>
        public bool Clips(Point3D p) => State == ClipPlaneState.Enabled && Normal.X * p.X + Normal.Y * p.Y + Normal.Z * p.Z < Distance;

        internal ClipPlane Copy() => new ClipPlane { State = State, Alignment = Alignment, Normal = Normal, Distance = Distance };
    }

    /// <summary>The six section planes of a viewpoint.</summary>
    public class ClipPlaneSet : NativeHandle
    {
        private readonly List<ClipPlane> _planes = Enumerable.Range(0, 6).Select(_ => new ClipPlane()).ToList();
        public bool Enabled { get; set; }
        public bool Linked { get; set; }
        public ClipPlaneSetMode Mode { get; set; }
        public int Size() => _planes.Count;
        public ClipPlane Get(int index) => _planes[index];
        /// <summary>Whether an enabled plane of an enabled set cuts the point away.</summary>
        public bool Clips(Point3D p) => Enabled && _planes.Any(plane => plane.Clips(p));

        internal ClipPlaneSet Copy()
        {
            var copy = new ClipPlaneSet { Enabled = Enabled, Linked = Linked, Mode = Mode };
            for (int i = 0; i < _planes.Count; i++) copy._planes[i] = _planes[i].Copy();
            return copy;
        }
    }

    public class Viewpoint : NativeHandle
    {
        private Vector3D _direction = new Vector3D(0, 1, 0);
        private Vector3D _up = new Vector3D(0, 0, 1);

        public Point3D Position { get; set; } = new Point3D(0, -10, 0);
        public ViewpointProjection Projection { get; set; }
        /// <summary>Perspective: the vertical field of view in radians; orthographic: the height seen.</summary>
        public double HeightField { get; set; } = Math.PI / 4;
        public double AspectRatio { get; set; } = 16.0 / 9.0;
        public ViewpointRenderStyle RenderStyle { get; set; }
        public Tool Tool { get; set; }
        public ClipPlaneSet ClipPlanes { get; set; } = new ClipPlaneSet();
        public bool ContainsVisibilityOverrides { get; set; }
        public bool ContainsAppearanceOverrides { get; set; }
        public Vector3D Direction => _direction;
        public Vector3D Up => _up;

        public void AlignDirection(Vector3D direction)
        {
            if (direction.Length < 1e-12) return;
            _direction = direction.Normalize();
            _up = Orthogonal(_up, _direction);
        }

        public void AlignUp(Vector3D up)
        {
            if (up.Length < 1e-12) return;
            _up = Orthogonal(up.Normalize(), _direction);
        }

        private static Vector3D Orthogonal(Vector3D up, Vector3D direction)
        {
            Vector3D v = up.Subtract(direction.Multiply(up.Dot(direction)));
            if (v.Length < 1e-9) v = Math.Abs(direction.Z) < 0.9 ? new Vector3D(0, 0, 1).Subtract(direction.Multiply(direction.Z)) : new Vector3D(1, 0, 0).Subtract(direction.Multiply(direction.X));
            return v.Normalize();
        }

        /// <summary>Backs the camera off along its direction until the box fits the view.</summary>
        public void ZoomBox(BoundingBox3D box)
        {
            if (box == null || box.IsEmpty) return;
            double radius = Math.Max(box.Size.Length / 2, 1e-6);
            double distance = Projection == ViewpointProjection.Perspective ? radius / Math.Tan(Math.Min(HeightField, AspectRatio * HeightField) / 2) : radius * 2;
            if (Projection == ViewpointProjection.Orthographic) HeightField = radius * 2;
            Position = box.Center.Add(_direction.Multiply(-distance));
        }

        public string GetCamera() => string.Format(CultureInfo.InvariantCulture,
            "{{\"Type\":\"Camera\",\"Projection\":\"{0}\",\"Position\":[{1},{2},{3}],\"ViewDirection\":[{4},{5},{6}],\"UpDirection\":[{7},{8},{9}],\"HeightField\":{10},\"AspectRatio\":{11}}}",
            Projection, Position.X, Position.Y, Position.Z, _direction.X, _direction.Y, _direction.Z, _up.X, _up.Y, _up.Z, HeightField, AspectRatio);

        public Viewpoint CreateCopy() => new Viewpoint
        {
            Position = Position, _direction = _direction, _up = _up, Projection = Projection, HeightField = HeightField, AspectRatio = AspectRatio,
            RenderStyle = RenderStyle, Tool = Tool, ClipPlanes = ClipPlanes.Copy(),
            ContainsVisibilityOverrides = ContainsVisibilityOverrides, ContainsAppearanceOverrides = ContainsAppearanceOverrides,
        };

        // Half the width and height seen at a distance in front of the camera.
        internal (double halfWidth, double halfHeight) Extent(double distance)
        {
            double h = Projection == ViewpointProjection.Perspective ? distance * Math.Tan(HeightField / 2) : HeightField / 2;
            return (h * AspectRatio, h);
        }

        internal Vector3D Right => _direction.Cross(_up).Normalize();
    }

    /// <summary>The document's current camera.</summary>
    public class DocumentCurrentViewpoint
    {
        /// <summary>
        /// The camera given out here can be changed in place, unlike Navisworks, where the current
        /// viewpoint's Value is read-only and a change is made on a copy that is then passed to
        /// CopyFrom.
        /// </summary>
        public Viewpoint Value { get; private set; } = new Viewpoint();
        public Viewpoint CreateCopy() => Value.CreateCopy();
        public void CopyFrom(Viewpoint viewpoint) => Value = viewpoint.CreateCopy();
        public static explicit operator Viewpoint(DocumentCurrentViewpoint current) => current.Value;
    }

    public class ProjectionResult
    {
        internal ProjectionResult(double x, double y, double depth) { X = x; Y = y; Depth = depth; }
        public double X { get; }
        public double Y { get; }
        /// <summary>-1 at the near plane, 1 at the far plane.</summary>
        public double Depth { get; }
    }

    public class PickItemResult
    {
        internal PickItemResult(ModelItem item, Point3D point) { ModelItem = item; Point = point; }
        public ModelItem ModelItem { get; }
        public Point3D Point { get; }
    }

    /// <summary>The 3D view: a window of Width x Height pixels onto the document's current viewpoint.</summary>
    public partial class View
    {
        private readonly Document _document;
        private string _redlines = "{\"Type\":\"RedlineCollection\",\"Version\":1,\"Values\":[]}";
        internal const double Near = 0.01, Far = 1e6;

        internal View(Document document) { _document = document; }

        /// <summary>The window of the 3D view; none in the stand-in.</summary>
        public IntPtr Handle => IntPtr.Zero;
        public int Width { get; set; } = 1280;
        public int Height { get; set; } = 720;
        private LcOaViewer Viewer => new LcOaViewer(this);
        internal Viewpoint Camera => _document.CurrentViewpoint.Value;

        public Viewpoint CreateViewpointCopy() => Camera.CreateCopy();
        public void CopyViewpointFrom(Viewpoint viewpoint) => _document.CurrentViewpoint.CopyFrom(viewpoint);
        /// <summary>The stand-in draws nothing, so there is nothing to redraw.</summary>
        public void RequestDelayedRedraw(ViewRedrawRequests requests) { }
        public string GetRedlines() => _redlines;

        /// <summary>Takes redlines given as the JSON collection the host writes; anything else is refused.</summary>
        public bool TrySetRedlines(string redlines)
        {
            if (redlines == null || !redlines.TrimStart().StartsWith("{") || !redlines.Contains("\"RedlineCollection\"")) return false;
            _redlines = redlines;
            return true;
        }

        /// <summary>Where a point falls in the window (pixels, Y down); null behind the camera.</summary>
        public ProjectionResult ProjectPoint(Point3D point, bool clampToWindow, bool allowBehind)
        {
            Viewpoint c = Camera;
            Vector3D offset = point.Subtract(c.Position);
            double distance = offset.Dot(c.Direction);
            if (distance <= 0 && c.Projection == ViewpointProjection.Perspective && !allowBehind) return null;
            (double hw, double hh) = c.Extent(Math.Max(distance, 1e-9));
            double x = (0.5 + offset.Dot(c.Right) / (2 * hw)) * Width;
            double y = (0.5 - offset.Dot(c.Up) / (2 * hh)) * Height;
            if (clampToWindow) { x = Math.Max(0, Math.Min(Width, x)); y = Math.Max(0, Math.Min(Height, y)); }
            double depth = 2 * (distance - Near) / (Far - Near) - 1;
            return new ProjectionResult(x, y, depth);
        }

        /// <summary>The nearest item whose box the ray through the pixel hits, and where.</summary>
        public PickItemResult PickItemFromPoint(int x, int y)
        {
            Viewpoint c = Camera;
            (double hw, double hh) = c.Extent(1);
            Vector3D across = c.Right.Multiply((x / (double)Width - 0.5) * 2 * hw).Add(c.Up.Multiply((0.5 - y / (double)Height) * 2 * hh));
            Point3D origin = c.Projection == ViewpointProjection.Perspective ? c.Position : c.Position.Add(across);
            Vector3D ray = c.Projection == ViewpointProjection.Perspective ? c.Direction.Add(across).Normalize() : c.Direction;
            PickItemResult best = null;
            double bestT = double.MaxValue;
            foreach (ModelItem item in _document.Models.SelectMany(m => m.RootItem.DescendantsAndSelf).Where(i => i.Geometry != null))
            {
                double? t = Hit(item.Geometry, origin, ray);
                if (t != null && t < bestT) { bestT = t.Value; best = new PickItemResult(item, origin.Add(ray.Multiply(t.Value))); }
            }
            return best;
        }

        private static double? Hit(BoundingBox3D box, Point3D o, Vector3D d)
        {
            double tMin = 0, tMax = double.MaxValue;
            double[] origin = { o.X, o.Y, o.Z }, dir = { d.X, d.Y, d.Z }, min = { box.Min.X, box.Min.Y, box.Min.Z }, max = { box.Max.X, box.Max.Y, box.Max.Z };
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(dir[i]) < 1e-12) { if (origin[i] < min[i] || origin[i] > max[i]) return null; continue; }
                double t1 = (min[i] - origin[i]) / dir[i], t2 = (max[i] - origin[i]) / dir[i];
                tMin = Math.Max(tMin, Math.Min(t1, t2));
                tMax = Math.Min(tMax, Math.Max(t1, t2));
                if (tMin > tMax) return null;
            }
            return tMin;
        }
    }

    public partial class SavedViewpoint
    {
        public SavedViewpoint() { }
        public SavedViewpoint(Viewpoint viewpoint) { Viewpoint = viewpoint.CreateCopy(); }
        public Viewpoint Viewpoint { get; private set; }
        internal string Redlines { get; set; }
        public bool ContainsVisibilityOverrides => Viewpoint?.ContainsVisibilityOverrides ?? false;
        public bool ContainsAppearanceOverrides => Viewpoint?.ContainsAppearanceOverrides ?? false;
    }
}

namespace Autodesk.Navisworks.Api.DocumentParts
{
    public partial class DocumentSavedViewpoints
    {
        public FolderItem Value => RootItem;

        /// <summary>The saved item with that Guid anywhere under the root, or null.</summary>
        public SavedItem ResolveGuid(Guid guid) => RootItem.Find(guid);

        public void AddCopy(GroupItem parent, SavedItem item) => Insert(parent, parent.Children.Count, item.CreateCopy());
        public void AddCopy(SavedItem item) => AddCopy(RootItem, item);

        public void ReplaceWithCopy(GroupItem parent, int index, SavedItem item)
        {
            SavedItem copy = item.CreateCopy();
            copy.Parent = parent;
            parent.Children.RemoveAt(index);
            parent.Children.Insert(index, copy);
        }

        public void Move(GroupItem oldParent, int oldIndex, GroupItem newParent, int newIndex)
        {
            SavedItem item = oldParent.Children[oldIndex];
            oldParent.Children.RemoveAt(oldIndex);
            Insert(newParent, newIndex, item);
        }

        /// <summary>Replaces the saved viewpoint's camera with the document's current one.</summary>
        public void ReplaceFromCurrentView(SavedViewpoint item)
        {
            var copy = (SavedViewpoint)item.CreateCopy();
            var updated = new SavedViewpoint(Application.MainDocument.CurrentViewpoint.Value) { DisplayName = copy.DisplayName, Guid = copy.Guid };
            updated.Comments.AddRange(copy.Comments);
            GroupItem parent = item.Parent ?? RootItem;
            ReplaceWithCopy(parent, parent.Children.IndexOf(item), updated);
        }

        /// <summary>A new saved viewpoint of the current camera with what the views hide and colour now.</summary>
        public SavedViewpoint CaptureRuntimeOverrides()
        {
            Document document = Application.MainDocument;
            Viewpoint camera = document.CurrentViewpoint.CreateCopy();
            camera.ContainsVisibilityOverrides = camera.ContainsAppearanceOverrides = true;
            return new SavedViewpoint(camera) { Guid = Guid.NewGuid(), Appearance = document.Models.Appearance.Copy() };
        }

        private static void Insert(GroupItem parent, int index, SavedItem item)
        {
            item.Parent = parent;
            parent.Children.Insert(Math.Min(index, parent.Children.Count), item);
        }
    }
}

namespace Autodesk.Navisworks.Api.Interop
{
    public enum LcUCIPExecutionContext { ISREQUIRED, ISOPTIONAL }

    /// <summary>The host's own commands by id (its navigation tools); the stand-in has none to run.</summary>
    public static class LcRmFrameworkInterface
    {
        /// <summary>
        /// Reports success for any command id, known or not, and runs nothing, whereas the host
        /// carries out the named command.
        /// </summary>
        public static bool ExecuteCommand(string commandId, LcUCIPExecutionContext context) => true;
    }

    /// <summary>The native viewer behind a View (reached by reflection from its non-public Viewer property).</summary>
    public class LcOaViewer
    {
        internal LcOaViewer(View view) { View = view; }
        internal View View { get; }
        public LcOaCamera GetAspectMappedCamera() => new LcOaCamera(View.Camera.CreateCopy(), View.Width / (double)Math.Max(1, View.Height));
    }

    public class LcOaCamera : IDisposable
    {
        private readonly Viewpoint _camera;
        internal LcOaCamera(Viewpoint camera, double aspect) { _camera = camera; _camera.AspectRatio = aspect; }
        public Point3D GetPosition() => _camera.Position;
        public Vector3D RightVector() => _camera.Right;
        public Vector3D UpVector() => _camera.Up;
        public double DistanceAlongViewDir(Point3D p) => p.Subtract(_camera.Position).Dot(_camera.Direction);
        public double GetHorizontalExtentAtDistance(double d) => 2 * _camera.Extent(d).halfWidth;
        public double GetVerticalExtentAtDistance(double d) => 2 * _camera.Extent(d).halfHeight;
        public double GetRightOffsetAtDistance(double d) => 0;
        public double GetUpOffsetAtDistance(double d) => 0;
        public void Dispose() { }
    }

    /// <summary>
    /// Redline coordinates: screen and window space are pixels with Y down; camera space runs from -1 to 1
    /// across the view with Y up.
    /// </summary>
    internal static class LcOpRedline
    {
        public static Point2D ScreenToWindowSpace(LcOaViewer viewer, Point2D p) => new Point2D(p.X, p.Y);
        public static Point2D WindowToScreenSpace(LcOaViewer viewer, Point2D p) => new Point2D(p.X, p.Y);
        public static Point2D WindowToCameraSpace(LcOaViewer viewer, Point2D p) =>
            new Point2D(2 * p.X / viewer.View.Width - 1, 1 - 2 * p.Y / viewer.View.Height);
        public static Point2D CameraToWindowSpace(LcOaViewer viewer, Point2D p) =>
            new Point2D((p.X + 1) / 2 * viewer.View.Width, (1 - p.Y) / 2 * viewer.View.Height);
    }
}
