using LanneVia;
using Xunit;

namespace RaltaVik.Tests;

public class MeTests
{
    [Fact]
    public void LoginAnswerGivesTheUserWithItsUnitsUnderEitherName()
    {
        // Each unit field uses a different spelling. The asserts show that "mm" reads as
        // Millimetres and "imperial" reads as Inches.
        var me = Me.FromLoginJson(@"{""data"":{""login"":{""id"":3,""name"":""Ann"",""email"":""ann@shop.test"",""groupId"":7,""role"":""staff"",
            ""treadDepthUnits"":""mm"",""distanceUnits"":""miles"",""speedUnits"":""Miles"",""mileageUnits"":""imperial"",""state"":""active"",""status"":true}}}");

        Assert.Equal("ann@shop.test", me.Email);
        Assert.Equal(7, me.GroupId);
        Assert.Equal(MeasurementUnits.Millimetres, me.TreadDepthUnits);
        Assert.Equal(MeasurementUnits.Inches, me.MileageUnits);
    }
}
