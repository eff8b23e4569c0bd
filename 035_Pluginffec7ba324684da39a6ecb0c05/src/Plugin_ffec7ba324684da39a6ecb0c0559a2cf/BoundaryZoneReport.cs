/*
 * Turns an already computed list of pier boundary lengths into a report on the given
 * ControlResult. The headline and the conclusion both depend on output.Passed: the pass text
 * includes the pier count, and the fail text includes output.Summary. A fixed section on the ACI
 * 318 basis always comes next. The results table is written only when the list has entries, and
 * the conclusion closes the report. The list is only read, never changed.
 */
namespace Plugin_ffec7ba324684da39a6ecb0c0559a2cf
{
	using Etabs.Sdk;

	/// <summary>
	/// گزارشِ محاسبهٔ ناحیهٔ مرزی اجزای مرزیِ ویژه — روایتِ فارسیِ مدونِ مهندسی.
	/// </summary>
	public static class BoundaryZoneReport
	{
		public static void Build(ControlResult output, System.Collections.Generic.List<PierBoundary> piers, string lengthUnit)
		{
			// A null or empty unit becomes a question-mark placeholder, so the two length column
			// headers are never left with empty brackets.
			string u = string.IsNullOrEmpty(lengthUnit) ? "؟" : lengthUnit;
			Report r = output.BeginReport();
			// The same flag also picks the "pass" or "fail" style here, and the conclusion
			// paragraph makes the same choice between the two texts.
			bool ok = output.Passed;
			int n = piers.Count;

			r.SetSubtitle("محاسبه طول ناحیه مرزی Piers — ACI 318");
			r.SetHeadline(ok ? "ناحیه مرزی برای تعداد " + n + " دیوار (Pier) محاسبه شد."
				: "خطا در اجرای محاسبه ناحیه مرزی — " + output.Summary, ok ? "pass" : "fail");
			r.SummaryParagraph("ناحیه مرزی دیوار برشی (Boundary Zone) ناحیه\u200Cای از انتهای دیوار است که در آن برای جلوگیری از کمانش جانبی و افزایش شکل\u200Cپذیری، آرماتورگذاری ویژه و قید جانبی نیاز است. طول این ناحیه طبق ACI 318 محاسبه و در محل\u200Cهای مشخص\u200Cشده اعمال می\u200Cگردد.");

			// Both indicators show the same count n, because every pier in the list is treated as
			// a computed result.
			r.Indicator("کل Pierها", n.ToString(), null);
			r.Indicator("نتایج محاسبه\u200Cشده", n.ToString(), null);

			// مستندات آیین\u200Cنامه\u200Cای در ابتدای گزارش.
			r.Section("۱. مبانی آیین\u200Cنامه\u200Cای", 1);
			r.Paragraph("بر اساس ACI 318-19 بند 18.10.6، نیاز به اجزای مرزی ویژه (Special Boundary Elements) برای دیوارهای برشی بر اساس دو روش تعیین می\u200Cشود:", false);
			r.Paragraph("روش اول (مبتنی بر تنش فشاری): اگر حداکثر تنش فشاری در لبهٔ دیوار از مقدار مجاز تجاوز کند، اجزای مرزی ویژه لازم است.", false);
			r.Paragraph("روش دوم (مبتنی بر تغییر مکان): اگر مقدار c (عمق محور خنثی) از حد محاسباتی تجاوز کند، اجزای مرزی لازم است:", false);
			r.Formula("c ≥ l_w / (600 × (δ_u / h_w))", null);
			r.Paragraph("که در آن l_w طول دیوار، δ_u تغییر مکان طراحی، و h_w ارتفاع کل دیوار است. طول ناحیه مرزی، حداقل برابر با c - 0.1×l_w یا c/2 است.", false);
			r.Paragraph("⚠ خودِ δ_u از آیین\u200Cنامه ۲۸۰۰ می\u200Cآید: در ویرایش ۵، تغییرمکان طرح طبق رابطهٔ ۳-۱۹ برابر Δ_M = C_d · Δ_eu / I_e است (در ویرایش ۴ این مقدار ۰٫۷·R_u·Δ_e بود). این کنترل δ_u را خودش حساب نمی\u200Cکند و طول ناحیه مرزی را از جدول طراحی دیوار ایتبس می\u200Cخواند؛ پس درستی نتیجه به این بستگی دارد که ضرایب و ترکیب\u200Cهای بار مدل مطابق ویرایش ۵ تنظیم شده باشند.", false);
			r.Reference("منبع: ACI 318-19 بند 18.10.6 و مبحث نهم مقررات ملی ساختمان؛ تغییرمکان طرح δ_u طبق رابطهٔ ۳-۱۹ آیین\u200Cنامه ۲۸۰۰ ویرایش ۵.");
			r.EndSection();

			// جدول نتایج.
			if (piers.Count > 0)
			{
				// With an empty list this section is skipped, so the headings jump from 1 to 3.
				r.Section("۲. نتایج محاسبه ناحیه مرزی", 1);
				r.Paragraph("طول ناحیه مرزی برای دو لبهٔ هر Pier در جدول ۱ ارائه شده است.", false);

				var tbl = new ReportTable("جدول ۱: طول ناحیه مرزی Piers",
					new[] { "ردیف", "طبقه", "Pier Label", "ناحیه مرزی چپ (" + u + ")", "ناحیه مرزی راست (" + u + ")" });
				int row = 1;
				foreach (var p in piers)
				{
					// Rows are numbered from 1. A null Story or PierLabel prints as empty, and
					// each length prints with one decimal, so 612.36 becomes "612.4".
					tbl.AddRow(new object[] { row.ToString(), p.Story ?? "", p.PierLabel ?? "", p.Left.ToString("F1"), p.Right.ToString("F1") });
					row++;
				}
				tbl.DescribeBelow("جدول ۱ حداکثر طول مورد نیاز ناحیه مرزی در دو لبهٔ چپ و راست هر دیوار را در تمام طبقات نمایش می\u200Cدهد. این مقادیر باید در طراحی آرماتور جانبی و قیدبندی این ناحیه استفاده شوند.");
				r.Table(tbl);

				r.EndSection();
			}

			r.Section("۳. نتیجه\u200Cگیری", 1);
			r.Paragraph(ok ? "ناحیه مرزی برای تعداد " + n + " دیوار (Pier) محاسبه شد." : "خطا در اجرای محاسبه ناحیه مرزی — " + output.Summary, false);
			r.Note("مقادیر محاسبه\u200Cشده باید در اجرای دیوار، در طول ناحیه مرزی هر لبه، با خاموت\u200Cهای بسته و فواصل مجاز آیین\u200Cنامه\u200Cای پیاده\u200Cسازی شوند.", "info", null);
			r.EndSection();
		}

	}
}
