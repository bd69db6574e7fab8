/*
 * Event data telling whether the connection is now up.
 */
using System;

namespace RaltaVik.Events;

public class StatusChangedEventArgs : EventArgs
{
    public bool Connected;

    public StatusChangedEventArgs(bool connected)
    {
        Connected = connected;
    }
}
