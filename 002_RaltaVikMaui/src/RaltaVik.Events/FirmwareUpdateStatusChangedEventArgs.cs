/*
 * Event data for firmware update progress and whether the update has finished.
 */
using System;

namespace RaltaVik.Events;

public class FirmwareUpdateStatusChangedEventArgs : EventArgs
{
    public bool Finished;
    public double Progress;

    public FirmwareUpdateStatusChangedEventArgs(bool finished, double progress)
    {
        Finished = finished;
        Progress = progress;
    }

    /// <summary>
    /// Rounds to a whole number: 42.6 gives "43 %".
    /// </summary>
    public override string ToString() => $"{Progress:0} %";
}
