/*
 * ICad gives a control AutoCAD access through the host. It has drawing helpers that return the
 * created entity as object, layer, block and text-style calls, and file operations. Call, Get and
 * Set reach members by name on any object obtained here, such as Application, Document or a
 * returned entity.
 */
using System.Collections.Generic;

namespace Etabs.Sdk
{
    /// <summary>دسترسیِ کنترل به اتوکد؛ میزبان (AutoCadAccess) آن را پیاده می‌کند.</summary>
    public interface ICad
    {
        string DrawingPath { get; }
        object Application { get; }
        object Document { get; }
        object ModelSpace { get; }

        void Layer(string name);
        void Layer(string name, int colorIndex);
        object Line(double x1, double y1, double x2, double y2);
        object Line3d(double x1, double y1, double z1, double x2, double y2, double z2);
        object Circle(double centerX, double centerY, double radius);
        object Arc(double centerX, double centerY, double radius, double startDegrees, double endDegrees);
        object Polyline(double[] xy, bool closed);
        object Rectangle(double x1, double y1, double x2, double y2);
        object Text(string text, double x, double y, double height);
        void TextStyle(string name, string fontFile);
        object Point(double x, double y);
        bool HasBlock(string name);
        object InsertBlock(string name, double x, double y, double scale, double rotationDegrees);
        object Call(object target, string method, params object[] args);
        object Get(object target, string property);
        void Set(object target, string property, object value);
        void Command(string command);
        void ZoomExtents();
        void Save();
        void SaveAs(string path);
        IList<string> GetLayers();
        IList<string> GetBlocks();
    }
}
