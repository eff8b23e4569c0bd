// Stand-in for the ETABS API: cOAPI, the ETABS application object (in-process, windowless).
using System;

namespace ETABSv1
{
    /// <summary>
    /// Unlike ETABS, ApplicationStart launches no program and ApplicationExit closes none, Hide and
    /// Unhide change no window, and GetOAPIVersionNumber always returns 1.0.
    /// </summary>
    public class cOAPI
    {
        readonly cSapModel _sap;
        internal bool Started, Exited;
        internal bool IsVisible = true;
        internal readonly string ExePath;

        internal cOAPI(string exePath)
        {
            ExePath = exePath;
            _sap = new cSapModel(this);
        }

        /// <summary>The model object. Usable after ApplicationStart.</summary>
        public cSapModel SapModel { get { return _sap; } }

        public int ApplicationStart()
        {
            if (Exited) return 1;
            Started = true;
            lock (Helper.Running) if (!Helper.Running.Contains(this)) Helper.Running.Add(this);
            return 0;
        }

        public int ApplicationStart(eUnits units, bool visible = true, string fileName = "")
        {
            int r = ApplicationStart();
            if (r != 0) return r;
            IsVisible = visible;
            _sap.InitializeNewModel(units);
            if (!string.IsNullOrWhiteSpace(fileName)) return _sap.File.OpenFile(fileName);
            return 0;
        }

        /// <summary>Closes ETABS; with fileSave the current model is saved to its file first.</summary>
        public int ApplicationExit(bool fileSave)
        {
            if (Exited) return 0;
            if (fileSave && !string.IsNullOrEmpty(_sap.Store.FilePath)) _sap.Store.Save("");
            Exited = true;
            lock (Helper.Running) Helper.Running.Remove(this);
            return 0;
        }

        public int Hide() { if (!Started || Exited) return 1; IsVisible = false; return 0; }

        public int Unhide() { if (!Started || Exited) return 1; IsVisible = true; return 0; }

        public bool Visible() { return Started && !Exited && IsVisible; }

        public int SetAsActiveObject() { return 0; }

        public int UnsetAsActiveObject() { return 0; }

        public double GetOAPIVersionNumber() { return 1.0; }
    }
}
