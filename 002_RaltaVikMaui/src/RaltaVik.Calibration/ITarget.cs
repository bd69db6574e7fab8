/*
 * A contract that judges a span of float data, true when it passes.
 */
using System;

namespace RaltaVik.Calibration;

public interface ITarget
{
    bool CheckResult(Span<float> data);
}
