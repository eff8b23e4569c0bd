// Stand-in for AutoCAD: the drawn entities (AcadLine, AcadCircle, AcadArc, AcadLWPolyline, AcadText, AcadPoint,
// AcadBlockReference) with the properties and methods the plug-ins set and call.
using System;
using System.Collections.Generic;

namespace AutoCAD
{
    public abstract class Entity
    {
        internal ModelSpace Owner;
        public string Layer { get; set; }
        public string Linetype { get; set; }
        public double LinetypeScale { get; set; } = 1;

        public void Delete() { Owner.Remove(this); }

        /// <summary>Scales the entity about a base point.</summary>
        public void ScaleEntity(double[] basePoint, double factor) { Scale(basePoint[0], basePoint[1], factor); }

        internal abstract void Scale(double bx, double by, double f);
        internal abstract void Bounds(List<double> xs, List<double> ys);

        /// <summary>
        /// Only x and y are moved and any z coordinate is left as it is, unlike AutoCAD's
        /// ScaleEntity, which scales about the base point in all three axes.
        /// </summary>
        internal static void Move(double[] p, double bx, double by, double f)
        {
            p[0] = bx + (p[0] - bx) * f; p[1] = by + (p[1] - by) * f;
        }
    }

    public class Line : Entity
    {
        public double[] StartPoint { get; set; }
        public double[] EndPoint { get; set; }
        internal override void Scale(double bx, double by, double f) { Move(StartPoint, bx, by, f); Move(EndPoint, bx, by, f); }
        internal override void Bounds(List<double> xs, List<double> ys) { xs.Add(StartPoint[0]); xs.Add(EndPoint[0]); ys.Add(StartPoint[1]); ys.Add(EndPoint[1]); }
    }

    public class Circle : Entity
    {
        public double[] Center { get; set; }
        public double Radius { get; set; }
        internal override void Scale(double bx, double by, double f) { Move(Center, bx, by, f); Radius *= f; }
        internal override void Bounds(List<double> xs, List<double> ys)
        {
            xs.Add(Center[0] - Radius); xs.Add(Center[0] + Radius); ys.Add(Center[1] - Radius); ys.Add(Center[1] + Radius);
        }
    }

    /// <summary>Counter-clockwise from StartAngle to EndAngle, radians.</summary>
    public class Arc : Circle
    {
        public double StartAngle { get; set; }
        public double EndAngle { get; set; }
    }

    public class LWPolyline : Entity
    {
        /// <summary>Flat x, y pairs.</summary>
        public double[] Coordinates { get; set; }
        public bool Closed { get; set; }
        public double ConstantWidth { get; set; }
        internal readonly Dictionary<int, double> Bulges = new Dictionary<int, double>();

        /// <summary>The bulge of the segment after a vertex: tan(a/4) of its arc.</summary>
        public void SetBulge(int index, double bulge)
        {
            if (index < 0 || index >= Coordinates.Length / 2) throw new ArgumentException("Invalid vertex index");
            Bulges[index] = bulge;
        }

        internal override void Scale(double bx, double by, double f)
        {
            for (int i = 0; i + 1 < Coordinates.Length; i += 2)
            {
                Coordinates[i] = bx + (Coordinates[i] - bx) * f; Coordinates[i + 1] = by + (Coordinates[i + 1] - by) * f;
            }
            ConstantWidth *= f;
        }

        internal override void Bounds(List<double> xs, List<double> ys)
        {
            for (int i = 0; i + 1 < Coordinates.Length; i += 2) { xs.Add(Coordinates[i]); ys.Add(Coordinates[i + 1]); }
        }
    }

    public class Text : Entity
    {
        public string TextString { get; set; }
        public double[] InsertionPoint { get; set; }
        /// <summary>Where a text that is not left aligned is anchored.</summary>
        public double[] TextAlignmentPoint { get; set; }
        public double Height { get; set; }
        public double Rotation { get; set; }
        public string StyleName { get; set; }
        /// <summary>0 left, 1 center, 2 right, 3 aligned, 4 middle, 5 fit, 6-14 top/middle/bottom left, center, right.</summary>
        public int Alignment { get; set; }

        internal override void Scale(double bx, double by, double f)
        {
            Move(InsertionPoint, bx, by, f); Move(TextAlignmentPoint, bx, by, f); Height *= f;
        }

        /// <summary>Rough box: characters 0.8 of the height wide, unrotated.</summary>
        internal override void Bounds(List<double> xs, List<double> ys)
        {
            double w = TextString.Length * Height * 0.8;
            int h = Alignment >= 6 ? (Alignment - 6) % 3 : Alignment == 4 ? 1 : Alignment;
            double[] at = Alignment == 0 ? InsertionPoint : TextAlignmentPoint;
            double left = at[0] - (h == 1 ? w / 2 : h == 2 ? w : 0);
            xs.Add(left); xs.Add(left + w); ys.Add(at[1]); ys.Add(at[1] + Height);
        }
    }

    public class Point : Entity
    {
        public double[] Coordinates { get; set; }
        internal override void Scale(double bx, double by, double f) { Move(Coordinates, bx, by, f); }
        internal override void Bounds(List<double> xs, List<double> ys) { xs.Add(Coordinates[0]); ys.Add(Coordinates[1]); }
    }

    public class BlockReference : Entity
    {
        public string Name { get; set; }
        public double[] InsertionPoint { get; set; }
        public double XScaleFactor { get; set; }
        public double Rotation { get; set; }
        /// <summary>
        /// Only XScaleFactor is multiplied, since this stub has no Y or Z factor, unlike AutoCAD,
        /// which scales a block reference uniformly in all of its scale factors.
        /// </summary>
        internal override void Scale(double bx, double by, double f) { Move(InsertionPoint, bx, by, f); XScaleFactor *= f; }
        internal override void Bounds(List<double> xs, List<double> ys) { xs.Add(InsertionPoint[0]); ys.Add(InsertionPoint[1]); }
    }
}
