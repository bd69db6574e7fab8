/*
 * A step height paired with the largest error allowed for it.
 */
namespace RaltaVik.Calibration;

public class ExpectedStep
{
    public decimal Height;
    public decimal MaxError;

    public ExpectedStep(decimal height, decimal maxError)
    {
        Height = height;
        MaxError = maxError;
    }
}
