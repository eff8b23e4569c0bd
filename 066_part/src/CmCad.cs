/*
 * Forwards every drawing call to another ICad and maps plan coordinates on the way. Each x or y is
 * shifted by OX or OY and then scaled by K. Lengths such as radius, text height, z, line width and
 * block scale are only scaled, and angles pass through unchanged. Calls that carry no geometry go
 * straight to the wrapped object.
 */
using System;
using System.Collections.Generic;

public class CmCad : Etabs.Sdk.ICad {
    readonly Etabs.Sdk.ICad _b;
    /// <summary>
    /// Offsets added before scaling, in the caller's units; both start at zero.
    /// </summary>
    public double OX, OY;
    /// <summary>
    /// Scale from caller units to drawing units, e.g. 1000 becomes 100.
    /// </summary>
    const double K = 0.1;

    public CmCad(Etabs.Sdk.ICad b) { _b = b; }
    /// <summary>
    /// Shifts first, then scales: with OX = 500, x = 1000 gives (1000 + 500) * 0.1 = 150.
    /// </summary>
    double X(double x) { return (x + OX) * K; }
    double Y(double y) { return (y + OY) * K; }

    public string DrawingPath { get { return _b.DrawingPath; } }
    public object Application { get { return _b.Application; } }
    public object Document { get { return _b.Document; } }
    public object ModelSpace { get { return _b.ModelSpace; } }

    public void Layer(string name) { _b.Layer(name); }
    public void Layer(string name, int colorIndex) { _b.Layer(name, colorIndex); }

    public object Line(double x1, double y1, double x2, double y2) { return _b.Line(X(x1), Y(y1), X(x2), Y(y2)); }
    public object Line3d(double x1, double y1, double z1, double x2, double y2, double z2)
    { return _b.Line3d(X(x1), Y(y1), z1 * K, X(x2), Y(y2), z2 * K); }
    /// <summary>
    /// The centre is mapped like a point, but the radius is only scaled, because a length does not
    /// take the offset.
    /// </summary>
    public object Circle(double cx, double cy, double r) { return _b.Circle(X(cx), Y(cy), r * K); }
    public object Arc(double cx, double cy, double r, double a0, double a1) { return _b.Arc(X(cx), Y(cy), r * K, a0, a1); }
    public object Polyline(double[] xy, bool closed)
    {
        var r = new double[xy.Length];
        // Walks the array as x,y pairs; for an odd length the last slot keeps its default 0.
        for (int i = 0; i + 1 < xy.Length; i += 2) { r[i] = X(xy[i]); r[i + 1] = Y(xy[i + 1]); }
        return _b.Polyline(r, closed);
    }
    public object Rectangle(double x1, double y1, double x2, double y2) { return _b.Rectangle(X(x1), Y(y1), X(x2), Y(y2)); }
    /// <summary>
    /// Text height is a length, so only K applies to it.
    /// </summary>
    public object Text(string text, double x, double y, double height) { return _b.Text(text, X(x), Y(y), height * K); }
    public void TextStyle(string name, string fontFile) { _b.TextStyle(name, fontFile); }
    public object Point(double x, double y) { return _b.Point(X(x), Y(y)); }

    public bool HasBlock(string name) { return _b.HasBlock(name); }
    /// <summary>
    /// Block scale is multiplied by K so the block keeps its size relative to the mapped geometry;
    /// rotation is left as given.
    /// </summary>
    public object InsertBlock(string name, double x, double y, double scale, double rot)
    { return _b.InsertBlock(name, X(x), Y(y), scale * K, rot); }

    public object Call(object target, string method, params object[] args) { return _b.Call(target, method, args); }
    public object Get(object target, string property) { return _b.Get(target, property); }
    public void Set(object target, string property, object value)
    {
        // Only these four property names are remapped; any other property passes through as given.
        // Widths and heights are scaled, while alignment and insertion points are mapped like
        // other points.
        if (property == "ConstantWidth" || property == "Height") value = Convert.ToDouble(value) * K;
        else if (property == "TextAlignmentPoint" || property == "InsertionPoint")
        {
            // The cast throws if the value is not a double array; a 2-element point is returned
            // with z = 0.
            var p = (double[])value;
            value = new double[] { X(p[0]), Y(p[1]), p.Length > 2 ? p[2] * K : 0 };
        }
        _b.Set(target, property, value);
    }
    public void Command(string command) { _b.Command(command); }
    public void ZoomExtents() { _b.ZoomExtents(); }
    public void Save() { _b.Save(); }
    public void SaveAs(string path) { _b.SaveAs(path); }

    public System.Collections.Generic.IList<string> GetLayers() { return _b.GetLayers(); }
    public System.Collections.Generic.IList<string> GetBlocks() { return _b.GetBlocks(); }
}
