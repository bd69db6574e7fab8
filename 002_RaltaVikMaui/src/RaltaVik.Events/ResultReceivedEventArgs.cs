/*
 * Event data carrying one message; a null argument leaves it null.
 */
using System;

namespace RaltaVik.Events;

public class ResultReceivedEventArgs : EventArgs
{
    public string Message = string.Empty;

    public ResultReceivedEventArgs(string message)
    {
        Message = message;
    }
}
