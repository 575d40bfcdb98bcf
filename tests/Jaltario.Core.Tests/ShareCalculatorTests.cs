/*
 * Tests ShareCalculator directly, without a database. It covers the inputs an enrolment may not
 * hold, half-up rounding, and the one-unit limits of the share and refund rules.
 */
using Jaltario.Core.Accounting;
using Jaltario.Core.Domain;

namespace Jaltario.Core.Tests;

public class ShareCalculatorTests
{
    [Theory]
    [InlineData(-1, 0, 40, CostBearer.Proportional)]
    [InlineData(1000, -1, 40, CostBearer.Proportional)]
    [InlineData(1000, 1001, 40, CostBearer.Proportional)]
    [InlineData(1000, 0, 100.5, CostBearer.Proportional)]
    [InlineData(100000, 70000, 40, CostBearer.Institute)]
    [InlineData(100000, 40001, 40, CostBearer.Teacher)]
    public void EntitlementRefusesWhatNoEnrolmentMayHold(long price, long discount, double percent, CostBearer bearer)
        => Assert.Throws<AccountingException>(() => ShareCalculator.TeacherEntitlement(price, discount, (decimal)percent, bearer));

    [Fact]
    public void RoundingIsHalfUpAndTheShareRulesKeepTheirBounds()
    {
        // 10/3 rounds down to 3, 10/4 = 2.5 rounds up to 3, and 5/3 rounds up to 2.
        Assert.Equal((3L, 3L, 2L), (ShareCalculator.MulDivRound(10, 1, 3), ShareCalculator.MulDivRound(10, 1, 4), ShareCalculator.MulDivRound(5, 1, 3)));
        Assert.Equal(13L, ShareCalculator.Percent(25, 50));
        Assert.Equal(0, ShareCalculator.ShareAtRate(1000, 0, 500));
        Assert.Equal(8000, ShareCalculator.ShareOfPayment(40000, 100000, 30000, 12000, 20000));
        // Each refused call is one unit over its limit: 10001 where 100000 less 90000 leaves
        // 10000, and 60001 against 60000.
        Assert.Throws<AccountingException>(() => ShareCalculator.ShareOfPayment(40000, 100000, 90000, 36000, 10001));
        Assert.Throws<AccountingException>(() => ShareCalculator.TeacherPortionOfRefund(60001, 60000, 24000, CostBearer.Teacher));
        Assert.Equal(0, ShareCalculator.TeacherPortionOfRefund(0, 0, 0, CostBearer.Proportional));
    }
}
