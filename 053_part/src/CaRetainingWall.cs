/*
 * Checks a reinforced concrete cantilever retaining wall or basement perimeter wall over a
 * one-metre strip. Run reads the inputs, derives static and seismic earth-pressure coefficients,
 * and tests sliding, overturning and bearing as demand-over-capacity ratios, where a value up to
 * 1.0 passes. It then finds the stem base moment and shear and asks SelectStemRebar for the
 * lightest bar and spacing that meets the strength, crack and spacing limits. With that bar's
 * effective depth it checks concrete shear. Seismic cases run only for categories SC3 and SC4.
 * Results return as a titled pass or fail with messages, two tables and named output values.
 */
using System;
using System.Globalization;
using Etabs.Plugins.Ca;
using Etabs.Sdk;

// ============================================================================
// Cantilever Retaining Wall / RC Basement Perimeter Wall Check
// Code: NBC 2020 Section 4.1.8.16 / Section 4.2.4 / CSA A23.3-19
// ============================================================================

public class CaRetainingWall : IControl
{
    private const double PhiSliding = 0.80;    // NBC Comm. K Table K-1
    private const double PhiBearing = 0.50;    // NBC Comm. K Table K-1
    /// <summary>
    /// Unit weight in kN/m³ used for both the stem and the footing self-weight.
    /// </summary>
    private const double ConcreteGammaKnM3 = 24.0;
    /// <summary>
    /// Crack-control z limits in N/mm, chosen by exposure text; epoxy-coated bars later raise the
    /// chosen limit by a factor of 1.2.
    /// </summary>
    private const double ZLimitInterior = 30000.0;
    private const double ZLimitExterior = 25000.0;

    public ControlResult Run(ControlContext ctx)
    {
        // Every number written into the messages and tables goes through this culture, so the
        // decimal separator stays '.' even when the text is French.
        var inv = CultureInfo.InvariantCulture;
        // Resolved before the try block so the catch handler can still word its error in the
        // chosen language.
        string lang = ResolveLang(ctx);
        bool fr = CaText.IsFrench(lang);

        try
        {
            // ---------------------------------------------------------------
            // 1. INPUT DIMENSIONS & MATERIALS
            // ---------------------------------------------------------------
            string wallType = ctx.GetText("WallType", "Cantilever Retaining Wall (Active Ka)");
            // Any wall type text containing "Basement" or "K0" switches to at-rest pressure,
            // full-PGA seismic coefficient and the reduced stem moment and shear factors below.
            bool isBasement = wallType.IndexOf("Basement", StringComparison.OrdinalIgnoreCase) >= 0 ||
                              wallType.IndexOf("K0", StringComparison.OrdinalIgnoreCase) >= 0;

            // Inputs are clamped to lower bounds rather than rejected, so every later division by
            // h, b or thickness works on a positive value.
            double h = Math.Max(1.0, ctx.GetNumber("RetainedHeightM", 4.0));
            double tStemMm = Math.Max(200.0, ctx.GetNumber("StemThicknessMm", 350.0));
            double tStem = tStemMm / 1000.0;

            double b = Math.Max(PhiSliding, ctx.GetNumber("FootingWidthM", 2.6));
            double toe = Math.Max(0.1, ctx.GetNumber("ToeLengthM", 0.65));
            double tFtMm = Math.Max(250.0, ctx.GetNumber("FootingThicknessMm", 450.0));
            double tFt = tFtMm / 1000.0;

            // Calculate heel extending behind stem back
            double heel = b - toe - (tStem);
            // Keeps the heel at least 50 mm and widens the footing to fit. Example: b = 0.8, toe =
            // 0.65, stem = 0.35 gives heel = −0.2, so heel becomes 0.05 and b becomes 1.05 m.
            if (heel < 0.05) { heel = 0.05; b = toe + tStem + heel; }

            // Lateral pressures act over the retained height plus the footing thickness, down to
            // the underside of the base. The vertical heel soil uses only h.
            double hFooting = h + tFt;
            double gammaSoil = Math.Max(14.0, ctx.GetNumber("SoilUnitWeightKnM3", 19.0));
            // Friction angle is held to 20–45°. The slope is held to no more than φ − 5°, so sin(φ
            // − β) in the Coulomb and Mononobe-Okabe terms stays positive.
            double phiDeg = Math.Max(20.0, Math.Min(45.0, ctx.GetNumber("FrictionAngleDeg", 32.0)));
            double betaDeg = Math.Max(0.0, Math.Min(phiDeg - 5.0, ctx.GetNumber("BackfillSlopeDeg", 0.0)));
            double muBase = Math.Max(0.2, Math.Min(0.75, ctx.GetNumber("BaseFrictionCoeff", 0.45)));
            double surcharge = Math.Max(0.0, ctx.GetNumber("SurchargeKpa", 12.0));

            // ULS factored bearing resistance and SLS allowable pressure, both in kPa. The seismic
            // bearing check later allows 1.5 times qr.
            double qrUls = Math.Max(40.0, ctx.GetNumber("QrUlsKpa", 250.0));
            double qSls = Math.Max(25.0, ctx.GetNumber("QSlsKpa", 150.0));

            // Seismic inputs (reads from panel input variables: caSeismicCategory, caPGA, etc.)
            string seismicCatText = ctx.GetText("SeismicCategory", "");
            // An empty control setting falls back to the panel variable, and then to SC3.
            if (string.IsNullOrWhiteSpace(seismicCatText)) seismicCatText = ctx.InputText("caSeismicCategory", "SC3");
            CaSeismicCategory seismicCat = ParseSeismicCategory(seismicCatText);
            // Only SC3 and SC4 turn on the seismic increment, the wall inertia and the whole
            // seismic load combination. For SC1 and SC2 the seismic columns show not applicable.
            bool useMoKae = (seismicCat == CaSeismicCategory.SC3 || seismicCat == CaSeismicCategory.SC4);

            double pgaG = Math.Max(0.0, ctx.GetNumber("PgaG", 0.30));
            // The panel PGA is consulted only when the control value is zero or less. Math.Max has
            // already turned any negative entry into zero.
            if (pgaG <= 0.0 && ctx.HasInput("caPGA")) pgaG = ctx.InputNumber("caPGA", 0.30);

            double fcMpa = Math.Max(20.0, ctx.GetNumber("FcMpa", 32.0));
            double fyMpa = Math.Max(300.0, ctx.GetNumber("FyMpa", 400.0));

            string exposure = ctx.GetText("ExposureEnvironment", "Exterior (z <= 25,000 N/mm)");
            // Exposure text containing "Interior" selects the 30000 N/mm limit; any other text is
            // treated as exterior.
            bool isInterior = exposure.IndexOf("Interior", StringComparison.OrdinalIgnoreCase) >= 0;

            bool epoxyCoated = ctx.GetBool("EpoxyCoated", false);

            // CSA A23.1 Table 17 cover parameters
            CaCoverMemberType coverMemberType;
            CaExposureClass coverExposure;
            // Both out values start at wall cover with F_S exposure and change only when the text
            // matches a known keyword.
            ParseCoverOptions(ctx.GetText("CoverExposureClass", "F_S (40 mm wall cover)"), out coverMemberType, out coverExposure);

            // ===============================================================
            // 2. EARTH PRESSURES (NBC Cl. 4.2 & 4.1.8.16.(7))
            // ===============================================================
            double phiRad = phiDeg * (Math.PI / 180.0);
            double betaRad = betaDeg * (Math.PI / 180.0);
            // Wall friction is taken as half the soil friction angle. For the default 32° that
            // gives 16°.
            double deltaWallRad = 0.5 * phiDeg * (Math.PI / 180.0);  // δ_wall = φ_soil / 2

            // For φ = 30°, β = 0 and δ = 15°, the Coulomb expression gives about 0.301. K0 = 1 −
            // sin φ = 0.5 for the same φ.
            double ka = ComputeCoulombKa(phiRad, betaRad, deltaWallRad);
            double k0 = 1.0 - Math.Sin(phiRad);
            double kStaticLateral = isBasement ? k0 : ka;

            // Seismic pressures (4.1.8.16.(7))
            double kh = 0.0;
            double kae = ka;
            double deltaKae = 0.0;

            if (useMoKae && pgaG > 0.0)
            {
                // A basement wall takes kh as the full PGA, while a cantilever wall takes half of
                // it. Example: PGA 0.30 g gives kh = 0.15 for a cantilever.
                kh = isBasement ? pgaG : 0.5 * pgaG;
                kae = ComputeMononobeOkabeKae(phiRad, betaRad, deltaWallRad, kh);
                // Only the increase of Kae over Ka is kept as the seismic load E. The static part
                // stays in the static terms, and the increment never goes negative.
                deltaKae = Math.Max(0.0, kae - ka);
            }

            // Unfactored Active Forces & Moments
            double pAqStatic = kStaticLateral * surcharge * hFooting;
            double mAqStaticEx = pAqStatic * (0.5 * hFooting);

            // Soil gives a triangular pressure with resultant ½γH²K acting at H/3 above the base.
            // The seismic increment below uses the same shape but acts higher, at 0.6H.
            double gammaSoilYStatic = 0.5 * gammaSoil * hFooting * hFooting * kStaticLateral;
            double mSoilGammaStaticEx = gammaSoilYStatic * (hFooting / 3.0);

            double gammaSoilYSeismic = 0.5 * gammaSoil * hFooting * hFooting * deltaKae;
            double mSoilGammaSeismicEx = gammaSoilYSeismic * (0.6 * hFooting);

            // ---------------------------------------------------------------
            // 3. VERTICAL LOADS (NBC 4.1.3.2)
            // ---------------------------------------------------------------
            double gammaC = ConcreteGammaKnM3;

            // (A) Stem
            double wStemKn = gammaC * tStem * h;
            double xStemFromToe = toe + (0.5 * tStem);

            // (B) Footing
            double wFootingKn = gammaC * b * tFt;
            double xFootingFromToe = 0.5 * b;

            // (C) Heel soil
            double wHeelSoilKn = gammaSoil * heel * h;
            double xHeelSoilFromToe = toe + tStem + (0.5 * heel);

            // (D) Surcharge on heel
            double qHeelKn = surcharge * heel;
            double xSurchargeFromToe = xHeelSoilFromToe;

            // TOTAL VERTICAL
            double nTotalUls = wStemKn + wFootingKn + wHeelSoilKn;
            double mTotalNetUls = (wStemKn * xStemFromToe) + (wFootingKn * xFootingFromToe) + (wHeelSoilKn * xHeelSoilFromToe);
            double mTotalOverturnUls = qHeelKn * xSurchargeFromToe;

            double nTotalSls = nTotalUls + qHeelKn;
            // The SLS net moment about the toe is the stabilising moment, surcharge included, less
            // the unfactored lateral overturning moments. The bearing routine turns it into a
            // resultant position.
            double mTotalNetSls = mTotalNetUls + (qHeelKn * xSurchargeFromToe) - (mSoilGammaStaticEx + mAqStaticEx);

            // ---------------------------------------------------------------
            // 4. GLOBAL STABILITY (1.5H GRAVITY / 1.0E SEISMIC)
            // ---------------------------------------------------------------
            double seismicInertiaKnM = useMoKae ? kh * (wStemKn + wFootingKn) : 0.0;
            // Gives the weighted height above the underside of the footing. The stem centroid sits
            // at tFt + h/2 and the footing centroid at tFt/2, and this height is the inertia
            // force's lever arm.
            double seismicInertiaAboutToe = (wStemKn + wFootingKn) > 0.0
                ? (wStemKn * (tFt + 0.5 * h) + wFootingKn * (0.5 * tFt)) / (wStemKn + wFootingKn)
                : 0.5 * hFooting;
            double mSeismicInertiaAboutToe = seismicInertiaKnM * seismicInertiaAboutToe;

            // Sliding (NBC Comm. K Table K-1)
            double vSlidingStatic = 1.5 * gammaSoilYStatic + 1.5 * pAqStatic;
            double vFrictionStatic = PhiSliding * (0.90 * nTotalUls * muBase);
            double slideFsStatic = vFrictionStatic > 0.0 ? vSlidingStatic / vFrictionStatic : 99.0;

            // Overturning (NBC 4.1.3.2)
            double mOverturnStatic = 1.5 * mSoilGammaStaticEx + 1.5 * mAqStaticEx;
            double mResistStaticBase = 0.90 * mTotalNetUls;
            double overturnFsStatic = mResistStaticBase > 0.0 ? mOverturnStatic / mResistStaticBase : 99.0;

            // Bearing (NBC 4.1.8.16.(3))
            double nBearStatic = 1.25 * nTotalUls + 1.50 * qHeelKn;
            // Net factored moment about the toe, with lateral moments subtracted. Its ratio to the
            // factored load locates the resultant used for the peak pressure.
            double mBearStatic = 1.25 * mTotalNetUls + 1.50 * mTotalOverturnUls - mOverturnStatic;
            double qBearStatic = ComputeBearingPressureKpa(nBearStatic, mBearStatic, b);
            double bearUtilStatic = qBearStatic / qrUls;

            // Combined seismic
            double slideFsSeismic = 0.0;
            double overturnFsSeismic = 0.0;
            double bearUtilSeismic = 0.0;
            double mOverturnSeismic = 0.0, mResistBase = 0.0, mBearSeismic = 0.0;
            double qBearSeismic = 0.0, nBearSeismic = 0.0, vFrictionSeismic = 0.0, vSlidingSeismic = 0.0;

            // Seismic combination: 1.0 on dead, static earth, earth-pressure increment and
            // inertia, and 0.5 on surcharge. All seismic ratios stay 0 when this block is skipped.
            if (useMoKae)
            {
                vSlidingSeismic = (1.0 * gammaSoilYStatic + 0.5 * pAqStatic) +
                                  (1.0 * (gammaSoilYSeismic + seismicInertiaKnM));
                vFrictionSeismic = PhiSliding * (1.0 * nTotalUls * muBase);
                slideFsSeismic = vFrictionSeismic > 0.0 ? vSlidingSeismic / vFrictionSeismic : 99.0;

                mOverturnSeismic = (1.0 * mSoilGammaStaticEx + 0.5 * mAqStaticEx) +
                                   (1.0 * (mSoilGammaSeismicEx + mSeismicInertiaAboutToe));
                mResistBase = 1.0 * mTotalNetUls;
                overturnFsSeismic = mResistBase > 0.0 ? mOverturnSeismic / mResistBase : 99.0;

                nBearSeismic = 1.0 * nTotalUls + 0.50 * qHeelKn;
                mBearSeismic = 1.0 * mTotalNetUls + 0.50 * mTotalOverturnUls - mOverturnSeismic;
                qBearSeismic = ComputeBearingPressureKpa(nBearSeismic, mBearSeismic, b);
                // The seismic bearing pressure is compared with 1.5·qr instead of qr.
                bearUtilSeismic = qBearSeismic / (1.5 * qrUls);
            }

            // Each governing value is the larger of the static and seismic ratio. Without seismic
            // the seismic value is 0, so the static ratio governs.
            double governingOverturnFs = Math.Max(overturnFsStatic, overturnFsSeismic);
            double governingSlideFs = Math.Max(slideFsStatic, slideFsSeismic);
            double governingBearing = Math.Max(bearUtilStatic, bearUtilSeismic);

            // Bearing SLS & eccentricity
            double eccentricityEm = nTotalSls > 0.0 ? mTotalNetSls / nTotalSls : 0.0;
            // Distance of the SLS resultant from the footing centre. Example: b = 2.6 m with the
            // resultant at 1.0 m from the toe gives e = 0.30 m.
            double eccentricity = Math.Abs((0.5 * b) - eccentricityEm);
            double qMaxSls = ComputeBearingPressureKpa(nTotalSls, mTotalNetSls, b);
            double bearSls = qMaxSls / qSls;

            // ===============================================================
            // 5. CONCRETE STEM DESIGN (CSA A23.3-19)
            // ===============================================================
            double pStemSoilStatic = 0.5 * gammaSoil * h * h * kStaticLateral;
            double pStemSurcharge = kStaticLateral * surcharge * h;
            double mStemStatic = pStemSoilStatic * (h / 3.0) + pStemSurcharge * (0.5 * h);
            double pStemSoilSeismic = 0.5 * gammaSoil * h * h * deltaKae;
            // Stem seismic moment adds the earth-pressure increment at 0.6h and the stem's own
            // inertia kh·W acting at mid-height.
            double mStemSeismic = pStemSoilSeismic * (0.6 * h) + (useMoKae ? kh * wStemKn * 0.5 * h : 0.0);

            // Reduction factors for basement walls
            double momentFactor = isBasement ? 0.45 : 1.0;
            double shearFactor = isBasement ? 0.67 : 1.0;

            double mStemUlsBaseStatic = 1.5 * mStemStatic * momentFactor;
            double mStemFactoredSeismic = useMoKae ? (1.0 * mStemStatic + 1.0 * mStemSeismic) * momentFactor : 0.0;
            double mStemFactored = Math.Max(mStemUlsBaseStatic, mStemFactoredSeismic);

            double vStemFactoredStatic = 1.5 * (pStemSoilStatic + pStemSurcharge) * shearFactor;
            double vStemFactoredSeismic = useMoKae ? (1.0 * (pStemSoilStatic + pStemSoilSeismic) + 0.5 * pStemSurcharge) * shearFactor : 0.0;
            double vStemFactored = Math.Max(vStemFactoredStatic, vStemFactoredSeismic);

            // ---------------------------------------------------------------
            // 6. CRACK CONTROL (CSA A23.3-19 Cl. 10.6.1)
            // ---------------------------------------------------------------
            double zLimit = isInterior ? ZLimitInterior : ZLimitExterior;
            if (epoxyCoated) zLimit *= 1.2;

            // Returns the lightest compliant choice, or the last candidate tried when none
            // complies. Its flags then show the failure and its depth still feeds the shear check.
            RebarChoice stemRebar = SelectStemRebar(mStemFactored, tStemMm, fcMpa, fyMpa, coverMemberType, coverExposure, zLimit, lang);

            // ===============================================================
            // 7. ONE-WAY SHEAR (CRITICAL SECTION AT d)
            // ===============================================================
            double dStemOut = stemRebar.Dmm / 1000.0;
            double leverArmRatio = Math.Max(0.2, h - dStemOut);
            // Scales the base shear to the section at d above the base. Since stem shear grows
            // with depth squared, the ratio is ((h − d)/h)²: h = 4 m and d = 0.3 m give 3.7²/16 ≈
            // 0.856.
            double jdRatio = (leverArmRatio * leverArmRatio) / (h * h);
            double vFactoredShear = vStemFactored * jdRatio;

            // Shear depth dv in mm is the larger of 0.9d and 0.72 times the stem thickness.
            double dStemShear = Math.Max(0.9 * stemRebar.Dmm, 0.72 * tStemMm);

            // Concrete shear resistance (CSA A23.3-19 Cl. 11.3.4)
            double sqrtFc = Math.Min(Math.Sqrt(fcMpa), 8.0);
            // β = 230/(1000 + dv), capped at 0.18. Example: dv = 252 mm gives 0.1837, so 0.18 is
            // used.
            double beta = Math.Min(0.18, 230.0 / (1000.0 + dStemShear));
            double phiC_v = 0.65;
            // φc·β·√f'c·bw·dv gives newtons per 1000 mm strip, and /1000 converts to kN/m. For f'c
            // = 32 and dv = 252 mm this is about 166.8 kN/m.
            double vConcreteResistance = phiC_v * beta * sqrtFc * 1000.0 * dStemShear / 1000.0;  // kN/m

            double vUtil = vConcreteResistance > 0.0 ? vFactoredShear / vConcreteResistance : 99.0;

            // ---------------------------------------------------------------
            // 8. UI SUMMARY & TABLE
            // ---------------------------------------------------------------
            bool slideOk = governingSlideFs <= 1.000001;
            bool overturnOk = governingOverturnFs <= 1.000001;
            bool bearOk = governingBearing <= 1.000001;
            bool bearSlsOk = bearSls <= 1.000001;
            bool stemFlexureOk = stemRebar.StrengthOk;
            bool stemShearOk = vUtil <= 1.000001;
            bool crackOk = stemRebar.CrackOk;

            bool geotechOk = slideOk && overturnOk && bearOk && bearSlsOk;
            // Structural pass needs strength, crack control, spacing and shear together. The
            // strength flag already includes minimum steel and the c/d limit.
            bool structuralOk = stemFlexureOk && crackOk && stemRebar.SpacingOk && stemShearOk;
            bool pass = geotechOk && structuralOk;

            // The pass title reports the stem callout. The fail title instead adds the SLS bearing
            // ratio and leaves out the callout.
            string title = pass
                ? string.Format(inv, CaText.T(lang, "Retaining wall PASS (NBC 2020 Cl. 4.2 & 4.1.8.16.(7) / CSA A23.3-19): Slide = {0:0.00}, OT = {1:0.00}, Bear ULS = {2:0.00}, Stem Shear = {3:0.00}, Crack z = {4:0} <= {5:0} N/mm | Stem: {6}.", "Mur de soutenement CONFORME (CNB 2020 art. 4.2 et 4.1.8.16.(7) / CSA A23.3-19) : Gliss. = {0:0.00}, Renv. = {1:0.00}, Portance ELU = {2:0.00}, Cisaillement = {3:0.00}, Fissuration z = {4:0} <= {5:0} N/mm | Futs : {6}."), governingSlideFs, governingOverturnFs, governingBearing, vUtil, stemRebar.ZValue, stemRebar.ZLimit, stemRebar.Callout)
                : string.Format(inv, CaText.T(lang, "Retaining wall FAIL (NBC 2020 / CSA A23.3-19): Slide = {0:0.00}, OT = {1:0.00}, Bear ULS = {2:0.00}, Bear SLS = {3:0.00}, Shear = {4:0.00}, Crack z = {5:0} / {6:0} N/mm.", "Mur de soutenement NON CONFORME (CNB 2020 / CSA A23.3-19) : Gliss. = {0:0.00}, Renv. = {1:0.00}, Portance ELU = {2:0.00}, ELS = {3:0.00}, Cisaillement = {4:0.00}, Fissuration z = {5:0} / {6:0} N/mm."), governingSlideFs, governingOverturnFs, governingBearing, bearSls, vUtil, stemRebar.ZValue, stemRebar.ZLimit);

            // Messages and tables are added to the result whether the wall passes or fails.
            var result = pass ? ControlResult.Ok(title) : ControlResult.Failed(title);
            result.AddMessage(string.Format(inv, CaText.T(lang, "Earth pressure (NBC 4.2 & 4.1.8.16.(7)): Ka = {0:0.000}, K0 = {1:0.000} (used {2:0.000}) | SC = {3}, PGA = {4:0.00}g -> kh = {5:0.000}, Mononobe-Okabe Kae = {6:0.000}, Delta_Kae = {7:0.000} (included in E per Cl. 4.1.3.2.(10)).", "Poussee des terres (CNB 4.2 et 4.1.8.16.(7)) : Ka = {0:0.000}, K0 = {1:0.000} (utilise {2:0.000}) | SC = {3}, PGA = {4:0.00}g -> kh = {5:0.000}, Mononobe-Okabe Kae = {6:0.000}, Delta_Kae = {7:0.000} (inclus dans E selon art. 4.1.3.2.(10))."), ka, k0, kStaticLateral, seismicCat.ToString(), pgaG, kh, kae, deltaKae));
            result.AddMessage(string.Format(inv, CaText.T(lang, "Crack control (CSA A23.3-19 Cl. 10.6.1): fs = 0.6*fy = {0:0} MPa, cover = {1:0} mm (CSA A23.1 Table 17), z = {2:0} N/mm vs limit {3:0} N/mm ({4}{5}).", "Controle de fissuration (CSA A23.3-19 art. 10.6.1) : fs = 0.6*fy = {0:0} MPa, enrobage = {1:0} mm (CSA A23.1 Tableau 17), z = {2:0} N/mm vs limite {3:0} N/mm ({4}{5})."), 0.6 * fyMpa, stemRebar.CoverMm, stemRebar.ZValue, stemRebar.ZLimit, isInterior ? CaText.T(lang, "Interior", "Interieur") : CaText.T(lang, "Exterior", "Exterieur"), epoxyCoated ? CaText.T(lang, ", Epoxy x1.2", ", Epoxy x1.2") : ""));

            var stabilityTable = new ResultTable(CaText.T(lang, "Global Stability Verification (NBC 2020 Cl. 4.1.3.2 & 4.1.8.16.(7))", "Verification de stabilite globale (CNB 2020 art. 4.1.3.2 et 4.1.8.16.(7))"),
                CaText.T(lang, "Check", "Verification"),
                CaText.T(lang, "Gravity ULS (1.5H)", "Gravite ELU (1.5H)"),
                CaText.T(lang, "Seismic ULS (1.0E)", "Sismique ELU (1.0E)"),
                CaText.T(lang, "Governing Ratio", "Ratio determinant"),
                CaText.T(lang, "Resistance Factor / Clause", "Facteur / Article"),
                CaText.T(lang, "Status", "Statut"));
            stabilityTable.AddRow(CaText.T(lang, "Sliding", "Glissement"),
                slideFsStatic.ToString("0.00", inv),
                useMoKae ? slideFsSeismic.ToString("0.00", inv) : CaText.NotApplicable(lang),
                governingSlideFs.ToString("0.00", inv),
                "phi_s = 0.80 (Comm. K Table K-1)",
                governingSlideFs <= 1.0 ? CaText.Pass(lang) : CaText.Fail(lang));

            stabilityTable.AddRow(CaText.T(lang, "Overturning", "Renversement"),
                overturnFsStatic.ToString("0.00", inv),
                useMoKae ? overturnFsSeismic.ToString("0.00", inv) : CaText.NotApplicable(lang),
                governingOverturnFs.ToString("0.00", inv),
                "0.9D vs 1.5H / 1.0D vs 1.0E (4.1.3.2)",
                governingOverturnFs <= 1.0 ? CaText.Pass(lang) : CaText.Fail(lang));

            stabilityTable.AddRow(CaText.T(lang, "Bearing ULS", "Portance ELU"),
                bearUtilStatic.ToString("0.00", inv),
                useMoKae ? bearUtilSeismic.ToString("0.00", inv) : CaText.NotApplicable(lang),
                governingBearing.ToString("0.00", inv),
                "phi_b = 0.50; 1.5*qr seismic (4.1.8.16.(3))",
                governingBearing <= 1.0 ? CaText.Pass(lang) : CaText.Fail(lang));

            stabilityTable.AddRow(CaText.T(lang, "Bearing SLS & Eccentricity", "Portance ELS et excentricite"),
                string.Format(inv, "{0:0.0} kPa (e={1:0.00}m)", qMaxSls, eccentricity),
                CaText.NotApplicable(lang),
                bearSls.ToString("0.00", inv),
                string.Format(inv, "q_sls = {0:0} kPa (4.2.4.1.(5))", qSls),
                bearSls <= 1.0 ? CaText.Pass(lang) : CaText.Fail(lang));

            result.AddTable(stabilityTable);

            var structTable = new ResultTable(CaText.T(lang, "Concrete Stem Design & Crack Control (CSA A23.3-19)", "Calcul structural du fut et fissuration (CSA A23.3-19)"),
                CaText.T(lang, "Item", "Element"),
                CaText.T(lang, "Demand", "Sollicitation"),
                CaText.T(lang, "Resistance / Limit", "Resistance / Limite"),
                CaText.T(lang, "Ratio", "Ratio"),
                CaText.T(lang, "Status", "Statut"));

            // Flexure ratio is Mf over the chosen bar's Mr, or 99 when Mr is zero.
            double flexureRatio = stemRebar.MrKnMPerM > 0 ? mStemFactored / stemRebar.MrKnMPerM : 99.0;
            structTable.AddRow(CaText.T(lang, "Stem Flexure (base)", "Flexion du fut (base)"),
                string.Format(inv, "Mf = {0:0.0} kN.m/m", mStemFactored),
                string.Format(inv, "Mr = {0:0.0} kN.m/m ({1})", stemRebar.MrKnMPerM, stemRebar.Callout),
                flexureRatio.ToString("0.00", inv),
                stemRebar.StrengthOk ? CaText.Pass(lang) : CaText.Fail(lang));

            structTable.AddRow(CaText.T(lang, "Stem One-Way Shear (at d)", "Cisaillement unidirectionnel (a d)"),
                string.Format(inv, "Vf = {0:0.0} kN/m", vFactoredShear),
                string.Format(inv, "Vr = {0:0.0} kN/m (beta={1:0.000})", vConcreteResistance, beta),
                vUtil.ToString("0.00", inv),
                vUtil <= 1.0 ? CaText.Pass(lang) : CaText.Fail(lang));

            // Balanced c/d limit 700/(700 + fy). For fy = 400 MPa this is about 0.636.
            double cdLimit = 700.0 / (700.0 + fyMpa);
            structTable.AddRow(CaText.T(lang, "Neutral Axis c/d (Cl. 10.5.2)", "Axe neutre c/d (art. 10.5.2)"),
                stemRebar.CD.ToString("0.000", inv),
                cdLimit.ToString("0.000", inv),
                (stemRebar.CD / cdLimit).ToString("0.00", inv),
                stemRebar.CD <= cdLimit ? CaText.Pass(lang) : CaText.Fail(lang));

            structTable.AddRow(CaText.T(lang, "Crack Control z (Cl. 10.6.1)", "Fissuration z (art. 10.6.1)"),
                string.Format(inv, "{0:0} N/mm", stemRebar.ZValue),
                string.Format(inv, "{0:0} N/mm", stemRebar.ZLimit),
                (stemRebar.ZValue / stemRebar.ZLimit).ToString("0.00", inv),
                stemRebar.CrackOk ? CaText.Pass(lang) : CaText.Fail(lang));

            result.AddTable(structTable);

            // Named outputs for other controls or panels. The fail count is 0 or 1, and the z
            // value and sliding ratio are rounded.
            result.Set("caRetWallPass", pass);
            result.Set("caRetWallZ", Math.Round(stemRebar.ZValue, 0));
            result.Set("caRetWallRebar", stemRebar.Callout);
            result.Set("caRetainingWallFailCount", pass ? 0 : 1);
            result.Set("caRetainingWallSlidingFos", Math.Round(governingSlideFs, 3));
            result.Set("Status", pass ? "pass" : "fail");
            result.Set("lang", fr ? "fr" : "en");

            return result;
        }
        catch (Exception ex)
        {
            // Any exception inside the check becomes a failed result holding the exception
            // message, never a thrown error.
            return ControlResult.Failed(CaText.T(lang, "Retaining wall design error: " + ex.Message, "Erreur de calcul du mur de soutenement : " + ex.Message));
        }
    }

    /// <summary>
    /// Coulomb active coefficient for a vertical wall back with backfill slope β and wall friction
    /// δ. When the square-root argument is not positive it uses zero for that term. A non-positive
    /// denominator falls back to the Rankine level-backfill value (1 − sin φ)/(1 + sin φ).
    /// </summary>
    private static double ComputeCoulombKa(double phiRad, double betaRad, double deltaRad)
    {
        double cosPhi = Math.Cos(phiRad);
        double num = cosPhi * cosPhi;
        double innerTerm = Math.Sin(phiRad + deltaRad) * Math.Sin(phiRad - betaRad);
        double cosDelta = Math.Cos(deltaRad);
        double cosBeta = Math.Cos(betaRad);
        double sqrtTerm = (innerTerm > 0.0 && cosDelta * cosBeta > 0.0) ? Math.Sqrt(innerTerm / (cosDelta * cosBeta)) : 0.0;
        double den = cosDelta * Math.Pow(1.0 + sqrtTerm, 2.0);
        return den > 0.0 ? num / den : (1.0 - Math.Sin(phiRad)) / (1.0 + Math.Sin(phiRad));
    }

    /// <summary>
    /// Mononobe-Okabe seismic coefficient with horizontal acceleration only, so θ = atan(kh).
    /// Angles φ − θ − β and φ − θ are floored at 0.0175 rad, about 1°, and the cosine product at
    /// 0.05, so strong shaking or steep slopes cannot push the root negative or divide by nearly
    /// zero. A zero denominator falls back to Coulomb Ka.
    /// </summary>
    private static double ComputeMononobeOkabeKae(double phiRad, double betaRad, double deltaRad, double kh)
    {
        double theta = Math.Atan(Math.Max(0.0, kh));
        double term1 = phiRad - theta - betaRad;
        if (term1 < 0.0175) term1 = 0.0175;

        double cosPhiTheta = Math.Cos(Math.Max(0.0175, phiRad - theta));
        double num = cosPhiTheta * cosPhiTheta;

        double cosDeltaTheta = Math.Cos(deltaRad + theta);
        double cosTheta = Math.Cos(theta);

        double sinSum = Math.Sin(phiRad + deltaRad) * Math.Sin(term1);
        double cosBeta = Math.Max(0.05, cosDeltaTheta * Math.Cos(betaRad));
        
        double sqrtTerm = sinSum > 0.0 ? Math.Sqrt(sinSum / cosBeta) : 0.0;
        double den = cosTheta * cosDeltaTheta * Math.Pow(1.0 + sqrtTerm, 2.0);

        return den > 0.0 ? num / den : ComputeCoulombKa(phiRad, betaRad, deltaRad);
    }

    /// <summary>
    /// Peak soil pressure in kPa under a rigid footing of width bM per metre. The resultant lies at
    /// M/N from the toe and its eccentricity from the centre decides the distribution. Non-positive
    /// load or width, or an eccentricity of 0.48b or more, returns 9999 so the check fails.
    /// </summary>
    private static double ComputeBearingPressureKpa(double nKnPerM, double mNetAboutToeKnM, double bM)
    {
        if (nKnPerM <= 0.0 || bM <= 0.0)
        {
            return 9999.0;
        }

        double xBar = mNetAboutToeKnM / nKnPerM;
        double xBarSigned = (0.5 * bM) - xBar;
        double absE = Math.Abs(xBarSigned);
        if (absE >= 0.48 * bM)
        {
            return 9999.0;
        }

        // Inside the middle third the pressure is trapezoidal. Example: N = 100, b = 2, e = 0.2
        // gives 50 × (1 + 0.6) = 80 kPa.
        if (absE <= bM / 6.0)
        {
            return (nKnPerM / bM) * (1.0 + ((6.0 * absE) / bM));
        }

        // Outside the middle third only a triangle of length 3(b/2 − e) bears, so the peak is 2N
        // divided by that length. Example: N = 100, b = 2, e = 0.5 gives 1.5 m and 133.3 kPa.
        double bEffective = 3.0 * ((0.5 * bM) - absE);
        return bEffective > 0.05 ? (2.0 * nKnPerM) / bEffective : 9999.0;
    }

    /// <summary>
    /// Tries every listed bar size at every spacing from widest to tightest. For each it derives
    /// cover, effective depth, rectangular stress-block moment resistance, c/d and crack parameter
    /// z. Among choices that pass strength, crack and spacing it keeps the one with the least steel
    /// per metre, and on ties the first one found.
    /// </summary>
    private static RebarChoice SelectStemRebar(double mfKnMPerM, double tStemMm, double fcMpa, double fyMpa, CaCoverMemberType coverMemberType, CaExposureClass coverExposure, double zLimit, string lang)
    {
        var inv = CultureInfo.InvariantCulture;
        // Stress-block factors fall with concrete strength and have a floor of 0.67. For f'c = 32
        // they are α1 = 0.802 and β1 = 0.89.
        double alpha1 = Math.Max(0.67, 0.85 - 0.0015 * fcMpa);
        double beta1 = Math.Max(0.67, 0.97 - 0.0025 * fcMpa);
        const double dStemWidth = 1000.0;  // 1m strip
        double fsStress = 0.6 * fyMpa;     // CSA A23.3-19 Cl. 10.6.1
        double cdLimitBalanced = 700.0 / (700.0 + fyMpa);
        // Minimum steel in mm² per metre: a 350 mm stem needs 0.002 × 1000 × 350 = 700 mm²/m.
        double alphaMin = 0.002 * dStemWidth * tStemMm;  // minimum reinforcement: 0.2% of gross area

        var barSelection = new[] { CaRebar.Bar10M, CaRebar.Bar15M, CaRebar.Bar20M, CaRebar.Bar25M, CaRebar.Bar30M };
        int[] spacingCandidates = { 300, 250, 200, 175, 150, 125, 100 };

        RebarChoice governed = null;    // strictly passing choice with lowest steel area
        RebarChoice fallback = null;    // last evaluated candidate (used for diagnostic messages if no solution found)

        for (int barIndex = 0; barIndex < barSelection.Length; barIndex++)
        {
            var bar = barSelection[barIndex];
            double coverMm = CaConcrete.ClearCoverMm(coverMemberType, coverExposure, bar.NominalDiameterMm, 20.0);
            double dMm = tStemMm - coverMm - (0.5 * bar.NominalDiameterMm);
            // Sizes that leave 50 mm or less of effective depth are skipped and are never stored
            // as the fallback.
            if (dMm <= 50.0) continue;
            // Cover used for the crack parameter is capped at 50 mm before the half bar diameter
            // is added.
            double dCalc = Math.Min(coverMm, 50.0) + 0.5 * bar.NominalDiameterMm;
            for (int si = 0; si < spacingCandidates.Length; si++)
            {
                int usedSpacing = spacingCandidates[si];
                // Clear gap between bars is spacing minus bar diameter, compared with the minimum
                // clear spacing for this size.
                bool spacingOk = (usedSpacing - bar.NominalDiameterMm) >= CaConcrete.MinClearBarSpacingMm(bar.NominalDiameterMm, 20.0);
                // Example: a bar of 200 mm² at 250 mm gives 200 × 4 = 800 mm²/m.
                double withAsPerM = bar.AreaMm2 * (1000.0 / usedSpacing);
                // Stress-block depth uses 0.85 on steel and 0.65 on concrete over a 1000 mm width.
                // Mr then uses the lever arm d − a/2, with /1e6 converting N·mm to kN·m.
                double aMm = (0.85 * withAsPerM * fyMpa) / (alpha1 * 0.65 * fcMpa * dStemWidth);
                double cWithMm = aMm / beta1;
                double cdWith = cWithMm / dMm;
                double withMrKnMPerM = (0.85 * withAsPerM * fyMpa * (dMm - (aMm / 2.0))) / 1000000.0;
                // CSA A23.3-19 Cl. 10.6.1
                double k1 = (2.0 * dCalc) * usedSpacing;
                // z = fs·(dc·A)^(1/3) with effective tension area A = 2·dc·s. Example: fy = 400
                // gives fs = 240; dc = 50 and s = 200 give A = 20000 and z = 240 × 100 = 24000
                // N/mm.
                double zStem = fsStress * Math.Pow(((dCalc) * k1), 1.0 / 3.0);
                bool strengthOk = (withAsPerM >= alphaMin - 1E-6) && (withMrKnMPerM >= mfKnMPerM - 1E-6) && (cdWith <= cdLimitBalanced);
                bool crackOk = zStem <= zLimit + 1E-6;

                var choice = new RebarChoice
                {
                    Bar = bar, SpacingMm = usedSpacing, AsProvMm2PerM = withAsPerM, CoverMm = coverMm, Dmm = dMm,
                    MrKnMPerM = withMrKnMPerM, CD = cdWith, ZValue = zStem, ZLimit = zLimit,
                    StrengthOk = strengthOk, CrackOk = crackOk, SpacingOk = spacingOk,
                    Callout = string.Format(inv, "{0} @ {1} {2}", bar.Designation, usedSpacing, CaText.Cc(lang))
                };

                // Overwritten on every candidate, so without a compliant choice the caller
                // receives the largest bar at the tightest spacing that had enough depth.
                fallback = choice;

                // A fully compliant solution must meet strength, crack and spacing limits
                if (strengthOk && crackOk && spacingOk && (governed == null || withAsPerM < governed.AsProvMm2PerM))
                    governed = choice;
            }
        }
        // Prefer a compliant solution; otherwise return the last evaluated candidate for diagnostics.
        return governed ?? fallback;
    }

    /// <summary>
    /// Keyword order matters: "Earth" is checked first and forces cast-against-earth with F_S, then
    /// "C_A", then a text of "N" alone or starting with "N ". Anything else keeps wall cover with
    /// F_S.
    /// </summary>
    private static void ParseCoverOptions(string text, out CaCoverMemberType memberType, out CaExposureClass exposure)
    {
        memberType = CaCoverMemberType.SlabOrWall;
        exposure = CaExposureClass.F_S;

        if (string.IsNullOrWhiteSpace(text)) return;

        if (text.IndexOf("Earth", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            memberType = CaCoverMemberType.CastAgainstEarth;
            exposure = CaExposureClass.F_S;
        }
        else if (text.IndexOf("C_A", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            exposure = CaExposureClass.C_A;
        }
        else if (text.StartsWith("N ", StringComparison.OrdinalIgnoreCase) || string.Equals(text.Trim(), "N", StringComparison.OrdinalIgnoreCase))
        {
            exposure = CaExposureClass.N;
        }
    }

    /// <summary>
    /// Matching is by substring on the trimmed upper-case text in the order SC1, SC2, SC4. Blank or
    /// unmatched text, including SC3, yields SC3.
    /// </summary>
    private static CaSeismicCategory ParseSeismicCategory(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return CaSeismicCategory.SC3;
        string s = text.Trim().ToUpperInvariant();
        if (s.Contains("SC1")) return CaSeismicCategory.SC1;
        if (s.Contains("SC2")) return CaSeismicCategory.SC2;
        if (s.Contains("SC4")) return CaSeismicCategory.SC4;
        return CaSeismicCategory.SC3;
    }

    /// <summary>
    /// Takes the control's own lang setting, then the panel input, then "en", and reduces the
    /// result to exactly "fr" or "en".
    /// </summary>
    private static string ResolveLang(ControlContext ctx)
    {
        string l = ctx.GetText("lang", "");
        if (string.IsNullOrWhiteSpace(l)) l = ctx.InputText("lang", "en");
        return CaText.IsFrench(l) ? "fr" : "en";
    }

    /// <summary>
    /// Holds one candidate from SelectStemRebar: bar, spacing, steel per metre, cover and effective
    /// depth in mm, Mr in kN·m/m, c/d, crack z and its limit, the three pass flags and the display
    /// callout.
    /// </summary>
    private sealed class RebarChoice
    {
        public CaRebarSpec Bar;
        public int SpacingMm;
        public double AsProvMm2PerM;
        public double CoverMm;
        public double Dmm;
        public double MrKnMPerM;
        public double CD;
        public double ZValue;
        public double ZLimit;
        public bool StrengthOk;
        public bool CrackOk;
        public bool SpacingOk;
        public string Callout;
    }
}
