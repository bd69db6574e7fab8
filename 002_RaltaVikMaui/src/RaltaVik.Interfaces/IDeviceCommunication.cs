/*
 * Describes a byte-stream link to a device: connect by IP with retries, read and write buffers,
 * poll for waiting data and set a read timeout. StatusChanged tells listeners when the connection
 * goes up or down.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using RaltaVik.Events;

namespace RaltaVik.Interfaces;

public interface IDeviceCommunication
{
    event EventHandler<StatusChangedEventArgs> StatusChanged;

    bool Connected { get; }
    bool IsAdaptorAvailable { get; }

    Task Connect(string ip, int retry = 5, CancellationToken? cancellationToken = null);
    void Disconnect();
    void Write(byte[] buffer, int offset, int size);
    int Read(byte[] buffer, int offset, int size);
    int ReadCurrent(byte[] buffer, int offset, int size);
    bool DataAvailable();
    int DataAvailableCount();
    void ReadTimeout(int timeout);
    void ResetTx();
}
