/*
 * Event data holding one public, writable message string, assigned by the constructor.
 */
using System;

namespace RaltaVik.Events;

public class ResponseReceivedEventArgs : EventArgs
{
    public string Message = string.Empty;

    public ResponseReceivedEventArgs(string message)
    {
        Message = message;
    }
}
