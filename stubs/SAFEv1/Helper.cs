// Stand-in for the SAFE API: Helper, which "starts" SAFE. Here SAFE runs in-process; the exe path must exist.
using System;
using System.IO;

namespace SAFEv1
{
    public class Helper
    {
        /// <summary>A SAFE object for the program at fullPath; throws when that file does not exist (SAFE not installed there).</summary>
        public cOAPI CreateObject(string fullPath)
        {
            if (string.IsNullOrWhiteSpace(fullPath) || !File.Exists(fullPath))
                throw new Exception("Cannot start a new instance of the program from " + fullPath);
            return new cOAPI();
        }
    }
}
