// Stand-in for AutoCAD: one drawing (AcadDocument) with its model space, tables and system variables.
// Save and SaveAs write the drawing as DXF, whatever the file's extension.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace AutoCAD
{
    public class Document
    {
        readonly Documents _owner;
        readonly Dictionary<string, object> _variables = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        internal Document(Documents owner, string name, string fullName)
        {
            _owner = owner;
            Name = name;
            FullName = fullName;
            ModelSpace = new ModelSpace(this);
            Layers = new Table<Layer>(n => new Layer { Name = n });
            TextStyles = new Table<TextStyle>(n => new TextStyle { Name = n });
            Linetypes = new Linetypes();
            Blocks = new Table<Block>(null);
            ActiveLayer = Layers.Add("0");
            ActiveTextStyle = TextStyles.Add("Standard");
        }

        public string Name { get; private set; }
        /// <summary>The file path; empty until the drawing is saved.</summary>
        public string FullName { get; private set; }
        public ModelSpace ModelSpace { get; private set; }
        public Table<Layer> Layers { get; private set; }
        public Table<TextStyle> TextStyles { get; private set; }
        public Linetypes Linetypes { get; private set; }
        public Table<Block> Blocks { get; private set; }
        public Layer ActiveLayer { get; set; }
        public TextStyle ActiveTextStyle { get; set; }

        public void SetVariable(string name, object value) { _variables[name] = value; }

        /// <summary>EXTMIN and EXTMAX are measured on what is drawn; others are what was set.</summary>
        public object GetVariable(string name)
        {
            if (name.Equals("EXTMIN", StringComparison.OrdinalIgnoreCase) || name.Equals("EXTMAX", StringComparison.OrdinalIgnoreCase))
            {
                double[] box = ModelSpace.Extents();
                return name.EndsWith("MIN", StringComparison.OrdinalIgnoreCase)
                    ? new[] { box[0], box[1], 0.0 } : new[] { box[2], box[3], 0.0 };
            }
            object value;
            if (_variables.TryGetValue(name, out value)) return value;
            throw new ArgumentException("Unknown system variable " + name);
        }

        /// <summary>
        /// Runs a command line. SCALE with the ALL selection, a base point and a factor is carried
        /// out; any other command is not known to the stand-in and does nothing.
        /// </summary>
        public void SendCommand(string command)
        {
            string[] words = (command ?? "").TrimEnd('\n', '\r').Split(' ');
            if (words[0].TrimStart('_', '.').ToUpperInvariant() != "SCALE" || words.Length < 5) return;
            int i = 1;
            bool all = false;
            for (; i < words.Length && words[i].Length > 0; i++) all |= words[i].TrimStart('_').ToUpperInvariant() == "ALL";
            var rest = words.Skip(i + 1).Where(w => w.Length > 0).ToArray();
            if (!all || rest.Length < 2) return;
            double[] basePoint = rest[0].Split(',').Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray();
            double factor = double.Parse(rest[1], CultureInfo.InvariantCulture);
            foreach (var e in ModelSpace.All.ToList()) e.ScaleEntity(basePoint, factor);
        }

        public void Save()
        {
            if (string.IsNullOrEmpty(FullName)) throw new InvalidOperationException("The drawing has no file yet: use SaveAs.");
            Dxf.Write(this, FullName);
        }

        public void SaveAs(string path)
        {
            string full = Path.GetFullPath(path);
            Dxf.Write(this, full);
            FullName = full;
            Name = Path.GetFileName(full);
        }

        /// <summary>SaveAs with a file-format code: the stand-in writes DXF whatever the code.</summary>
        public void SaveAs(string path, int format) { SaveAs(path); }

        public void Close(bool save)
        {
            if (save) Save();
            _owner.Closed(this);
        }
    }
}
