/*
 * Checks that a fresh world reports Spring, day 1 through the season info command.
 */
using Xunit;

namespace ValheimSeasons.Tests
{
    public class StartTests
    {
        [Fact]
        public void SeasonInfoReportsSpringOnDayOne()
        {
            TestHost.NewWorld();
            string info = TestHost.Type("season info");
            Assert.Contains("Spring, day 1", info);
        }
    }
}
