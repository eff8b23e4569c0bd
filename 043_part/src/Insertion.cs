using ETABSv1;

/// <summary>
/// The in-plane shift of a frame from its axis to its insertion point: the end offset the model
/// assigned, plus the cardinal-point offset for rectangular and circular sections.
/// </summary>
public static class Insertion
{
	/// <summary>
	/// In-plane shift that takes a frame's shape from its axis to its insertion point, at the I-End.</summary>
	public static double[] PlanShift(cSapModel sap, string frame) { return PlanShift(sap, frame, false); }

	/// <summary>
	/// In-plane shift at one end of the frame. <paramref name="endJ"/> selects which end's offset is used:
	/// false = I-End, true = J-End.
	/// </summary>
	public static double[] PlanShift(cSapModel sap, string frame, bool endJ)
	{
		try
		{
			int insertion = 0; bool mirror = false, stiffTransform = false; double[] pStart = null, pEnd = null; string csys = "";
			// A non-zero API return means failure, and gives a zero shift.
			if (sap.FrameObj.GetInsertionPoint(frame, ref insertion, ref mirror, ref stiffTransform, ref pStart, ref pEnd, ref csys) != 0) return new[] { 0.0, 0.0 };
			// The code reads t row-major: the first row gives global X and the second row global Y
			// from local components.
			double[] t = new double[9]; if (sap.FrameObj.GetTransformationMatrix(frame, ref t, true) != 0 || t == null || t.Length < 9) return new[] { 0.0, 0.0 };
			double dx = 0d, dy = 0d;
			// Offsets of the other end are ignored.
			double[] end = endJ ? pEnd : pStart;
			if (end != null && end.Length >= 3)
			{
				if (string.Equals(csys, "Local", System.StringComparison.OrdinalIgnoreCase))
				{
					dx = t[0] * end[0] + t[1] * end[1] + t[2] * end[2];
					dy = t[3] * end[0] + t[4] * end[1] + t[5] * end[2];
				}
				else
				{
					// Offsets not in Local are taken as global X and Y directly.
					dx = end[0];
					dy = end[1];
				}
			}
			int a = insertion;                                           // cardinal points 1..9, three per row
			if (a >= 1 && a <= 9)
			{
				string prop = "", sShape = ""; sap.FrameObj.GetSection(frame, ref prop, ref sShape);
				string fileName = "", material = ""; double h = 0d, w = 0d; int colour = 0; string notes = "", guid = "";
				// A rectangle gives depth h and width w. A circle's diameter goes into h and is
				// copied to w.
				bool ok = sap.PropFrame.GetRectangle(prop, ref fileName, ref material, ref h, ref w, ref colour, ref notes, ref guid) == 0;
				if (!ok && sap.PropFrame.GetCircle(prop, ref fileName, ref material, ref h, ref colour, ref notes, ref guid) == 0) { w = h; ok = true; }
				// sections other than rectangles and circles contribute no in-plane shift
				if (ok)
				{
					// Row and column each become -1, 0 or 1: point 1 gives (-1,-1), 5 gives (0,0)
					// and no shift, 9 gives (1,1).
					int i = (a - 1) / 3 - 1, j = (a - 1) % 3 - 1;
					dx -= i * h / 2 * t[1] + j * w / 2 * t[2];
					dy -= i * h / 2 * t[4] + j * w / 2 * t[5];
				}
			}
			return new[] { dx, dy };
		}
		catch { return new[] { 0.0, 0.0 }; }
	}
}
