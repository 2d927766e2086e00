/*
 * Exercises the license trial gate and the binding of the host application. The theory saves a
 * license state with a first run some days back and a last run either an hour ago or a day ahead,
 * starts a session, then checks that features are allowed exactly when expected, that a denial
 * carries a reason, and whether a clock rollback was recorded. The state file is held by KeptFile
 * together with LicensePolicy.InvalidateFeatureGateCache. The fact binds an application, checks
 * that it is kept and is not WPS, checks that a plain object is refused, and then resets the
 * runtime.
 */
using System;
using EVNERIA.Services;
using Xunit;

namespace EVNERIA.Tests.Shell
{
    /// <summary>
    /// xUnit runs tests in the same collection one at a time, which these need because they share
    /// the license state file and static host state.
    /// </summary>
    [Collection("Shell")]
    public class TrialGateTests
    {
        [Theory]
        [InlineData(2, false, true)]   // inside the seven-day trial
        [InlineData(8, false, false)]  // after it
        [InlineData(2, true, false)]   // the clock went back more than 12 hours since the last run
        public void CanUseFeatures_InsideTheTrialOnlyAndNotAfterAClockRollback(int daysSinceFirstRun, bool lastRunAhead, bool allowed)
        {
            using (new KeptFile(LicenseStateStore.GetFilePath(), LicensePolicy.InvalidateFeatureGateCache))
            {
                var now = DateTime.UtcNow;
                LicenseStateStore.Save(new LicenseStateData
                {
                    FirstRunUtc = now.AddDays(-daysSinceFirstRun),
                    LastRunUtc = lastRunAhead ? now.AddDays(1) : now.AddHours(-1),
                    TrialDays = 7,
                });
                // The session has to start after Save so that it reads the state just written.
                LicensePolicy.OnSessionStart();

                Assert.Equal(allowed, LicensePolicy.CanUseFeatures(out string deny));
                // A reason is given exactly when features are denied.
                Assert.Equal(allowed, deny == null);
                Assert.Equal(lastRunAhead, LicenseStateStore.Load().ClockRollbackSuspected);
            }
        }

        [Fact]
        public void BindApplication_TakesThePowerPointStandInAndRefusesAnotherHostObject()
        {
            try
            {
                var app = TestSlide.NewApp();
                Assert.Same(app, OfficeHostRuntime.BindApplication(app));
                Assert.Same(app, OfficeHostRuntime.Application);
                Assert.False(OfficeHostRuntime.IsWps);
                Assert.Throws<InvalidCastException>(() => OfficeHostRuntime.BindApplication(new object()));
            }
            finally
            {
                // Reset runs in finally so the static binding does not carry into other tests,
                // even after a failed assertion.
                OfficeHostRuntime.Reset();
            }
        }
    }
}
