/*
 * Satisfies ICad when the host is not the CAD program, so nothing is drawn or opened. Every
 * property getter and method throws the InvalidOperationException that HostMismatch.Error builds
 * from the fixed CAD host name and the host recorded at construction. The message names both hosts
 * so the plugin can be rewritten against the host that is really running.
 */
using System;
using System.Collections.Generic;
using Etabs.Sdk;

namespace Etabs.PluginHost.CA
{
    // Stands in for the CAD program when the plugin runs under another host:
    // every use reports the mismatch by name.
    internal class MissingCad : ICad
    {
        /// <summary>
        /// Used only in the error message; a null or blank value shows as the placeholder that
        /// HostMismatch.Show substitutes.
        /// </summary>
        private readonly string _actualHost;

        public MissingCad(string actualHost)
        {
            _actualHost = actualHost;
        }

        /// <summary>
        /// Returns the exception instead of throwing it, so each member can write throw Fail().
        /// Members with a return type then compile without a return value, and a new exception is
        /// built on every call.
        /// </summary>
        private Exception Fail()
        {
            return HostMismatch.Error("اتوکد", _actualHost);
        }

        /// <summary>
        /// Even reading a property fails, so a plugin cannot probe this host without hitting the
        /// mismatch error.
        /// </summary>
        public string DrawingPath { get { throw Fail(); } }
        public object Application { get { throw Fail(); } }
        public object Document { get { throw Fail(); } }
        public object ModelSpace { get { throw Fail(); } }

        public void Layer(string name) { throw Fail(); }
        public void Layer(string name, int colorIndex) { throw Fail(); }
        public object Line(double x1, double y1, double x2, double y2) { throw Fail(); }
        public object Line3d(double x1, double y1, double z1, double x2, double y2, double z2) { throw Fail(); }
        public object Circle(double centerX, double centerY, double radius) { throw Fail(); }
        public object Arc(double centerX, double centerY, double radius, double startDegrees, double endDegrees) { throw Fail(); }
        public object Polyline(double[] xy, bool closed) { throw Fail(); }
        public object Rectangle(double x1, double y1, double x2, double y2) { throw Fail(); }
        public object Text(string text, double x, double y, double height) { throw Fail(); }
        public void TextStyle(string name, string fontFile) { throw Fail(); }
        public object Point(double x, double y) { throw Fail(); }
        public bool HasBlock(string name) { throw Fail(); }
        public object InsertBlock(string name, double x, double y, double scale, double rotationDegrees) { throw Fail(); }
        public object Call(object target, string method, params object[] args) { throw Fail(); }
        public object Get(object target, string property) { throw Fail(); }
        public void Set(object target, string property, object value) { throw Fail(); }
        public void Command(string command) { throw Fail(); }
        public void ZoomExtents() { throw Fail(); }
        public void Save() { throw Fail(); }
        public void SaveAs(string path) { throw Fail(); }
        public IList<string> GetLayers() { throw Fail(); }
        public IList<string> GetBlocks() { throw Fail(); }
    }
}
