/*
 * Checks DaliCalc's level-to-percent curve at both ends, at half brightness and on a round trip,
 * and checks that percents outside the range are clamped.
 */
using Ud700Dali;
using Xunit;

public class DaliCalcTests
{
	[Fact]
	public void LevelCurveRunsBothWaysAndClamps()
	{
		Assert.Equal(0, DaliCalc.DaliToPercent(0));
		Assert.Equal(0.1, DaliCalc.DaliToPercent(1), 6);
		Assert.Equal(100.0, DaliCalc.DaliToPercent(254), 6);

		Assert.Equal(254, DaliCalc.PercentToDali(100));
		// Half brightness maps to level 228 rather than 127, so the curve is not linear.
		Assert.Equal(228, DaliCalc.PercentToDali(50));
		Assert.Equal(228, DaliCalc.PercentToDali(DaliCalc.DaliToPercent(228)));

		// Below 0.1 % is off; above 100 % clamps to the top level.
		Assert.Equal(0, DaliCalc.PercentToDali(0.09));
		Assert.Equal(254, DaliCalc.PercentToDali(255));
	}
}
