// Stand-in for the ETABS API: cHelper/Helper, which "start" ETABS. Here ETABS runs in-process; the exe path must exist.
using System;
using System.Collections.Generic;
using System.IO;

namespace ETABSv1
{
    public interface cHelper
    {
        cOAPI CreateObject(string fullPath);
        cOAPI CreateObjectProgID(string progID);
        cOAPI GetObject(string typeName);
        cOAPI GetObjectProcess(string typeName, int pid);
        double GetOAPIVersionNumber();
    }

    public class Helper : cHelper
    {
        public const string ProgId = "CSI.ETABS.API.ETABSObject";

        // instances started in this process (what GetObject can attach to)
        internal static readonly List<cOAPI> Running = new List<cOAPI>();

        /// <summary>An ETABS object for the program at fullPath; throws when that file does not exist (ETABS not installed there).</summary>
        public cOAPI CreateObject(string fullPath)
        {
            if (string.IsNullOrWhiteSpace(fullPath) || !File.Exists(fullPath))
                throw new Exception("Cannot start a new instance of the program from " + fullPath);
            return new cOAPI(Path.GetFullPath(fullPath));
        }

        /// <summary>An ETABS object by ProgID ("CSI.ETABS.API.ETABSObject"); other ProgIDs throw.</summary>
        public cOAPI CreateObjectProgID(string progID)
        {
            if (!string.Equals(progID, ProgId, StringComparison.OrdinalIgnoreCase))
                throw new Exception("Cannot start a new instance of the program from " + progID);
            return new cOAPI(typeof(Helper).Assembly.Location);
        }

        /// <summary>The ETABS already started in this process; throws when there is none (like attaching with no ETABS running).</summary>
        public cOAPI GetObject(string typeName)
        {
            lock (Running)
                for (int i = Running.Count - 1; i >= 0; i--)
                    if (Running[i].Started && !Running[i].Exited) return Running[i];
            throw new Exception("No running instance of the program found or failed to attach.");
        }

        /// <summary>Attach by process id: only this process's own started ETABS.</summary>
        public cOAPI GetObjectProcess(string typeName, int pid)
        {
            if (pid != System.Diagnostics.Process.GetCurrentProcess().Id)
                throw new Exception("No running instance of the program found or failed to attach.");
            return GetObject(typeName);
        }

        public double GetOAPIVersionNumber() { return 1.0; }
    }
}
