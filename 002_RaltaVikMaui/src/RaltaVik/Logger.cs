/*
 * Stamps each message with the local time to the millisecond, writes it to the debug output and
 * raises Added with the same line. Every overload builds its text and passes it to AddLog(string,
 * bool).
 */
using System;
using System.Diagnostics;

namespace RaltaVik;

public static class Logger
{
    public static event EventHandler<string> Added;

    public static void AddLog(string message, bool flush = false)
    {
        string line = $"{DateTime.Now:HH:mm:ss.fff} {message}";
        Debug.WriteLine(line);
        // Subscribers get a null sender and exactly the text written to the debug output.
        Added?.Invoke(null, line);
    }

    /// <summary>
    /// A null sender still logs a line that holds only the time stamp.
    /// </summary>
    public static void AddLog(object sender) => AddLog(sender?.GetType().Name ?? string.Empty);

    /// <summary>
    /// A sender puts its type name in front, so a message from a Scanner object reads "Scanner:
    /// message".
    /// </summary>
    public static void AddLog(object sender, string message, bool flush = false) => AddLog(sender == null ? message : $"{sender.GetType().Name}: {message}", flush);

    public static void AddLog(object sender, Exception ex, bool flush = false) => AddLog(sender, ex?.ToString(), flush);

    public static void AddLog(Exception ex, bool flush = false) => AddLog(ex?.ToString(), flush);

    public static void AddLog(string message, Exception ex, bool flush = false) => AddLog($"{message} {ex}", flush);

    public static void Log(Exception ex) => AddLog(ex, true);

    public static void External(string source, Exception ex) => AddLog($"{source}: {ex}", true);

    public static void DeviceLayer(string message, bool flush = false) => AddLog($"DeviceLayer: {message}", flush);
}
