using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using ETABS.Desktop.Services;

namespace ETABS.Desktop.Views
{
    /// <summary>Before a run: seismic inputs left at zero are named, and the engineer may go back to them.</summary>
    public static class SeismicReminder
    {
        /// <summary>True when the run should stop: some seismic inputs are zero and the engineer chose to fill them.</summary>
        public static bool Stop(Window owner, IList<string> zeroKeys, Func<string, bool> focus)
        {
            if (zeroKeys == null || zeroKeys.Count == 0) return false;
            if (NiceDialog.Confirm(owner, Lang.T("seismic.zero.title"), Lang.T("seismic.zero.body", string.Join("، ", zeroKeys))))
                return false;
            if (focus != null) focus(zeroKeys.First());
            return true;
        }
    }
}
