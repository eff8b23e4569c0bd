// Stand-in for AutoCAD: the model space of a drawing (AcadModelSpace), where entities are added. Points are
// double[3] (x, y, z) and angles radians, as the ActiveX interface takes them; a new entity goes on the
// active layer.
using System;
using System.Collections.Generic;
using System.Linq;

namespace AutoCAD
{
    public class ModelSpace
    {
        readonly Document _doc;
        readonly List<Entity> _items = new List<Entity>();
        internal ModelSpace(Document doc) { _doc = doc; }

        internal IList<Entity> All { get { return _items; } }
        public int Count { get { return _items.Count; } }
        public Entity Item(int index) { return _items[index]; }

        internal T Add<T>(T e) where T : Entity
        {
            e.Owner = this;
            e.Layer = _doc.ActiveLayer.Name;
            if (e is Text t) t.StyleName = _doc.ActiveTextStyle.Name;
            _items.Add(e);
            return e;
        }

        internal void Remove(Entity e) { _items.Remove(e); }

        public Line AddLine(double[] start, double[] end) { return Add(new Line { StartPoint = P(start), EndPoint = P(end) }); }
        public Circle AddCircle(double[] center, double radius) { return Add(new Circle { Center = P(center), Radius = radius }); }

        public Arc AddArc(double[] center, double radius, double startAngle, double endAngle)
        {
            return Add(new Arc { Center = P(center), Radius = radius, StartAngle = startAngle, EndAngle = endAngle });
        }

        /// <summary>Vertices as flat x, y pairs.</summary>
        public LWPolyline AddLightWeightPolyline(double[] xy)
        {
            if (xy == null || xy.Length < 4 || xy.Length % 2 != 0) throw new ArgumentException("Invalid vertex list");
            return Add(new LWPolyline { Coordinates = (double[])xy.Clone() });
        }

        public Text AddText(string text, double[] insertion, double height)
        {
            return Add(new Text { TextString = text ?? "", InsertionPoint = P(insertion), TextAlignmentPoint = P(insertion), Height = height });
        }

        public Point AddPoint(double[] point) { return Add(new Point { Coordinates = P(point) }); }

        public BlockReference InsertBlock(double[] insertion, string name, double xScale, double yScale, double zScale, double rotation)
        {
            _doc.Blocks.Item(name);
            // This stub keeps only the X scale factor and ignores yScale and zScale, unlike
            // AutoCAD, whose InsertBlock sets the X, Y and Z scale factors of the new block
            // reference.
            return Add(new BlockReference { Name = name, InsertionPoint = P(insertion), XScaleFactor = xScale, Rotation = rotation });
        }

        /// <summary>{ minX, minY, maxX, maxY } of everything drawn; zeros for an empty drawing.</summary>
        internal double[] Extents()
        {
            var xs = new List<double>(); var ys = new List<double>();
            foreach (var e in _items) e.Bounds(xs, ys);
            if (xs.Count == 0) return new double[4];
            return new[] { xs.Min(), ys.Min(), xs.Max(), ys.Max() };
        }

        static double[] P(double[] p)
        {
            if (p == null || p.Length < 2) throw new ArgumentException("Invalid point");
            return new[] { p[0], p[1], p.Length > 2 ? p[2] : 0 };
        }
    }
}
