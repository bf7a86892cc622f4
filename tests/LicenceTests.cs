/*
 * Checks the licence steps: a fresh install starts the trial and passes, an install more than
 * thirty days old fails validation with an expiry error unless the evaluation-extension key is
 * set, and a key of the wrong shape is refused with a key error.
 */
using System;
using Xunit;
using static MicroBlog.Tests.TestHost;

namespace MicroBlog.Tests
{
    public class LicenceTests
    {
        private static Board NewBoard() { return new Board(Request(NewSite("alice"), "alice")); }

        [Fact]
        public void FreshInstallStartsTheTrialAndPasses()
        {
            Board board = NewBoard();
            Assert.True(board.InitLicence());
            Assert.True(board.ValidateLicence());
            Assert.True(DateTime.Now - board.InstallDate < TimeSpan.FromMinutes(1));
        }

        [Fact]
        public void TrialEndsAfterThirtyDaysUnlessExtended()
        {
            Board expired = NewBoard();
            // Thirty-one days back is one day past the trial.
            expired.InstallDate = DateTime.Now.AddDays(-31);
            Assert.True(expired.InitLicence());
            Assert.False(expired.ValidateLicence());
            Assert.Contains("30 day Evaluation period has expired!", expired.Error);

            Board extended = NewBoard();
            extended.InstallDate = DateTime.Now.AddDays(-31);
            extended.LicenseKey = "ExtendEvaluationPeriod30";
            Assert.True(extended.ValidateLicence());
        }

        [Fact]
        public void MalformedKeyIsRefused()
        {
            Board board = NewBoard();
            board.LicenseKey = "CWMP-2-one-two-three-four";
            Assert.False(board.ValidateLicence());
            Assert.Contains("License Key Error", board.Error);
        }
    }
}
