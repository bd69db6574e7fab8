/*
 * Event data carrying one integer battery level.
 */
using System;

namespace RaltaVik.Events;

public class BatteryReceivedEventArgs : EventArgs
{
    public int Level;

    public BatteryReceivedEventArgs(int level)
    {
        Level = level;
    }
}
