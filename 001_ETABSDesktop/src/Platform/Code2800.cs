/*
 * Checks the structural-system and site choices on a plugin form against the 2800 seismic code,
 * edition 5 or edition 4, and returns a Persian warning text or null. Code2800 reduces a raw
 * edition value to 4 or 5. It picks that value from settings, then inputs, then the session-wide
 * Current, then the default. FormChecks2800.Install hooks Check into PluginForm.FieldCheck. From
 * then on each check reads other form fields through the value accessor and derives the importance
 * factor, spectral values, design category and building height, then compares the system with that
 * edition's height table. Edition-4 checks collect every problem in Problems4, and Suggest4 reruns
 * it to list the systems that pass.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using Newtonsoft.Json.Linq;

namespace ETABS.Desktop.Platform
{
    // ------------------------------------------------------------
    // ویرایشِ آیین‌نامهٔ ۲۸۰۰
    //   کلید  Code2800Edition   (4 یا 5)   ·   پیش‌فرض 5 (ویرایش ۵)
    // ------------------------------------------------------------
    public static class Code2800
    {
        /// <summary>
        /// Resolve looks up this exact key first in settings and then in inputs.
        /// </summary>
        public const string Key     = "Code2800Edition";
        public const int    Default = 5;
        /// <summary>
        /// Check reads the edition label from the form field with this same literal, so the two
        /// strings must stay equal.
        /// </summary>
        public const string FormKey = "_Code2800Edition";

        // برچسبِ همسان با فرم.
        public const string Label5  = "ویرایش ۵";
        /// <summary>
        /// Check compares the form's edition text with this label ordinally; any other text, empty
        /// included, is treated as edition 5.
        /// </summary>
        public const string Label4  = "ویرایش ۴";

        // برچسبِ ویرایشِ جاری.
        public static string CurrentLabel => Current == 4 ? Label4 : Label5;

        // برچسبِ متن ← عددِ معتبر، وگرنه 0 (یعنی «نامعلوم»).
        public static int Parse(object value)
        {
            // Unwraps a Newtonsoft JValue so that a JSON number or string is parsed like a plain
            // boxed value.
            if (value is JValue jv) value = jv.Value;       // مقدار خامِ JSON
            if (value == null) return 0;
            var s = PluginForm.NormalizeDigits(Convert.ToString(value, CultureInfo.InvariantCulture) ?? "").Trim();
            double d;
            // Text that is not a plain number, such as a label with words around the digit, yields
            // 0.
            if (!double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out d)) return 0;
            // Rounds before the range test, so 4.6 gives 5 while 3 or 6 fall through to 0.
            int e = (int)Math.Round(d);
            return (e == 4 || e == 5) ? e : 0;
        }

        // ترتیبِ تعیین: تنظیمات ← ورودی‌ها ← آخرین انتخاب ← پیش‌فرض.
        // 0 هرگز برگردانده نمی‌شود.
        public static int Resolve(IDictionary<string, object> settings,
                                  IDictionary<string, object> inputs)
        {
            object raw;
            // A value that is present but unparsable does not stop the search; the search falls
            // through to inputs.
            if (settings != null && settings.TryGetValue(Key, out raw))
            { int e = Parse(raw);                        if (e > 0) return e; }
            if (inputs != null && inputs.TryGetValue(Key, out raw))
            { int e = Parse(raw);                        if (e > 0) return e; }
            // Current is boxed and re-parsed, so a value other than 4 or 5 stored there is ignored
            // and Default is returned.
            int v = Parse(Current);
            return v > 0 ? v : Default;
        }

        // آخرین انتخابِ کاربر در همین نشست (مشترک با برگه‌های دیگر).
        public static int Current = Default;
    }

    // ------------------------------------------------------------
    // بررسیِ فیلدهای فرم با ۲۸۰۰ — ویرایش ۵ (جدول ۳-۱) و ویرایش ۴ (جدول ۳-۴)
    //
    // خروجی: پیام فارسی برای نمایش در فرم؛ در صورت نبودِ مشکل، null.
    // ------------------------------------------------------------
    public static class FormChecks2800
    {
        /// <summary>
        /// Appended to each edition-5 failure message. It notes that the height is estimated from
        /// the form fields and will be rechecked against the built model.
        /// </summary>
        const string Tail =
            "\n\nارتفاع از «تعدادِ طبقه‌ها» و ارتفاع‌های فرم تخمین زده شده؛ " +
            "اگر در نقشه طبقه‌ای ارتفاعِ دیگری دارد (H=… در برچسبِ S-STORY)، " +
            "بعد از ساختِ مدل با ارتفاعِ واقعی دوباره وارسی و در گزارش گفته می‌شود.\n" +
            "یادآوری (بند ۳-۴-۱-۳-۱): سقفی که تیرش هم‌ارتفاع یا کم‌ارتفاع‌تر از دال است قابِ خمشی محسوب نمی‌شود.";

        // تذکر سقف برای ویرایش ۴ (بند ۳-۳-۵-۶ و ۳-۳-۵-۵).
        const string Tail4 =
            "\n\nارتفاع از «تعدادِ طبقه‌ها» و ارتفاع‌های فرم تخمین زده شده؛ " +
            "اگر در نقشه طبقه‌ای ارتفاعِ دیگری دارد (H=… در برچسبِ S-STORY)، " +
            "بعد از ساختِ مدل با ارتفاعِ واقعی دوباره وارسی و در گزارش گفته می‌شود.\n" +
            "یادآوری (بند ۳-۳-۵-۶ ویرایش ۴): سقفِ تیرچه‌بلوکی که ارتفاعِ تیرش برابرِ " +
            "ضخامتِ سقف و کمتر از ۳۰ cm است دال تخت حساب می‌شود؛ دال تخت به‌عنوانِ قاب " +
            "خمشی فقط تا سه طبقه یا ۱۰ m مجاز است (بند ۳-۳-۵-۵).";

        // ثبتِ بررسی در فرم.
        public static void Install()
        {
            // Overwrites whatever delegate PluginForm.FieldCheck held; form fields go through
            // Check only after this has run.
            PluginForm.FieldCheck = Check;
        }

        /// <summary>
        /// name selects the check, and key is the field whose value is under check. value reads any
        /// form field by name and may return null. A non-null result is the message to show.
        /// </summary>
        private static string Check(string name, Func<string, string> value, string key)
        {
            // The edition comes from the form itself rather than from Code2800.Current, so each
            // form is checked against its own choice.
            string edition = (value("_Code2800Edition") ?? "").Trim();
            bool v4 = string.Equals(edition, Code2800.Label4, StringComparison.Ordinal);

            if (string.Equals(name, "site2800", StringComparison.OrdinalIgnoreCase))
            {
                // Site class is restricted only in edition 4; under edition 5 this field never
                // raises a message.
                return v4 ? Site4(SiteFromLabel(value(key))) : null;
            }
            // No other field name is checked here.
            if (!string.Equals(name, "system2800", StringComparison.OrdinalIgnoreCase))
                return null;
            string system = (value(key) ?? "").Trim();
            // An empty system selection gives no message.
            if (system.Length == 0) return null;
            if (v4) return System4(system, value);
            // The edition-5 path starts here. Systems that exist only in the edition-4 table are
            // rejected before any numbers are read.
            if (Edition4Only.Contains(system))
                return "سیستمِ «" + system + "» در جدول ۳-۱ ِ ۲۸۰۰ ویرایش ۵ نیست — فقط در جدول ۳-۴ ِ ویرایش ۴ آمده است.\n\n" +
                    "با ویرایش ۵ ضرایبِ این سیستم (Ru، Cd، Ω0) از آیین‌نامه درنمی‌آید. " +
                    "سیستمِ دیگری انتخاب کنید یا «آیین‌نامهٔ ۲۸۰۰» را «ویرایش ۴» بگذارید.";

            double[] limits;
            // A system name absent from Hmax gets no message, so unknown or custom names pass.
            if (!Hmax.TryGetValue(system, out limits))
            {
                // سیستم در جدول ۳-۱ حد ندارد.
                return null;
            }

            int group = GroupFromLabel(value("ImportanceGroup"));
            double ie;
            // The importance group maps to Ie: 1→1.4, 2→1.2, 4→0.8. Group 3, and anything
            // GroupFromLabel could not place, gives 1.0.
            switch (group)
            {
                case 1: ie = 1.4; break;
                case 2: ie = 1.2; break;
                case 4: ie = 0.8; break;
                default: ie = 1.0; break;
            }
            double ss = Num(value("Ss"));
            double s1 = Num(value("S1"));
            int site = SiteFromLabel(value("SiteClass"));
            // Without both spectral accelerations no category can be found, so the check stays
            // silent.
            if (ss <= 0 || s1 <= 0) return null;

            // Site classes V and VI share the last Fs/F1 row through Math.Min. Worked example:
            // Ss=1.0 on class III reads Fs=1.1, so SDS=2/3·1.1·1.0≈0.73. S1=0.4 reads F1=2.1, so
            // SD1=2/3·2.1·0.4=0.56.
            double sds = 2.0 / 3.0 * Interp(SsPoints, FsTable[Math.Min(site, 5) - 1], ss) * ss;
            double sd1 = 2.0 / 3.0 * Interp(S1Points, F1Table[Math.Min(site, 5) - 1], s1) * s1;
            // With group 3 (Ie=1.0), the values above give Ie·SD1=0.56>0.4, so the category is 2.
            int sdc = Sdc(sds, sd1, s1, ie, group);

            // ارتفاع: تعدادِ طبقه × ارتفاعِ معمول (فرم ارتفاعِ تک‌طبقه را جدا می‌گیرد)
            int n; double h1, ht;
            // Height also returns n, h1 and ht, so the messages can show the story breakdown and
            // work out how many stories fit.
            double h = Height(value, out n, out h1, out ht);

            // Hmax arrays are ordered by category 1, 2, 3, so category N reads index N−1; Sdc
            // returns only 1 to 3.
            double limit = limits[sdc - 1];
            var c = CultureInfo.InvariantCulture;
            string category = string.Format(c,
                "گروهِ طراحیِ لرزه‌ای {0} (SDS = {1:0.00}، SD1 = {2:0.00}، Ie = {3:0.0} — جدول ۲-۶)",
                sdc, sds, sd1, ie);

            // سیستم در این گروهِ طراحی در جدول نیست → مجاز نیست، قطعی
            if (limit <= 0)
            {
                // A zero limit bars the system in this category at any height, so the message
                // blames the category, not the height.
                var sb0 = new StringBuilder();
                sb0.Append("سیستمِ «").Append(system).Append("» برای این ساختمان مجاز نیست — ");
                sb0.Append("علت ارتفاع نیست، گروهِ طراحیِ لرزه‌ای است؛ کم کردنِ طبقه‌ها کمکی نمی‌کند.\n\n");
                sb0.AppendFormat(CultureInfo.InvariantCulture,
                    "• این ساختمان در گروهِ طراحیِ لرزه‌ای {0} است (از Ss = {1:0.##}، S1 = {2:0.##}، نوعِ زمین و گروهِ اهمیت — جدول ۲-۶؛ SDS = {3:0.00}، SD1 = {4:0.00}، Ie = {5:0.0}).\n",
                    sdc, ss, s1, sds, sd1, ie);
                sb0.Append("• طبقِ جدول ۳-۱ این سیستم در گروهِ " + sdc + " در هیچ ارتفاعی مجاز نیست.\n");
                // Category 1 is mentioned only when the system has a nonzero limit there.
                if (limits[0] > 0)
                    sb0.AppendFormat(CultureInfo.InvariantCulture,
                        "• فقط در گروهِ طراحیِ ۱ (Ie·SDS ≤ 0.75 و Ie·SD1 ≤ 0.40 و گروهِ اهمیتِ ۳ یا ۴) و تا ارتفاعِ {0:0.#} m مجاز بود.\n",
                        limits[0]);
                sb0.Append("\nمی‌توانید ادامه دهید، ولی ضرایبِ این سیستم (Ru، Cd، Ω0) طبقِ آیین‌نامه برای این ساختمان قابلِ استفاده نیست.");
                sb0.Append("\nپیشنهاد: " + Suggest(sdc, h));
                return sb0.ToString() + Tail;
            }

            // The 1e-6 tolerance keeps a floating-point sum that equals the limit from being
            // flagged. A height of 0 (no story count) never exceeds a limit, so it gives no
            // message.
            if (h > limit + 1e-6)
            {
                // Stories that fit are the first story plus as many typical stories as the rest of
                // the limit allows. Worked example: limit 18, h1=4, ht=3.2 gives
                // (18−4)/3.2+1=5.375, so 5 stories. An ht of 0 falls back to h1, and a negative
                // count is shown as 0.
                int fit = (int)Math.Floor((limit - h1) / (ht > 0 ? ht : h1) + 1.0 + 1e-9);
                return string.Format(c,
                    "علت: ارتفاع. ارتفاعِ ساختمان تا بام ≈ {0:0.0} m (طبقهٔ اول {1:0.##} + {2} × {3:0.##}) از حدِ {4:0.#} m ِ سیستمِ «{5}» در {6} بیشتر است — جدول ۳-۱.\n" +
                    "با همین ارتفاع‌ها این سیستم تا {8} طبقه مجاز است.\n\nپیشنهاد: {7}",
                    h, h1, Math.Max(0, n - 1), ht, limit, system, category, Suggest(sdc, h), Math.Max(0, fit)) + Tail;
            }
            // Within the limit, so no message.
            return null;
        }

        // ارتفاعِ تا بام از فرم؛ اگر ارتفاعِ طبقه‌ها جدا داده شده باشد، جمعِ آن‌ها.
        static double Height(Func<string, string> value, out int n, out double h1, out double ht)
        {
            // The story count is rounded from the form text; unparsable text reads as 0.
            n = (int)Math.Round(Num(value("StoryCount")));
            h1 = Num(value("FirstStoryHeight"));
            ht = Num(value("TypicalStoryHeight"));
            // The estimate is the first story plus n−1 typical stories, using h1 when no typical
            // height is given. Worked example: n=5, h1=4, ht=3.2 gives 4+4·3.2=16.8 m. It is 0
            // when n or h1 is missing.
            double h = n > 0 && h1 > 0 ? h1 + Math.Max(0, n - 1) * (ht > 0 ? ht : h1) : 0;
            string heights = value("StoryHeights");
            // A per-story heights entry replaces the estimate: each named story takes its resolved
            // height or the main height. h1 and ht are then rewritten, so callers compute the
            // fitting story count from the same values.
            if (n > 0 && !string.IsNullOrWhiteSpace(heights))
            {
                List<string> names = StoryHeightsInput.Names("Story", n);
                Dictionary<string, double> map = StoryHeightsInput.Resolve(heights, names, false);
                double? parsed = StoryHeightsInput.Main(heights);
                // The main height falls back to ht, then to h1, when the heights text gives none.
                double main = parsed.HasValue ? parsed.Value : (ht > 0 ? ht : h1);
                h = names.Sum(x => map.ContainsKey(x) ? map[x] : main);
                h1 = map.ContainsKey("Story1") ? map["Story1"] : main;
                ht = main;
            }
            return h;
        }

        // ویرایش ۴ فقط نوعِ زمینِ I تا IV دارد.
        static string Site4(int site)
        {
            if (site <= 4) return null;
            return "۲۸۰۰ ویرایش ۴ فقط نوعِ زمینِ I تا IV دارد (بند ۲-۴، جدول ۲-۳)؛ نوعِ " + (site == 5 ? "V" : "VI") +
                " مالِ ویرایش ۵ است.\n\nبرای لایهٔ آبرفتیِ ۵ تا ۲۰ متر روی سنگ، ویرایش ۴ طیفِ نوعِ IV را می‌خواهد (بند ۲-۴-۵-پ) → «IV» را انتخاب کنید." +
                (site == 6 ? "\nبرای رسِ نرم، طیفِ ویژهٔ ساختگاه از مطالعهٔ ژئوتکنیک لازم است." : "");
        }

        // ---------- بررسیِ سیستم با جدول ۳-۴ ویرایش ۴ ----------
        static string System4(string system, Func<string, string> value)
        {
            // Names missing from the edition-4 table produce no message.
            if (!Hm4.ContainsKey(system)) return null;              // نامِ ناشناخته
            int group = GroupFromLabel(value("ImportanceGroup"));
            // An unrecognized hazard-zone label counts as zone 1, the highest hazard, so the
            // strictest rules apply.
            int zone = ZoneFromLabel(value("HazardZone"));
            int site = SiteFromLabel(value("SiteClass"));
            int n; double h1, ht;
            double H = Height(value, out n, out h1, out ht);

            bool conditional;
            double limit;
            var problems = Problems4(system, group, zone, site, n, H, out conditional, out limit);
            // No collected problem means the system is acceptable.
            if(problems.Count==0)return null;

            var sb=new StringBuilder();
            sb.AppendFormat(CultureInfo.InvariantCulture,
                "سیستمِ «{0}» — ۲۸۰۰ ویرایش ۴ (پهنهٔ خطر نسبیِ {1}، گروهِ اهمیتِ {2}{3}):\n\n",
                system,ZoneName(zone),group,
                H>0?string.Format(CultureInfo.InvariantCulture,"، ارتفاعِ تا بام ≈ {0:0.0} m و {1} طبقه",H,n):"");
            foreach(var p in problems)
                sb.Append("• ").Append(p).Append('\n');
            // The stories-that-fit line appears only for a plain height overrun. When note [2] is
            // the sole issue, the 50 m limit may be lifted to 75 m, so the line is left out.
            if(limit>0&&H>limit+1e-6&&n>0&&!conditional)
            {
                // از همین ساختمان چند طبقه جا می‌شود.
                int fit=(int)Math.Floor((limit-h1)/(ht>0?ht:h1)+1.0+1e-9);
                if(fit>0) sb.AppendFormat(CultureInfo.InvariantCulture,
                    "با همین ارتفاع‌ها این سیستم تا {0} طبقه مجاز است.\n",fit);
            }
            sb.Append("\nمی‌توانید ادامه دهید، ولی ضرایبِ این سیستم (Ru، Cd، Ω0) طبقِ آیین‌نامه برای این ساختمان قابلِ استفاده نیست.");
            // No suggestion is given when the only issue is the note [2] condition, which the user
            // checks by hand.
            if(!conditional) sb.Append("\nپیشنهاد: "+Suggest4(group,zone,site,n,H));
            return sb.ToString()+Tail4;
        }
        // مجموعهٔ ایرادهای سیستم در ویرایش ۴؛ هر عنصر یک پیام فارسی مستقل.
        // conditional: تنها ایراد، شرطِ یادداشت [۲] است.
        static List<string> Problems4(string system,int group,int zone,int site,int n,double H,
                                      out bool conditional, out double limit)
        {
            // Each rule adds its own message. The out values conditional and limit feed System4's
            // fitting-story line and its suggestion choice.
            var list=new List<string>();
            var c=CultureInfo.InvariantCulture;
            conditional=false;
            limit=Hm4[system];
            // Zone 1 together with group 1 requires a system listed in Special4, whatever the
            // height.
            if(zone==1&&group==1&&!Special4.Contains(system))              // بند ۳-۳-۵-۳
                list.Add("در پهنهٔ با خطرِ نسبیِ خیلی زیاد، ساختمانِ با اهمیتِ خیلی زیاد (گروه ۱) فقط سیستمی می‌گیرد که عنوانِ «ویژه» دارد (بند ۳-۳-۵-۳). علت ارتفاع نیست.");

            // A table value of 0 (note [1]) bars the system for groups 1 and 2, and for group 3 in
            // zones 1–2. Group 3 in zones 3–4 gets a 15 m cap instead. Group 4 gets neither a
            // message nor a cap, so limit stays 0 and the height test below is skipped.
            if (limit <= 0)
            {
                if (group == 1 || group == 2)
                    list.Add("این سیستم برای ساختمانِ با اهمیتِ خیلی زیاد و زیاد (گروه ۱ و ۲) در هیچ پهنه‌ای مجاز نیست (جدول ۳-۴، یادداشت [۱]). علت ارتفاع نیست؛ کم کردنِ طبقه‌ها کمکی نمی‌کند.");
                else if (group == 3 && zone <= 2)
                    list.Add("این سیستم برای ساختمانِ با اهمیتِ متوسط (گروه ۳) در پهنهٔ خطرِ نسبیِ خیلی زیاد و زیاد مجاز نیست (جدول ۳-۴، یادداشت [۱]). علت ارتفاع نیست.");
                else if (group == 3)
                    limit = 15;
            }

            // More than 15 stories or more than 50 m counts as tall.
            bool tall=n>15||H>50+1e-6;
            // Note [2] relief applies only to the listed systems, on site classes I–III, up to 75
            // m.
            bool flex=Note2.Contains(system)&&site<=3&&H<=75+1e-6;     // یادداشت [۲]
            if(limit>0&&H>limit+1e-6)
            {
                // Note [2] relaxes only a 50 m limit; any other overrun is reported.
                if(flex&&Math.Abs(limit-50)<1e-6)
                    conditional=true;
                else list.Add(string.Format(c,
                    "ارتفاع ≈ {0:0.0} m از حداکثرِ مجاز Hm = {1:0.#} m ِ این سیستم بیشتر است (جدول ۳-۴، بند ۳-۳-۵-۲).",
                    H, limit));
            }
            // A tall building needs a TallOk4 system. When the height overrun above has already
            // been reported against a limit of 50 m or less, the tall rule adds no second message
            // for the same cause.
            if (tall && !TallOk4.Contains(system))
            {
                if(flex) conditional=true;
                else if (!(limit > 0 && H > limit + 1e-6 && limit <= 50))
                    list.Add("ساختمانِ بیش از ۱۵ طبقه یا بلندتر از ۵۰ متر فقط با قاب خمشیِ ویژه یا سیستمِ دوگانه مجاز است (بند ۳-۳-۵-۴).");
            }
            if(conditional)
            {
                // Worked example: SCBF, site II, group 3, zone 2, 60 m and 18 stories. Both the 50
                // m overrun and the tall rule resolve to note [2] and the list is empty, so the
                // note is the only entry and conditional stays true. With any other message
                // present, conditional ends false.
                bool only=list.Count==0;
                list.Add(string.Format(c,
                  "ارتفاع ≈ {0:0.0} m یا شمارِ طبقه‌ها ({1}) از حدِ ۵۰ متر / ۱۵ طبقه بیشتر است. طبقِ یادداشت [۲] جدول ۳-۴ این سیستم تا ۷۵ متر مجاز است اگر: (الف) زمین I، II یا III باشد — برقرار است؛ (ب) ساختمان نامنظمیِ پیچشیِ شدید نداشته باشد؛ (پ) در هر امتدادِ اصلی در دو طرفِ مرکزِ جرم سیستمِ مقاوم داشته باشد. شرط‌های ب و پ را خودتان وارسی کنید؛ اگر برقرارند این علامت را نادیده بگیرید.", H, n));
                conditional=only;                        // تنها ایراد همین شرط است
            }
            return list;
        }

        // ---------- پیشنهادِ سیستمِ مجاز در ویرایش ۴ ----------
        static string Suggest4(int group, int zone, int site, int n, double H)
        {
            // Reruns Problems4 for each candidate and lists only candidates with no message at
            // all, so one that relies on the note [2] condition is left out.
            var list = new List<string>();
            foreach (var s in new[] { "قاب خمشی بتنی متوسط", "قاب خمشی بتنی ویژه", "دیوار برشی بتنی متوسط", "دیوار برشی بتنی ویژه",
                                      "دوگانه: قاب خمشی متوسط + دیوار برشی متوسط",
                                      "دوگانه: قاب خمشی متوسط + دیوار برشی ویژه",
                                      "دوگانه: قاب خمشی ویژه + دیوار برشی ویژه" })
            {
                bool conditional;
                double limit;
                if (Problems4(s, group, zone, site, n, H, out conditional, out limit).Count == 0)
                    list.Add(s);
            }
            return list.Count > 0
                ? "«" + string.Join("»، «", list) + "»"
                    + " (سیستمِ دوگانه در هر امتداد دیوار برشی می‌خواهد و قاب باید ۲۵٪ نیرو را تحمل کند)."
                : "با مهندسِ طراح مشورت کنید.";
        }
        static int ZoneFromLabel(string label)
        {
            string s = (label ?? "").Trim();
            // Checked first because the very-high label also contains the word for high.
            if (s.Contains("خیلی")) return 1;
            if (s.Contains("زیاد")) return 2;
            if (s.Contains("متوسط")) return 3;
            if (s.Contains("کم")) return 4;
            // Unrecognized labels default to zone 1.
            return 1;
        }
        static string ZoneName(int zone)
        {
            switch (zone)
            {
                case 4: return "کم";
                case 3: return "متوسط";
                case 2: return "زیاد";
                default: return "خیلی زیاد";
            }
        }

        // سیستم‌های مجازِ همین ساختمان در جدول ۳-۱.
        static string Suggest(int sdc, double H)
        {
            var list = new List<string>();
            foreach (var s in new[] { "قاب خمشی بتنی متوسط", "قاب خمشی بتنی ویژه", "دوگانه: قاب خمشی متوسط + دیوار برشی ویژه",
                                      "دوگانه: قاب خمشی ویژه + دیوار برشی ویژه", "دیوار برشی بتنی ویژه" })
            {
                // Every candidate here has an Hmax entry. An unknown height (H≤0) lists any system
                // allowed in the category.
                double limit = Hmax[s][sdc - 1];
                if (limit > 0 && (H <= 0 || H <= limit + 1e-6))
                    list.Add(s);
            }
            return list.Count > 0
                ? "«" + string.Join("»، «", list) + "»"
                    + " (سیستمِ دوگانه در هر امتداد دیوار برشی می‌خواهد و قاب باید ۲۵٪ نیرو را تحمل کند)."
                : "با مهندسِ طراح مشورت کنید.";
        }

        // گروهِ طراحیِ لرزه‌ای:
        //   ۳: Ie·S1 > 0.6 یا گروهِ اهمیتِ ۱ ; ۲: گروهِ اهمیتِ ۲ یا Ie·SDS > 0.75 یا Ie·SD1 > 0.4 ;
        //   ۱: بقیه.
        static int Sdc(double sds, double sd1, double s1, double ie, int group)
        {
            // Ie·S1 above 0.6 decides category 3 before the group is consulted.
            if (ie * s1 > 0.6) return 3;
            bool sds2 = ie * sds > 0.75 || ie * sd1 > 0.4;
            // Group 1 is always category 3 and group 2 always category 2, whatever the spectral
            // values; only groups 3 and 4 reach the SDS/SD1 test.
            if (group == 1) return 3;
            if (group == 2) return 2;
            return sds2 ? 2 : 1;
        }
        // میان‌یابی خطی ساده
        static double Interp(double[] p, double[] v, double x)
        {
            // Values outside the table clamp to the end values. Worked example: x=0.9 between
            // 0.75→1.2 and 1.0→1.1 gives 1.2+0.6·(−0.1)=1.14. p must be ascending and the same
            // length as v.
            if (x <= p[0]) return v[0];
            if (x >= p[p.Length - 1]) return v[v.Length - 1];
            for (int i = 0; i < p.Length - 1; i++)
                if (x <= p[i + 1]) return v[i] + (x - p[i]) / (p[i + 1] - p[i]) * (v[i + 1] - v[i]);
            return v[v.Length - 1];
        }
        static double Num(string s)
        {
            // The Persian decimal separator and the Arabic comma both become '.', so '۳٫۵' reads
            // as 3.5.
            var t = (s ?? "").Trim().Replace('٫', '.').Replace('،', '.');
            // ارقام فارسی و عربی هم پذیرفته می‌شوند (double.TryParse با Any تنها ASCII می‌پذیرد)
            var sb = new System.Text.StringBuilder(t.Length);
            for (int i = 0; i < t.Length; i++)
            {
                if (char.IsDigit(t[i]))
                {
                    // Non-ASCII decimal digits are replaced by their numeric value, so '۱۲'
                    // becomes 12.
                    if (t[i] >= '0' && t[i] <= '9') sb.Append(t[i]); else sb.Append((int)char.GetNumericValue(t[i]));
                }
                else
                    sb.Append(t[i]);
            }
            double d;
            // Empty or unparsable text gives 0, which callers treat as a missing value.
            return double.TryParse(sb.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out d) ? d : 0;
        }
        static int GroupFromLabel(string label)
        {
            string s = (label ?? "").Trim();
            int cut = s.IndexOfAny(new[] { '—', '(' }); if (cut > 0) s = s.Substring(0, cut);  // «گروه ۳» و «گروهٔ ۳»
            // Order matters: a label containing 1 maps to group 1 before 2 or 4 are tested. With
            // no digit found, the group is 3.
            if (s.Contains("۱") || s.Contains("1")) return 1;
            if (s.Contains("۲") || s.Contains("2")) return 2;
            if (s.Contains("۴") || s.Contains("4")) return 4;
            return 3;
        }
        static int SiteFromLabel(string label)
        {
            string s = (label ?? "").Trim();
            // The text before the dash is the class; III and any unknown text map to 3.
            int cut = s.IndexOf('—'); if (cut > 0) s = s.Substring(0, cut).Trim();
            switch (s)
            {
                case "I": return 1;
                case "II": return 2;
                case "IV": return 4;
                case "V": return 5;
                case "VI": return 6;
                default: return 3;
            }
        }
        // سیستم‌هایی که جدولِ ویرایش ۴ دارند ولی در ویرایش ۵ نیستند — برای پیامِ راهنما.
        static readonly HashSet<string> Edition4Only = new HashSet<string>
        {
            "دیوار برشی بتنی متوسط", "دوگانه: قاب خمشی متوسط + دیوار برشی متوسط",
            "دیوار باربر - دیوار برشی بتنی متوسط"
        };

        // جدول ۳-۴ ویرایش ۴ — حداکثرِ ارتفاع Hm؛ 0 یعنی یادداشت [۱] (استفاده نشود).
        static readonly Dictionary<string, double> Hm4 = new Dictionary<string, double>
        {
            { "قاب خمشی بتنی ویژه",              200 },
            { "قاب خمشی بتنی متوسط",              35 },
            { "قاب خمشی بتنی معمولی",              0 },   // [۱]
            { "قاب خمشی فولادی ویژه",             200 },
            { "قاب خمشی فولادی متوسط",             50 },
            { "قاب خمشی فولادی معمولی",             0 },   // [۱]
            { "مهاربند همگرا معمولی (CBF)",        15 },
            { "مهاربند همگرا ویژه (SCBF)",         50 },
            { "مهاربند واگرا (EBF)",               50 },
            { "مهاربند کمانش‌ناپذیر (BRBF)",       50 },
            { "دیوار برشی بتنی ویژه",              50 },
            { "دیوار برشی بتنی متوسط",             35 },
            { "دیوار برشی بتنی معمولی",             0 },   // [۱]
            { "دوگانه: قاب خمشی ویژه + دیوار برشی ویژه",    200 },
            { "دوگانه: قاب خمشی متوسط + دیوار برشی ویژه",    70 },
            { "دوگانه: قاب خمشی متوسط + دیوار برشی متوسط",    50 },
            { "دوگانه: قاب خمشی فولادی ویژه + بادبند همگرا ویژه", 200 },
            { "دوگانه: قاب خمشی فولادی ویژه + بادبند واگرا", 200 },
            { "دیوار باربر - دیوار برشی بتنی ویژه",        50 },
            { "دیوار باربر - دیوار برشی بتنی متوسط",        50 },
            { "دیوار باربر - دیوار برشی بتنی معمولی",        0 }    // [۱]
        };
        // سیستم‌های «ویژه» — بند ۳-۳-۵-۳.
        static readonly HashSet<string> Special4 = new HashSet<string>
        {
            "قاب خمشی بتنی ویژه", "قاب خمشی فولادی ویژه",
            "مهاربند همگرا ویژه (SCBF)", "مهاربند واگرا (EBF)", "دیوار برشی بتنی ویژه",
            "دوگانه: قاب خمشی ویژه + دیوار برشی ویژه",
            "دوگانه: قاب خمشی فولادی ویژه + بادبند همگرا ویژه",
            "دوگانه: قاب خمشی فولادی ویژه + بادبند واگرا",
            "دیوار باربر - دیوار برشی بتنی ویژه"
        };
        // سیستم‌هایی که بیش از ۱۵ طبقه یا ۵۰ متر مجازند (بند ۳-۳-۵-۴).
        static readonly HashSet<string> TallOk4 = new HashSet<string>
        {
            "قاب خمشی بتنی ویژه", "قاب خمشی فولادی ویژه",
            "دوگانه: قاب خمشی ویژه + دیوار برشی ویژه", "دوگانه: قاب خمشی متوسط + دیوار برشی ویژه",
            "دوگانه: قاب خمشی متوسط + دیوار برشی متوسط",
            "دوگانه: قاب خمشی فولادی ویژه + بادبند همگرا ویژه", "دوگانه: قاب خمشی فولادی ویژه + بادبند واگرا"
        };
        // یادداشت [۲] جدول ۳-۴: تا ۷۵ متر به شرط.
        static readonly HashSet<string> Note2 = new HashSet<string>
        {
            "دیوار برشی بتنی ویژه", "مهاربند واگرا (EBF)", "مهاربند همگرا ویژه (SCBF)"
        };

        // جدول ۳-۱ ویرایش ۵ — حداکثرِ ارتفاع برای گروهِ طراحیِ ۱، ۲، ۳؛ 0 یعنی مجاز نیست.
        static readonly Dictionary<string, double[]> Hmax = new Dictionary<string, double[]>
        {
            { "قاب خمشی بتنی ویژه",                         new double[] { 100, 70, 50 } },
            { "قاب خمشی بتنی متوسط",                        new double[] { 21, 18, 0 } },
            { "قاب خمشی بتنی معمولی",                       new double[] { 10.5, 0, 0 } },
            { "قاب خمشی فولادی ویژه",                       new double[] { 120, 100, 80 } },
            { "قاب خمشی فولادی متوسط",                      new double[] { 28, 21, 0 } },
            { "قاب خمشی فولادی معمولی",                     new double[] { 10.5, 0, 0 } },
            { "مهاربند همگرا معمولی (CBF)",                 new double[] { 15, 10.5, 0 } },
            { "مهاربند همگرا ویژه (SCBF)",                  new double[] { 50, 50, 50 } },
            { "مهاربند واگرا (EBF)",                        new double[] { 50, 50, 50 } },
            { "مهاربند کمانش‌ناپذیر (BRBF)",                new double[] { 50, 50, 50 } },
            { "دیوار برشی بتنی ویژه",                       new double[] { 50, 50, 50 } },
            { "دیوار برشی بتنی معمولی",                     new double[] { 15, 10.5, 0 } },
            { "دوگانه: قاب خمشی ویژه + دیوار برشی ویژه",    new double[] { 200, 200, 200 } },
            { "دوگانه: قاب خمشی متوسط + دیوار برشی ویژه",   new double[] { 50, 35, 21 } },
            { "دوگانه: قاب خمشی فولادی ویژه + بادبند همگرا ویژه", new double[] { 200, 200, 200 } },
            { "دوگانه: قاب خمشی فولادی ویژه + بادبند واگرا", new double[] { 200, 200, 200 } },
            { "دیوار باربر - دیوار برشی بتنی ویژه",         new double[] { 50, 50, 50 } },
            { "دیوار باربر - دیوار برشی بتنی معمولی",       new double[] { 15, 10.5, 0 } }
        };

        // ضرایبِ ساختگاه Fs و F1 برای نوعِ زمینِ I تا V.
        static readonly double[] SsPoints = { 0.5, 0.75, 1.0, 1.25, 1.5 };
        static readonly double[][] FsTable =
        {
            new double[] { 1.0, 1.0, 1.0, 1.0, 1.0 },
            new double[] { 1.2, 1.2, 1.1, 1.0, 1.0 },
            new double[] { 1.3, 1.2, 1.1, 1.0, 1.0 },
            new double[] { 1.6, 1.3, 1.3, 1.1, 1.1 },
            new double[] { 1.6, 1.4, 1.4, 1.2, 1.2 }
        };
        /// <summary>
        /// S1Points are the column breakpoints for F1Table, which uses the same row layout as
        /// FsTable.
        /// </summary>
        static readonly double[] S1Points = { 0.2, 0.3, 0.4, 0.5, 0.6 };
        static readonly double[][] F1Table =
        {
            new double[] { 1.0, 1.0, 1.0, 1.0, 1.0 },
            new double[] { 1.5, 1.3, 1.3, 1.3, 1.3 },
            new double[] { 2.2, 2.1, 2.1, 2.1, 2.1 },
            new double[] { 3.3, 3.3, 3.2, 2.8, 2.8 },
            new double[] { 2.2, 2.1, 2.1, 2.1, 2.1 }
        };
    }
}
