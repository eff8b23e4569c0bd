using System;
using System.Linq;
using BraroVel.App.Services;
using Xunit;

namespace BraroVel.Tests
{
    public class LicenseTests
    {
        // The licence server stand-in refuses (401): registration fails, nothing is stored, a licence kept
        // from before comes back unauthorized, and with no licence the plan gate stays shut.
        [Fact]
        public void RegistrationMeetsTheRefusingServerAndTheProgramStaysLocked()
        {
            App.Init();
            var url = App.FreeUrl();
            var server = new BraroVelServer.Server(url).Start();
            try
            {
                AppServices.Connect(url);
                AppServices.CurrentLicense = null;
                LicenseStore.Clear();
                var reg = AppServices.License.RegisterAsync(new RegistrationRequest
                {
                    InstallId = AppPaths.InstallId, DeviceId = DeviceId.Value, FullName = "مهندس آزمون", Phone = "09120000000",
                }).Result;
                Assert.False(reg.Ok);
                Assert.False(reg.Offline);
                Assert.False(reg.Banned);
                Assert.Equal("unauthorized", reg.ErrorCode);
                Assert.Null(reg.License);
                Assert.Null(LicenseStore.Load());

                var kept = AppServices.License.RefreshAsync(new LicenseInfo { InstallId = AppPaths.InstallId, LicenseKey = "EPL-KEPT" }).Result;
                Assert.True(kept.Unauthorized);
                Assert.Null(kept.License);

                var gate = PlanGate.CheckAsync("chain", null, "modeling", null, "run1", "chain1", false).Result;
                Assert.False(gate.Allowed);
            }
            finally { server.Stop(); }
        }

        // No server answering is "offline", not a refusal: the licence in hand is kept as it is.
        [Fact]
        public void AnUnreachableServerKeepsTheLicenceInHand()
        {
            App.Init();
            AppServices.Connect(App.FreeUrl());
            var held = new LicenseInfo { InstallId = AppPaths.InstallId, LicenseKey = "EPL-HELD", Plan = "free" };
            var r = AppServices.License.RefreshAsync(held).Result;
            Assert.True(r.Ok);
            Assert.True(r.Offline);
            Assert.Same(held, r.License);
        }
    }

    public class PlanGateTests
    {
        static LicenseInfo Use(LicenseInfo l)
        {
            App.Init();
            EpServer.Configure("");   // no server: runs wait for a later sync
            AppServices.CurrentLicense = l;
            return l;
        }

        static GateResult Check(string kind, string chainRun, bool fast = false)
        {
            return PlanGate.CheckAsync(kind, "site", "modeling", null, Guid.NewGuid().ToString("N"), chainRun, fast).Result;
        }

        // The trial's 7 days count from the first run; once they are over, runs and Delta are refused as "trial ended".
        [Fact]
        public void TrialStartsAtTheFirstRunAndEndsAfterItsDays()
        {
            var l = Use(new LicenseInfo { InstallId = AppPaths.InstallId, TrialDays = 7 });
            Assert.True(Check("chain", "t1").Allowed);
            Assert.Equal(7, (l.TrialEndsUtc.Value - l.TrialStartUtc.Value).TotalDays, 6);
            Assert.Equal(7, PlanGate.TrialDaysLeft(l));

            l.TrialStartUtc = DateTime.UtcNow.AddDays(-8);
            l.TrialEndsUtc = DateTime.UtcNow.AddDays(-1);
            var gate = Check("chain", "t2");
            Assert.False(gate.Allowed);
            Assert.True(gate.TrialEnded);
            Assert.True(PlanGate.CheckOptimizeAsync("site", "n").Result.TrialEnded);
        }

        // Free plan, 1 unit: a chain costs 1, so the first chain uses it all and the next is refused as
        // "quota ended"; a single control stays open. Resuming the counted chain costs nothing again.
        [Fact]
        public void FreeQuotaIsSpentByRunsAndThenClosesChainsButNotControls()
        {
            var l = Use(new LicenseInfo { InstallId = AppPaths.InstallId, Plan = "free", QuotaLimit = 1, CostChain = 1, CostPack = 0.3, CostControl = 0.1, OfflineUnits = 2, LocalUtcAtSync = DateTime.UtcNow });
            var chain = Guid.NewGuid().ToString("N");
            Assert.True(Check("chain", chain).Allowed);
            PlanGate.Completed("chain", "site", "modeling", null, "r", chain);
            PlanGate.Completed("chain", "site", "analysis", null, "r", chain);
            Assert.Equal(1, l.QuotaUsed);
            Assert.True(Check("chain", chain).Allowed);

            var next = Check("chain", Guid.NewGuid().ToString("N"));
            Assert.False(next.Allowed);
            Assert.True(next.QuotaEnded);
            Assert.True(Check("control", null).Allowed);
        }

        // Quick start runs Delta: the free plan is refused it (with quota left), an active trial is not.
        [Fact]
        public void QuickStartIsRefusedOnTheFreePlan()
        {
            Use(new LicenseInfo { InstallId = AppPaths.InstallId, Plan = "free", QuotaLimit = 5, CostChain = 1, OfflineUnits = 2, LocalUtcAtSync = DateTime.UtcNow });
            var fast = Check("chain", Guid.NewGuid().ToString("N"), true);
            Assert.False(fast.Allowed);
            Assert.True(fast.FastBlocked);
            Assert.True(Check("chain", Guid.NewGuid().ToString("N")).Allowed);

            Use(new LicenseInfo { InstallId = AppPaths.InstallId, TrialDays = 7 });
            Assert.True(Check("chain", "t3", true).Allowed);
        }

        // A blank BraroVelServerUrl keeps LocalLicenseClient, whose Free licence has every cost 0: no server
        // issued it, so chains, packs and Delta stay shut and only single controls run.
        [Fact]
        public void LocalLicenceRunsSingleControlsOnly()
        {
            var reg = new LocalLicenseClient().RegisterAsync(new RegistrationRequest { InstallId = AppPaths.InstallId, FullName = "مهندس آزمون", Phone = "09120000000" }).Result;
            Use(reg.License);
            Assert.False(Check("chain", Guid.NewGuid().ToString("N")).Allowed);
            Assert.False(Check("pack", null).Allowed);
            Assert.False(PlanGate.CheckOptimizeAsync("site", "n").Result.Allowed);
            Assert.True(Check("control", null).Allowed);
        }

        // The basic plan has no quick start and no Delta; the ordinary start is open.
        [Fact]
        public void BasicPlanRefusesQuickStartAndDelta()
        {
            Use(new LicenseInfo { InstallId = AppPaths.InstallId, Plan = "basic", PlanSet = 3, TierUntilUtc = DateTime.UtcNow.AddDays(30), ProOfflineDays = 7, LocalUtcAtSync = DateTime.UtcNow });
            var fast = Check("chain", "b1", true);
            Assert.False(fast.Allowed);
            Assert.True(fast.FastBlocked);
            Assert.True(Check("chain", "b1").Allowed);
            Assert.False(PlanGate.CheckOptimizeAsync("site", "n").Result.Allowed);
        }
    }
}
