// Stand-in for AutoCAD: the named tables of a drawing (AcadLayers, AcadTextStyles, AcadLinetypes, AcadBlocks)
// and their records.
using System;
using System.Collections.Generic;
using System.Linq;

namespace AutoCAD
{
    public class Table<T> where T : Record
    {
        readonly List<T> _items = new List<T>();
        readonly Func<string, T> _make;
        internal Table(Func<string, T> make) { _make = make; }

        public int Count { get { return _items.Count; } }
        internal IList<T> All { get { return _items; } }

        /// <summary>By index or by name; an absent name throws, as AutoCAD does.</summary>
        public T Item(object key)
        {
            if (key is string name)
            {
                var found = _items.FirstOrDefault(r => string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase));
                if (found == null) throw new ArgumentException("Key not found: " + name);
                return found;
            }
            return _items[Convert.ToInt32(key)];
        }

        /// <summary>Adds a record, or returns the one of that name.</summary>
        public T Add(string name)
        {
            if (string.IsNullOrWhiteSpace(name) || _make == null) throw new ArgumentException("Invalid name: " + name);
            var found = _items.FirstOrDefault(r => string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase));
            if (found != null) return found;
            var made = _make(name);
            _items.Add(made);
            return made;
        }
    }

    public class Record
    {
        public string Name { get; set; }
    }

    public class Layer : Record
    {
        public Layer() { color = 7; Linetype = "Continuous"; }
        public int color { get; set; }
        public string Linetype { get; set; }
    }

    public class TextStyle : Record
    {
        public string fontFile { get; set; }
    }

    public class Block : Record { }

    public class Linetype : Record
    {
        /// <summary>Dash lengths, gaps negative, dots 0; empty for a continuous line.</summary>
        internal double[] Pattern = new double[0];
    }

    public class Linetypes : Table<Linetype>
    {
        // The patterns of the standard linetypes, in drawing units.
        static readonly Dictionary<string, double[]> Patterns = new Dictionary<string, double[]>(StringComparer.OrdinalIgnoreCase)
        {
            { "DASHED", new[] { 12.7, -6.35 } },
            { "DASHDOT", new[] { 12.7, -6.35, 0, -6.35 } },
        };

        internal Linetypes() : base(n => new Linetype { Name = n })
        {
            Add("ByBlock"); Add("ByLayer"); Add("Continuous");
        }

        /// <summary>Loads a linetype; the stand-in knows the standard patterns, not the .lin file.</summary>
        public void Load(string name, string file)
        {
            if (!Patterns.ContainsKey(name)) throw new ArgumentException("Linetype " + name + " is not in " + file);
            Add(name).Pattern = Patterns[name];
        }
    }
}
