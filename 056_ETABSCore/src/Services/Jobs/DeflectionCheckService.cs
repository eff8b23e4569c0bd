/*
 * Checks every horizontal frame that has a rectangular section against a minimum depth chosen from
 * its end conditions. It can also move a failing beam to the shallowest rectangle of the same
 * width that is deep enough. Execute first caches each frame's end points and each point's
 * coordinates, so the horizontal test and the neighbour search run on dictionaries instead of
 * repeated API calls. A CSV of failing beams is always written under outputFolder/jobId, and the
 * model is saved there as an EDB only when some section changed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ETABS.Core.Interfaces;
using ETABS.Models;
using ETABSv1;

namespace ETABS.Core.Services
{
    /// <summary>
    /// حداقل ارتفاع تیرها برای صرف‌نظر از محاسبهٔ خیز (ACI جدول ۹-۳-۱-۱): دو سر ساده L/16، یک سر پیوسته
    /// L/18.5، دو سر پیوسته L/21، طره L/8؛ گرد شده به بالا به مضرب ۵ سانتی‌متر. سرِ تیر پیوسته است وقتی
    /// تیر دیگری در آن گره باشد و طره وقتی هیچ عضو دیگری آنجا نباشد.
    /// </summary>
    public class DeflectionCheckService
    {
        private readonly cSapModel _sapModel;
        private readonly ILogger _logger;
        /// <summary>
        /// Never null after construction, because a null settings argument falls back to a default
        /// instance.
        /// </summary>
        private readonly DeflectionSettings _settings;

        public DeflectionCheckService(cSapModel sapModel, ILogger logger, DeflectionSettings settings)
        {
            _sapModel = sapModel;
            _logger = logger;
            _settings = settings ?? new DeflectionSettings();
        }

        public DeflectionCheckResponse Execute(string outputFolder, string jobId)
        {
            var response = new DeflectionCheckResponse();
            _sapModel.SetPresentUnits(eUnits.kN_m_C);
            // The model must be unlocked before FrameObj.SetSection below can change a section.
            _sapModel.SetModelIsLocked(false);
            // Sections are read after the switch to kN-m units, so Width and Depth are in metres,
            // which the ×100 centimetre conversions below rely on.
            var sections = JobSteps.RectSections(_sapModel);

            int n = 0;
            string[] frames = null;
            _sapModel.FrameObj.GetNameList(ref n, ref frames);
            var ends = new Dictionary<string, string[]>();
            var coords = new Dictionary<string, double[]>();
            for (int i = 0; i < n; i++)
            {
                string p1 = "", p2 = "";
                _sapModel.FrameObj.GetPoints(frames[i], ref p1, ref p2);
                ends[frames[i]] = new[] { p1, p2 };
                foreach (var p in new[] { p1, p2 })
                    if (!coords.ContainsKey(p))
                    {
                        double x = 0, y = 0, z = 0;
                        _sapModel.PointObj.GetCoordCartesian(p, ref x, ref y, ref z);
                        coords[p] = new[] { x, y, z };
                    }
            }
            // A frame is horizontal when its two end z values differ by less than 1e-6 m, so
            // columns and sloped members never enter the check.
            Func<string, bool> horizontal = f => Math.Abs(coords[ends[f][0]][2] - coords[ends[f][1]][2]) < 1e-6;

            foreach (var beam in frames.Where(horizontal))
            {
                // ProcessedBeams counts every horizontal frame, including those skipped next for a
                // non-rectangular section, so it can exceed CheckedBeams.
                response.ProcessedBeams++;
                string section = JobSteps.SectionOf(_sapModel, beam);
                var rect = sections.FirstOrDefault(s => s.Name == section);
                if (rect == null) continue;
                var a = coords[ends[beam][0]];
                var b = coords[ends[beam][1]];
                // Length uses only x and y, which equals the true length for a frame already known
                // to be horizontal.
                double length = Math.Sqrt(Math.Pow(a[0] - b[0], 2) + Math.Pow(a[1] - b[1], 2));
                int continuous = 0, free = 0;
                foreach (var p in ends[beam])
                {
                    // Another frame at the point makes that end continuous only if at least one
                    // such frame is horizontal. An end shared only with columns counts as neither
                    // free nor continuous, so a beam between two columns is simply supported. The
                    // scan covers all frames for each end.
                    var others = frames.Where(f => f != beam && ends[f].Contains(p)).ToList();
                    if (others.Count == 0) free++;
                    else if (others.Any(horizontal)) continuous++;
                }
                // One free end makes the beam a cantilever whatever the other end is. Example:
                // continuous at both ends gives 21, so a 6 m beam needs 600/21 = 28.6 → 29 → 30
                // cm.
                double divisor = free > 0 ? 8 : continuous == 2 ? 21 : continuous == 1 ? 18.5 : 16;
                string support = free > 0 ? "طره" : continuous == 2 ? "دو سر پیوسته" : continuous == 1 ? "یک سر پیوسته" : "دو سر ساده";
                response.CheckedBeams++;

                double needCm = MinimumDepthCm(length, divisor);
                int oldHeight = (int)Math.Round(rect.Depth * 100);
                // The old depth is rounded to whole centimetres before comparing, so 0.399 m
                // counts as 40 cm and passes a 40 cm requirement.
                if (oldHeight >= needCm) continue;
                response.FailedBeams++;
                var change = new BeamChangeInfo
                {
                    Label = Label(beam), SupportType = support, OldSection = section, BeamLength = length,
                    AllowableDeflection = needCm, OldHeight = oldHeight, NewHeight = oldHeight
                };
                // Candidates must match the current width within 1e-6 m and reach the required
                // depth; the shallowest one wins. The beam's own section can never qualify,
                // because it has just failed.
                var deeper = sections.Where(s => Math.Abs(s.Width - rect.Width) < 1e-6 && s.Depth * 100 >= needCm - 1e-6)
                    .OrderBy(s => s.Depth).FirstOrDefault();
                // The section changes only when ApplyChanges is set and SetSection returns 0;
                // otherwise the record keeps NewHeight equal to OldHeight and NewSection unset.
                if (_settings.ApplyChanges && deeper != null && _sapModel.FrameObj.SetSection(beam, deeper.Name) == 0)
                {
                    change.NewSection = deeper.Name;
                    change.NewHeight = (int)Math.Round(deeper.Depth * 100);
                    response.ChangedBeams++;
                }
                response.Changes.Add(change);
            }

            string dir = Path.Combine(outputFolder, jobId);
            // Saves under a Deflection_ name built from jobId only when a section actually
            // changed; otherwise no EDB is written.
            if (response.ChangedBeams > 0) { Directory.CreateDirectory(dir); _sapModel.File.Save(Path.Combine(dir, "Deflection_" + jobId + ".EDB")); }
            response.ReportUrl = CsvOut.Write(dir, "BeamDepths.csv", "Label,Support,Length,MinDepthCm,OldSection,NewSection",
                response.Changes.Select(c => c.Label + "," + c.SupportType + "," + EtabsTables.Fmt(c.BeamLength) + "," + c.AllowableDeflection + "," + c.OldSection + "," + c.NewSection));
            response.Success = true;
            response.Message = response.FailedBeams + " تیر از " + response.CheckedBeams + " ارتفاع کافی ندارد؛ " + response.ChangedBeams + " تیر تغییر کرد";
            _logger.LogInfo(response.Message);
            return response;
        }

        /// <summary>L/divisor به سانتی‌متر، گرد شده به بالا به مضرب ۵ (مثلاً 6 m / 16 = 37.5 → 40).</summary>
        public static double MinimumDepthCm(double lengthMeters, double divisor)
        {
            // The length is converted to centimetres and rounded to 0.1 cm to drop floating-point
            // noise. The 1e-9 keeps an exact quotient such as 640/16 = 40 from rising to 41. The
            // whole centimetres are then raised to a multiple of 5, e.g. 37.5 → 38 → 40.
            double raw = Math.Ceiling(Math.Round(lengthMeters * 100, 1) / divisor - 1e-9);
            return Math.Ceiling(raw / 5) * 5;
        }

        string Label(string frame)
        {
            string label = "", story = "";
            _sapModel.FrameObj.GetLabelFromName(frame, ref label, ref story);
            // Falls back to the frame's unique name when it has no label.
            return string.IsNullOrEmpty(label) ? frame : label + " (" + story + ")";
        }
    }
}
