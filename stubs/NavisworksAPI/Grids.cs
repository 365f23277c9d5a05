// Stand-in for the Navisworks API: the document's grid systems and their levels.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Navisworks.Api
{
    public class GridLevel
    {
        public GridLevel(string displayName, double elevation) { DisplayName = displayName; Elevation = elevation; }
        public string DisplayName { get; }
        /// <summary>Above the system's origin.</summary>
        public double Elevation { get; }
    }

    public class GridLevelCollection : List<GridLevel> { }

    public class GridSystem
    {
        public GridSystem(string displayName, Point3D origin) { DisplayName = displayName; Origin = origin; }
        public string DisplayName { get; }
        public Point3D Origin { get; }
        public GridLevelCollection Levels { get; } = new GridLevelCollection();
        private readonly List<(string Name, bool AlongY, double At)> _lines = new List<(string, bool, double)>();

        /// <summary>Stand-in builder: a straight grid line, running along Y at x = at, or along X at y = at.</summary>
        public GridSystem AddLine(string name, bool alongY, double at) { _lines.Add((name, alongY, at)); return this; }

        /// <summary>The crossing of the nearest line of each direction, named "X-line-Y-line"; null without both.</summary>
        public GridIntersection ClosestIntersection(Point3D point)
        {
            var x = _lines.Where(l => l.AlongY).OrderBy(l => System.Math.Abs(l.At - point.X)).FirstOrDefault();
            var y = _lines.Where(l => !l.AlongY).OrderBy(l => System.Math.Abs(l.At - point.Y)).FirstOrDefault();
            if (x.Name == null || y.Name == null) return null;
            return new GridIntersection(x.Name + "-" + y.Name, new Point3D(x.At, y.At, point.Z));
        }
    }

    public class GridIntersection
    {
        internal GridIntersection(string displayName, Point3D position) { DisplayName = displayName; Position = position; }
        public string DisplayName { get; }
        public Point3D Position { get; }
    }

    public class FileSaveEventArgs : System.EventArgs
    {
        internal FileSaveEventArgs(string fileName) { FileName = fileName; }
        public string FileName { get; }
    }
}

namespace Autodesk.Navisworks.Api.DocumentParts
{
    public class DocumentGrids
    {
        public List<GridSystem> Systems { get; } = new List<GridSystem>();
        public GridSystem ActiveSystem { get; set; }
    }
}
