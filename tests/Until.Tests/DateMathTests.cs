using Until.Models;
using Xunit;

namespace Until.Tests;

public class DateMathTests
{
    [Fact]
    public void YearlyClampsTwentyNinthOfFebruaryInCommonYears()
    {
        var e = new CountEvent { Date = new DateTime(2024, 2, 29), Repeat = Repeat.Yearly };
        Assert.Equal(new DateTime(2025, 2, 28), DateMath.CurrentOrNext(e, new DateTime(2024, 6, 1)));
    }
}
