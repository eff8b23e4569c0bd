/*
 * Puts a SAFE model behind the IEtabs interface that the drawing code reads. The constructor only
 * copies the file, and every member that touches Sap brings SAFE up on first use. That first use
 * resolves the install, starts SAFE, hides it if asked, and opens the copy. All later calls reuse
 * the same model, and Dispose exits SAFE unless KeepOpen is set. Dispose also forgets both
 * handles, so a later call would start SAFE again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ETABS.Core.Services;
using Etabs.Sdk;

/// <summary>
/// A SAFE model opened as the run's model: the drawings read it through the same IEtabs as an
/// ETABS model. SAFE starts on first use (found as the foundation design finds it) and opens a
/// copy of the FDB in the output folder, so a design run never touches the original.
/// </summary>
public class SafeSession : IEtabs, IDisposable
{
    readonly string _path;
    readonly Action<string> _log;
    SAFEv1.cOAPI _app;
    SAFEv1.Model.cSapModel _sap;
    /// <summary>
    /// Visible is read only when SAFE starts, so changing it after the first call has no effect;
    /// KeepOpen leaves SAFE running when the session is disposed.
    /// </summary>
    public bool Visible = true, KeepOpen;

    public SafeSession(string fdb, string outputFolder, Action<string> log)
    {
        // A null log becomes a no-op, so every later _log call can run without a check.
        _log = log ?? (s => { });
        _path = Path.Combine(outputFolder, Path.GetFileName(fdb));
        // The copy is skipped when the FDB already sits in the output folder, because copying a
        // file onto itself fails; otherwise any earlier copy there is overwritten.
        if (!string.Equals(Path.GetFullPath(fdb), Path.GetFullPath(_path), StringComparison.OrdinalIgnoreCase))
            File.Copy(fdb, _path, true);
    }

    SAFEv1.Model.cSapModel Sap
    {
        get
        {
            if (_sap != null) return _sap;
            // The model is cached after the first successful open; a failed resolve or open throws
            // before _sap is set, so the next access tries again.
            CsiInstall.Choice c = CsiInstall.ResolveSafe();
            if (c.Path == null) throw new InvalidOperationException(c.Problem);
            _log("SAFE: " + c.Status);
            _app = new SAFEv1.Helper().CreateObject(c.Path);
            _app.ApplicationStart();
            if (!Visible) _app.Hide();
            _sap = _app.SapModel;
            if (_sap.File.OpenFile(_path) != 0) throw new InvalidOperationException("مدلِ SAFE باز نشد: " + _path);
            return _sap;
        }
    }

    public string ModelPath { get { return _path; } }
    public object SapModel { get { return Sap; } }
    /// <summary>
    /// Sap throws rather than returning null, so reading this property starts SAFE when it is not
    /// yet running.
    /// </summary>
    public object Application { get { return Sap != null ? _app : null; } }

    public Table GetTable(string tableName)
    {
        string[] keys = new string[0], fields = null, data = null;
        int version = 0, records = 0;
        if (Sap.DatabaseTables.GetTableForDisplayArray(tableName, ref keys, "", ref version, ref fields, ref records, ref data) != 0)
            throw new InvalidOperationException("جدولِ «" + tableName + "» در مدلِ SAFE نیست.");
        var t = new Table(tableName, fields);
        // The data comes back flat and row by row: with 3 fields and 2 records it holds 6 values,
        // and row 1 is data[3..5].
        for (int r = 0; r < records; r++) t.Rows.Add(data.Skip(r * fields.Length).Take(fields.Length).ToArray());
        return t;
    }

    public IList<string> GetTableNames()
    {
        int n = 0; string[] keys = null, names = null; int[] import = null;
        Sap.DatabaseTables.GetAvailableTables(ref n, ref keys, ref names, ref import);
        // The table keys are returned, and the call's return code is ignored; a null key array
        // gives an empty list.
        return (keys ?? new string[0]).ToList();
    }

    /// <summary>SAFE has no stories.</summary>
    public IList<string> GetStories() { return new List<string>(); }

    /// <summary>Each SAFE load pattern is its own load case.</summary>
    public IList<string> GetLoadCases() { return Names("Load Pattern Definitions"); }

    public IList<string> GetLoadCombos() { return Names("Load Combination Definitions"); }

    IList<string> Names(string table)
    {
        // Any InvalidOperationException yields an empty list: a missing table, and also Sap
        // failing to start or open SAFE.
        try { Table t = GetTable(table); return Enumerable.Range(0, t.RowCount).Select(r => t.Get(r, "Name")).ToList(); }
        catch (InvalidOperationException) { return new List<string>(); }
    }

    public void RunAnalysis()
    {
        int rc = Sap.Analyze.RunAnalysis();
        if (rc != 0) throw new InvalidOperationException("تحلیلِ SAFE ناموفق بود (کد " + rc + ").");
        _log("تحلیلِ SAFE تمام شد.");
    }

    public void Save()
    {
        if (Sap.File.Save(_path) != 0) throw new InvalidOperationException("ذخیرهٔ مدلِ SAFE ناموفق بود.");
    }

    public void Dispose()
    {
        if (_app != null && !KeepOpen) _app.ApplicationExit(false);
        _app = null;
        _sap = null;
    }
}
