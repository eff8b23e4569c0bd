// Stand-in for AutoCAD: the open drawings (AcadDocuments).
using System;
using System.Collections.Generic;
using System.IO;

namespace AutoCAD
{
    public class Documents
    {
        readonly List<Document> _docs = new List<Document>();
        int _made;

        public int Count { get { return _docs.Count; } }
        public Document Item(int index) { return _docs[index]; }

        /// <summary>A new unsaved drawing, Drawing1.dwg, Drawing2.dwg ...</summary>
        public Document Add() { return Open(new Document(this, "Drawing" + (++_made) + ".dwg", "")); }

        /// <summary>A template's content is not read: the new drawing starts empty.</summary>
        public Document Add(string template) { return Add(); }

        /// <summary>Opens a DXF drawing this stand-in wrote (any name, .dwg included).</summary>
        public Document Open(string path, bool readOnly)
        {
            if (!File.Exists(path)) throw new FileNotFoundException("Drawing not found", path);
            var doc = new Document(this, Path.GetFileName(path), Path.GetFullPath(path));
            Dxf.Read(doc, path);
            return Open(doc);
        }

        Document Open(Document doc) { _docs.Add(doc); return doc; }
        internal void Closed(Document doc) { _docs.Remove(doc); }
    }
}
