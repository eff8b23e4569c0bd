using System;

// Thin drawing-object facade over the Etabs.Sdk ICad interface:
// layers, geometry and lettering — plus the sheet title block through TitleBlock, with
// letters in the FORG_TEXT text style.

/// <summary>
/// Drawing pen. The constants are text-alignment anchors used by
/// <see cref="WPen.Tx(string,double,double,double,int,double)"/>; Baseline (0) leaves
/// the text's default alignment.
/// </summary>
public class WPen
{
	public const int Baseline = 0;
	public const int BottomCentre = 13;
	public const int TopLeft = 6;
	public const int TopCentre = 7;
	public const int MiddleLeft = 9;
	public const int MiddleCentre = 10;
	public const int MiddleRight = 11;
	public const int BottomLeft = 12;

	private readonly Etabs.Sdk.ICad _cad;
	private string _layer;          // the layer geometry is currently drawn on
	private bool _style;            // the text style has been defined

	public WPen(Etabs.Sdk.ICad cad) { _cad = cad; }

	/// <summary>Draws the sheet frame and title block.</summary>
	public void Sheet(double x0, double y0, double w, double h, SheetStamp s)
	{
		TitleBlock.Sheet(_cad, x0, y0, x0 + w, y0 + h, 100, s);
		_layer = null;                     // forces the next Layer call through
	}

	public void Layer(string name, int colour)
	{
		// On a new pen, or after Sheet, a null name matches the null cache and is never sent.
		if (_layer == name) return;       // already current
		_cad.Layer(name, colour);
		_layer = name;
	}

	public object Line(double x1, double y1, double x2, double y2) { return _cad.Line(x1, y1, x2, y2); }
	public object Circle(double x, double y, double r) { return _cad.Circle(x, y, r); }

	/// <summary>
	/// A solid dot (truss joint marker): a <paramref name="r"/>-circle outline over a
	/// filled disc, drawn as an r/2-radius ring of width r.
	/// </summary>
	public void Disc(double x, double y, double r)
	{
		_cad.Circle(x, y, r);
		// The ring runs from r/2 − r/2 to r/2 + r/2, covering the disc. For r = 2 it is a radius-1
		// ring of width 2, spanning radii 0 to 2.
		double fillR = r / 2, tau = 2 * Math.PI;
		const int n = 36;
		var disc = new double[2 * n];
		for (int i = 0; i < n; i++)
		{
			// 36 vertices, one every 10 degrees.
			double ang = i * tau / n;
			disc[2 * i] = x + fillR * Math.Cos(ang);
			disc[2 * i + 1] = y + fillR * Math.Sin(ang);
		}
		Pl(disc, true, r);                // whole-disc band: width = the circle's radius
	}

	public object Rect(double x1, double y1, double x2, double y2)
	{
		// The corners go round in order, so either pair of opposite corners gives a closed
		// rectangle.
		return _cad.Polyline(new double[] { x1, y1, x2, y1, x2, y2, x1, y2 }, true);
	}

	/// <summary>
	/// Polyline through the [x, y] pairs of <paramref name="xy"/>; a positive
	/// <paramref name="width"/> is set as its ConstantWidth.
	/// </summary>
	public object Pl(double[] xy, bool closed, double width = 0)
	{
		var o = _cad.Polyline(xy, closed);
		if (o != null && width > 0)
		{
			// If the width cannot be set, the thin polyline is still returned.
			try { _cad.Set(o, "ConstantWidth", width); } catch { }
		}
		return o;
	}

	/// <summary>
	/// Text in the FORG_TEXT style (romans.shx). <paramref name="align"/> is an
	/// alignment anchor — any anchor but Baseline is placed at (x, y);
	/// <paramref name="rotation"/> is in degrees.
	/// </summary>
	public object Tx(string text, double x, double y, double h, int align, double rotation = 0)
	{
		// The style is defined once per pen, at the first text.
		if (!_style) { _cad.TextStyle("FORG_TEXT", "romans.shx"); _style = true; }
		var t = _cad.Text(text, x, y, h);
		if (t == null) return null;           // could not create it
		try { _cad.Set(t, "StyleName", "FORG_TEXT"); } catch { }
		if (align != Baseline)
		{
			// If setting Alignment throws, the alignment point is not set either.
			try { _cad.Set(t, "Alignment", align); _cad.Set(t, "TextAlignmentPoint", new double[] { x, y, 0 }); }
			catch { }
		}
		if (Math.Abs(rotation) > 1e-9)
		{
			// Degrees become radians, so 90 is stored as π/2.
			try { _cad.Set(t, "Rotation", rotation * Math.PI / 180); } catch { }
		}
		return t;
	}
}
