global using Plugin_ffec7ba324684da39a6ecb0c0559a2cf; // ShearWalls، PierSections و BoundaryZoneReport در این فضای نام‌اند
namespace Plugin_ffec7ba324684da39a6ecb0c0559a2cf
{
	using System;
	using System.Collections.Generic;
	using Etabs.Sdk;
	using ETABSv1;

	/// <summary>
	/// ابزارهای مشترکِ کنترل‌های دیوارِ برشی.
	/// </summary>
	public static class ShearWalls
	{
		/// <summary>پایندهٔ «کنترل برای این سازه لازم نیست»؛ نه رد است و نه گزارشِ خالیِ قبول.</summary>
		public const string NotApplicableStatus = "notapplicable";

		/// <summary>نامِ سطوحِ دیواری که برچسبِ پیرشان با «RW» آغاز نمی‌شود.</summary>
		public static List<string> Areas(cSapModel sap)
		{
			var names = new List<string>();
			int n = 0; string[] arr = null;
			// A non-zero return means the call failed, which gives an empty list.
			if (sap.AreaObj.GetNameList(ref n, ref arr) != 0 || arr == null) return names;
			for (int i = 0; i < n; i++)
			{
				var o = ETABSv1.eAreaDesignOrientation.Null;
				// Only areas whose design orientation is Wall are considered.
				if (sap.AreaObj.GetDesignOrientation(arr[i], ref o) != 0 || o != ETABSv1.eAreaDesignOrientation.Wall) continue;
				string pier = "";
				// An area is also listed when reading its pier label fails or the label is null.
				if (sap.AreaObj.GetPier(arr[i], ref pier) != 0 || pier == null || !pier.Trim().StartsWith("RW", StringComparison.OrdinalIgnoreCase)) names.Add(arr[i]);
			}
			return names;
		}

		/// <summary>خروجیِ «موضوعیت ندارد» — تابلوهای قبول ندارند و کاربر به فایلِ دیگری برمی‌گردد.</summary>
		public static ControlResult NotApplicable(ControlContext ctx, string reason)
		{
			ctx.Log("ℹ موضوعیت ندارد: " + reason);
			var output = ControlResult.Ok(reason);
			output.Passed = true;                       // موضوعیت ندارد حکمِ قبول یا رد نیست
			output.Set("Status", NotApplicableStatus);
			// Zero analyses are recorded because nothing was run.
			output.Set("AnalysesRun", 0);
			output.BeginReport()
				.SetHeadline(reason, "info")
				.Note(reason + " این کنترل برای این سازه لازم نیست و حکمِ قبول یا رد ندارد.", "info", "موضوعیت ندارد");
			return output;
		}
	}
}
