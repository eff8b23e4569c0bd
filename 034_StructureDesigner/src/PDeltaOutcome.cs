/*
 * Holds the P-Delta findings that PDeltaCheck fills in: the option rows, the missing patterns, the
 * method, the write result and the edition-4 θ rows. MaxTheta, Unstable, Short, Required and Ok
 * are recomputed from those lists each time they are read, so they always reflect the current
 * contents.
 */
using System;
using System.Collections.Generic;

// ردیفِ ضریبِ مقیاسِ یک الگوی بار در P-Delta.
public class PDeltaRow
{
    public string LoadPattern { get; set; }
    public double ScaleFactor { get; set; }
    public string PatternType { get; set; }
    public double Required { get; set; }

    /// <summary>
    /// A row whose minimum is 0 is never short. The tolerance is 1e-9, so 0.4999 against 0.5 is
    /// short.
    /// </summary>
    public bool IsShort
    {
        get { return Required > 0 && ScaleFactor < Required - 1e-9; }
    }
}

// نتیجهٔ بررسیِ P-Delta؛ در ویرایش ۴ تنها وقتی لازم است که ضریبِ پایداری از ۰٫۱ بگذرد.
public class PDeltaOutcome
{
    public bool Defined { get; set; }
    public string Problem { get; set; }
    public List<PDeltaRow> Rows { get; set; }
    public List<string> Missing { get; set; }
    public string Method { get; set; }
    public int Edition { get; set; }
    public List<ThetaRow> Theta { get; set; }
    public bool ThetaRead { get; set; }
    public string ThetaProblem { get; set; }
    public double ThetaMaxX { get; set; }
    public double ThetaMaxY { get; set; }

    /// <summary>
    /// NaN values are skipped, and an empty list gives 0.
    /// </summary>
    public double MaxTheta
    {
        get
        {
            double max = 0;
            foreach (ThetaRow row in Theta)
            {
                if (!double.IsNaN(row.ThetaX)) max = Math.Max(max, row.ThetaX);
                if (!double.IsNaN(row.ThetaY)) max = Math.Max(max, row.ThetaY);
            }
            return max;
        }
    }

    public bool Required
    {
        // Edition 5 always requires P-Delta. Edition 4 requires it when θ could not be read, or
        // when the largest θ is above 0.1.
        get { return Edition != 4 || !ThetaRead || MaxTheta > 0.1; }
    }

    public List<string> Unstable
    {
        get
        {
            var list = new List<string>();
            foreach (ThetaRow row in Theta)
            {
                // A NaN θ compares false and is never listed.
                if (row.ThetaX > ThetaMaxX) list.Add(row.Story + " (X)");
                if (row.ThetaY > ThetaMaxY) list.Add(row.Story + " (Y)");
            }
            return list;
        }
    }

    public List<string> Changes { get; set; }
    public string WriteProblem { get; set; }
    public Dictionary<string, double> LiveMinimum { get; set; }
    public Dictionary<string, double> LiveIntensity { get; set; }

    /// <summary>
    /// The lists start empty so that the properties can loop without null checks. Edition defaults
    /// to 5, and the live dictionaries ignore letter case to match pattern names.
    /// </summary>
    public PDeltaOutcome()
    {
        Changes = new List<string>();
        LiveMinimum = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        LiveIntensity = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        Rows = new List<PDeltaRow>();
        Missing = new List<string>();
        Theta = new List<ThetaRow>();
        Edition = 5;
    }

    public List<PDeltaRow> Short
    {
        get
        {
            var list = new List<PDeltaRow>();
            foreach (PDeltaRow row in Rows)
                if (row.IsShort) list.Add(row);
            return list;
        }
    }

    public bool Ok
    {
        get
        {
            // In edition 4, the outcome passes when P-Delta is not required or when the model
            // defines it.
            if (Edition == 4) return !Required || Defined;
            // In edition 5, a null method passes; only a method that is present and not load-based
            // fails.
            return Defined && Short.Count == 0 && Missing.Count == 0 && (Method == null || PDeltaCheck.IsLoadBased(Method));
        }
    }
}

// ضریبِ پایداریِ یک طبقه در دو امتداد.
public class ThetaRow
{
    public string Story;
    public double Pu;
    public double DriftX;
    public double DriftY;
    public double Vx;
    public double Vy;
    /// <summary>
    /// θ stays NaN until Theta computes it, which marks a direction with no shear.
    /// </summary>
    public double ThetaX = double.NaN;
    public double ThetaY = double.NaN;
}
