using RaceDirector.Classes.LedEffects;
using Xunit;

namespace RaceDirector.Tests.LedEffects
{
    public class LapTimerTextTests
    {
        // The lap timer shows the running lap as m:ss.ff (ss.ff under a minute) and, after a lap, its delta signed.
        [Fact]
        public void LapTimesReadAsMinutesAndDeltasCarryTheirSign()
        {
            Assert.Equal("1:23.14", LapTimerText.Format(new LapTimerDisplay(LapTimerDisplayKind.Timer, 83.14)));
            Assert.Equal("9.50", LapTimerText.FormatTime(9.5));
            // 59.999 rounds to 60.00 and carries into the minute: 1:00.00, not 0:60.00.
            Assert.Equal("1:00.00", LapTimerText.FormatTime(59.999));
            Assert.Equal("-1.24", LapTimerText.Format(new LapTimerDisplay(LapTimerDisplayKind.Delta, -1.24)));
            // A positive delta gets an explicit plus sign.
            Assert.Equal("+0.50", LapTimerText.Format(new LapTimerDisplay(LapTimerDisplayKind.Delta, 0.5)));
        }
    }
}
