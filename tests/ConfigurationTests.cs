using Xunit;

namespace Obrotro.Authentication.VirtualSmartcard.Agent.Tests
{
    public class ConfigurationTests : PolicyTest
    {
        [Theory]
        [InlineData(null, null, 5, 10)]
        [InlineData(20, null, 20, 20)]
        [InlineData(null, 3, 3, 3)]
        [InlineData(0, 80, 5, 50)]
        public void SyncIntervalTakesDefaultsCapsAndLetsAnExplicitMinimumWin(int? rawMin, int? rawMax, int expectedMin, int expectedMax)
        {
            SetPolicy(Configuration.VirtualSmartcardMinSyncIntervalMinutes, rawMin);
            SetPolicy(Configuration.VirtualSmartcardMaxSyncIntervalMinutes, rawMax);

            Configuration.GetSyncIntervalMinutes(out var min, out var max);

            Assert.Equal(expectedMin, min);
            Assert.Equal(expectedMax, max);
        }

        [Theory]
        [InlineData("perSession", Configuration.ConsentScope.PerSession)]
        [InlineData("0", Configuration.ConsentScope.NoConsentRequired)]
        [InlineData("always", Configuration.ConsentScope.PerProcess)]
        public void ConsentScopeParsesIgnoringCaseAndNumbersAndFallsBackToPerProcess(string raw, Configuration.ConsentScope expected)
        {
            SetPolicy(Configuration.VirtualSmartcardConsentScope, raw);

            Assert.Equal(expected, Configuration.ReadConsentScope());
        }

        [Theory]
        [InlineData(null, -1)]
        [InlineData("soon", 0)]
        public void ConsentTimeoutIsEndlessWhenMissingAndZeroWhenUnparsable(string raw, int expected)
        {
            SetPolicy(Configuration.VirtualSmartcardConsentTimeout, raw);

            Assert.Equal(expected, Configuration.ReadConsentTimeoutSeconds());
        }

        [Theory]
        [InlineData(1, true)]
        [InlineData("1", false)]
        public void EnabledIsReadAsDword(object raw, bool expected)
        {
            SetPolicy(Configuration.VirtualSmartcardEnabled, raw);

            Assert.Equal(expected, Configuration.IsVirtualSmartcardEnabled());
        }
    }
}
