/*
 * Links the app to a handheld over Bluetooth LE and turns the GATT callbacks into a blocking byte
 * stream. Connect looks the device up among paired devices first and by scan second. Open then
 * runs the GATT setup as a chain of Step calls, each one finished by its matching callback through
 * the shared step field, so only one operation may be pending at a time. Write cuts data into
 * MTU-sized packets and waits on writeDone for each one. Notifications land in the received list,
 * which Read and ReadCurrent drain under the same lock that Received pulses, and a link dropped
 * from the device side clears the state and raises StatusChanged(false).
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Android.Bluetooth;
using Android.Bluetooth.LE;
using Android.Content;
using RaltaVik.Events;
using RaltaVik.Interfaces;

namespace RaltaVik
{
    /// <summary>
    /// Link to a Bluetooth handheld (its BGX220 module) over the phone's Bluetooth LE. The handheld's byte stream runs
    /// through the module's Xpress streaming service: written to its RX characteristic, notified from its TX one.
    /// Connect takes the handheld's Bluetooth name (e.g. TR112345).
    /// </summary>
    public class BleDeviceCommunication : BluetoothGattCallback, IDeviceCommunication
    {
        private static readonly Java.Util.UUID StreamService = Java.Util.UUID.FromString("331a36f5-2459-45ea-9d95-6142f0c4b307");
        private static readonly Java.Util.UUID StreamRx = Java.Util.UUID.FromString("a9da6040-0823-4995-94ec-9ce41ca28833");
        private static readonly Java.Util.UUID StreamTx = Java.Util.UUID.FromString("a73e9a10-628f-4494-a099-12efaf72258f");
        /// <summary>
        /// Standard Client Characteristic Configuration descriptor; writing the enable value to it
        /// makes the module send TX notifications.
        /// </summary>
        private static readonly Java.Util.UUID ClientConfiguration = Java.Util.UUID.FromString("00002902-0000-1000-8000-00805f9b34fb");
        /// <summary>
        /// Requested once per connection; OnMtuChanged takes the 3-byte ATT header off the granted
        /// MTU, so 247 gives 244 bytes per packet.
        /// </summary>
        private const int RequestedMtu = 247;
        /// <summary>
        /// Also bounds the name scan, each GATT step and the wait for each written packet.
        /// </summary>
        private const int StepTimeout = 30000; // long enough to type the PIN when Android asks to pair

        public event EventHandler<StatusChangedEventArgs> StatusChanged;

        private BluetoothGatt gatt;
        private BluetoothGattCharacteristic rx;
        /// <summary>
        /// Completion source of the GATT operation in flight; every callback completes whatever is
        /// stored here, which is why Open runs its steps strictly one after another.
        /// </summary>
        private TaskCompletionSource<bool> step;
        /// <summary>
        /// Bytes notified by the handheld but not yet read; also the monitor that Read waits on and
        /// Received pulses.
        /// </summary>
        private readonly List<byte> received = new List<byte>();
        /// <summary>
        /// Set once per packet by OnCharacteristicWrite, and by a disconnect so a blocked Write
        /// wakes; being auto-reset, each signal releases one wait.
        /// </summary>
        private readonly AutoResetEvent writeDone = new AutoResetEvent(false);
        private readonly object writeLock = new object();
        /// <summary>
        /// The 23-byte default MTU less the 3-byte header, until OnMtuChanged replaces it.
        /// </summary>
        private int payloadSize = 20;
        /// <summary>
        /// Milliseconds Read waits when nothing is buffered; changed through ReadTimeout.
        /// </summary>
        private int readTimeout = 10000;
        /// <summary>
        /// Set only after Open has finished every step; Close and a remote disconnect clear it.
        /// </summary>
        private bool connected = false;

        /// <summary>
        /// Looked up on each use; null when the system gives no Bluetooth manager.
        /// </summary>
        private static BluetoothAdapter Adapter =>
            (Android.App.Application.Context.GetSystemService(Context.BluetoothService) as BluetoothManager)?.Adapter;

        public bool IsAdaptorAvailable => Adapter?.IsEnabled == true;

        public bool Connected => connected;

        /// <summary>
        /// Each attempt finds the device and runs Open; a failed or throwing attempt is logged,
        /// closed and followed by a one-second pause. After retry attempts it throws
        /// TimeoutException, at once when retry is 0. Cancellation is checked only at the start of
        /// an attempt, not during a scan or a step.
        /// </summary>
        public async Task Connect(string name, int retry = 5, CancellationToken? cancellationToken = null)
        {
            if (Connected)
                return;

            for (int rt = 0; rt < retry; rt++)
            {
                cancellationToken?.ThrowIfCancellationRequested();
                Logger.AddLog(this, $"Bluetooth connection attempt {rt + 1} of {retry} to {name}", true);
                try
                {
                    var device = await FindDevice(name);
                    if (device != null && await Open(device))
                    {
                        connected = true;
                        StatusChanged?.Invoke(this, new StatusChangedEventArgs(true));
                        return;
                    }
                }
                catch (Exception ex)
                {
                    Logger.AddLog(this, ex, true);
                }
                // Drops a half-opened GATT connection so the next attempt starts clean.
                Close();
                await Task.Delay(1000);
            }
            throw new TimeoutException("Could not connect in given time");
        }

        /// <summary>A paired handheld of that name, else the first one found by a scan</summary>
        private async Task<BluetoothDevice> FindDevice(string name)
        {
            var adapter = Adapter;
            // Exact, case-sensitive name match among bonded devices; a paired handheld skips the
            // scan.
            var device = adapter.BondedDevices?.FirstOrDefault(d => d.Name == name);
            if (device != null)
                return device;

            var scan = new NameScan(name);
            adapter.BluetoothLeScanner.StartScan(scan);
            try
            {
                // Waits for the first matching advertisement or StepTimeout, whichever comes
                // first; the finally block stops the scan on every path.
                await Task.WhenAny(scan.Found.Task, Task.Delay(StepTimeout));
            }
            finally
            {
                adapter.BluetoothLeScanner.StopScan(scan);
            }
            // Null when the scan timed out without a match.
            return scan.Found.Task.IsCompleted ? scan.Found.Task.Result : null;
        }

        private async Task<bool> Open(BluetoothDevice device)
        {
            // Bytes left from an earlier link would otherwise be read as replies on this one.
            lock (received)
                received.Clear();

            // autoConnect false asks for a direct connection; the step finishes when
            // OnConnectionStateChange reports Connected, and a null gatt counts as a failed start.
            if (!await Step(() => (gatt = device.ConnectGatt(Android.App.Application.Context, false, this, BluetoothTransports.Le)) != null))
                return false;

            // a refused MTU keeps the default payload of 20 bytes
            await Step(() => gatt.RequestMtu(RequestedMtu));

            // GetService below only sees services once discovery has completed.
            if (!await Step(() => gatt.DiscoverServices()))
                return false;

            var service = gatt.GetService(StreamService);
            rx = service?.GetCharacteristic(StreamRx);
            var tx = service?.GetCharacteristic(StreamTx);
            // Enabling notification locally is not enough; the descriptor write below asks the
            // module itself to send.
            if (rx == null || tx == null || !gatt.SetCharacteristicNotification(tx, true))
                return false;

            var configuration = tx.GetDescriptor(ClientConfiguration);
            configuration.SetValue(BluetoothGattDescriptor.EnableNotificationValue.ToArray());
            // Open succeeds only when the descriptor write is confirmed.
            return await Step(() => gatt.WriteDescriptor(configuration));
        }

        /// <summary>Starts one GATT operation and waits for its callback</summary>
        private async Task<bool> Step(Func<bool> start)
        {
            // The source is stored before start runs, so a callback that arrives at once still
            // finds it; asynchronous continuations keep the awaiting code off the Bluetooth
            // callback thread that completes it.
            var done = step = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            if (!start())
                return false;
            // False when start refuses, when no callback comes within StepTimeout, or when the
            // callback reports a failed status.
            return await Task.WhenAny(done.Task, Task.Delay(StepTimeout)) == done.Task && done.Task.Result;
        }

        private void Close()
        {
            // Cleared first so Write refuses further packets and the callback for this disconnect
            // raises no StatusChanged.
            connected = false;
            try
            {
                gatt?.Disconnect();
                gatt?.Close();
            }
            catch
            {
                // ignored
            }
            gatt = null;
            rx = null;
        }

        /// <summary>
        /// Raises StatusChanged(false) even when no link was open.
        /// </summary>
        public void Disconnect()
        {
            Logger.AddLog(this, "Disconnecting!", true);
            Close();
            StatusChanged?.Invoke(this, new StatusChangedEventArgs(false));
        }

        /// <summary>
        /// Writers are serialised by writeLock, and each packet waits for its write callback before
        /// the next goes out. E.g. 500 bytes with a payloadSize of 244 are sent as 244, 244 and 12
        /// bytes; a size of 0 sends nothing.
        /// </summary>
        public void Write(byte[] buffer, int offset, int size)
        {
            lock (writeLock)
            {
                for (int sent = 0; sent < size;)
                {
                    var packet = new byte[Math.Min(payloadSize, size - sent)];
                    Array.Copy(buffer, offset + sent, packet, 0, packet.Length);

                    // Checked per packet, so a link lost in the middle of a long write throws
                    // IOException.
                    if (!Connected)
                        throw new IOException("Bluetooth handheld is not connected");
                    rx.WriteType = GattWriteType.NoResponse;
                    rx.SetValue(packet);
                    // Throws when Android refuses the write or when neither a confirmation nor a
                    // disconnect arrives within StepTimeout.
                    if (!gatt.WriteCharacteristic(rx) || !writeDone.WaitOne(StepTimeout))
                        throw new IOException("Bluetooth write failed");

                    sent += packet.Length;
                }
            }
        }

        /// <summary>Forgets a write confirmation that came after its write had given up</summary>
        public void ResetTx()
        {
            // Without this, a leftover signal would let the next packet's WaitOne return at once.
            writeDone.Reset();
        }

        /// <summary>Waits up to the read timeout for data, then takes what has come</summary>
        public int Read(byte[] buffer, int offset, int size)
        {
            // Waits only when nothing is buffered; Monitor.Wait releases the lock so Received can
            // add data, and after the timeout Take returns 0. It may return fewer bytes than size.
            lock (received)
            {
                if (received.Count == 0)
                    Monitor.Wait(received, readTimeout);
                return Take(buffer, offset, size);
            }
        }

        /// <summary>Takes what has come, without waiting</summary>
        public int ReadCurrent(byte[] buffer, int offset, int size)
        {
            lock (received)
                return Take(buffer, offset, size);
        }

        private int Take(byte[] buffer, int offset, int size)
        {
            // E.g. 30 bytes buffered and a size of 64 copies 30 and empties the list; every caller
            // holds the lock.
            int count = Math.Min(size, received.Count);
            received.CopyTo(0, buffer, offset, count);
            received.RemoveRange(0, count);
            return count;
        }

        public bool DataAvailable()
        {
            return DataAvailableCount() > 0;
        }

        public int DataAvailableCount()
        {
            lock (received)
                return received.Count;
        }

        public void ReadTimeout(int timeout)
        {
            readTimeout = timeout;
        }

        /// <summary>
        /// PulseAll wakes every waiting Read; each then takes what it can under the lock.
        /// </summary>
        private void Received(byte[] data)
        {
            if (data == null)
                return;
            lock (received)
            {
                received.AddRange(data);
                Monitor.PulseAll(received);
            }
        }

        /// <summary>
        /// Connected finishes the connect step with the GATT status. On Disconnected any pending
        /// step fails and a blocked Write is released; only a link that had been fully opened is
        /// closed and reported here, so a drop during Open or after Close raises no event.
        /// </summary>
        public override void OnConnectionStateChange(BluetoothGatt gatt, GattStatus status, ProfileState newState)
        {
            if (newState == ProfileState.Connected)
            {
                step?.TrySetResult(status == GattStatus.Success);
            }
            else if (newState == ProfileState.Disconnected)
            {
                step?.TrySetResult(false);
                writeDone.Set();
                if (connected)
                {
                    connected = false;
                    gatt.Close();
                    StatusChanged?.Invoke(this, new StatusChangedEventArgs(false));
                }
            }
        }

        public override void OnMtuChanged(BluetoothGatt gatt, int mtu, GattStatus status)
        {
            // E.g. a granted MTU of 247 gives 244 payload bytes.
            if (status == GattStatus.Success)
                payloadSize = mtu - 3;
            step?.TrySetResult(status == GattStatus.Success);
        }

        public override void OnServicesDiscovered(BluetoothGatt gatt, GattStatus status)
        {
            step?.TrySetResult(status == GattStatus.Success);
        }

        public override void OnDescriptorWrite(BluetoothGatt gatt, BluetoothGattDescriptor descriptor, GattStatus status)
        {
            step?.TrySetResult(status == GattStatus.Success);
        }

        public override void OnCharacteristicWrite(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic, GattStatus status)
        {
            // Signalled whatever the status.
            writeDone.Set();
        }

        // Android 13 and later
        public override void OnCharacteristicChanged(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic, byte[] value)
        {
            Received(value);
        }

        // before Android 13
        public override void OnCharacteristicChanged(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic)
        {
            Received(characteristic.GetValue());
        }

        /// <summary>
        /// Matches the advertised device name or the name in the scan record; TrySetResult keeps
        /// the first match and ignores later ones.
        /// </summary>
        private class NameScan : ScanCallback
        {
            private readonly string name;

            public readonly TaskCompletionSource<BluetoothDevice> Found = new TaskCompletionSource<BluetoothDevice>();

            public NameScan(string name)
            {
                this.name = name;
            }

            public override void OnScanResult(ScanCallbackType callbackType, ScanResult result)
            {
                if (result?.Device != null && (result.Device.Name == name || result.ScanRecord?.DeviceName == name))
                    Found.TrySetResult(result.Device);
            }
        }
    }
}
