// Stand-in for Android's android.bluetooth.BluetoothGatt (Mono.Android): the phone's connection to
// a lubricator the Bluetooth stand-in plays. Each call reaches the lubricator and reports back
// through the callback, one at a time and in order, as Android does.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Java.Util;

namespace Android.Bluetooth
{
    /// <summary>
    /// As on Android, only one write, MTU request or RSSI read may be under way: another one
    /// returns false until the callback of the first has been called.
    /// </summary>
    public sealed class BluetoothGatt
    {
        /// <summary>
        /// Time the lubricator takes to accept a connection.
        /// </summary>
        private const int ConnectMilliseconds = 100;

        private readonly BluetoothGattCallback callback;
        private readonly object queueLock = new object();
        private Task queue = Task.CompletedTask;
        private List<BluetoothGattService> services = new List<BluetoothGattService>();
        private LubricatorPeripheral peripheral;
        private bool connectCancelled;
        private bool closed;
        private bool busy;

        internal BluetoothGatt(BluetoothDevice device, BluetoothGattCallback callback)
        {
            this.Device = device;
            this.callback = callback;
        }

        public BluetoothDevice Device { get; }

        public bool DiscoverServices()
        {
            var connected = this.peripheral;
            if (connected == null)
            {
                return false;
            }

            this.Post(() =>
            {
                this.services = connected.CreateServices();
                this.callback.OnServicesDiscovered(this, GattStatus.Success);
            });
            return true;
        }

        /// <summary>
        /// Null before discovery and for a service the lubricator does not have.
        /// </summary>
        public BluetoothGattService GetService(UUID uuid)
        {
            return this.services.FirstOrDefault(s => s.Uuid.Equals(uuid));
        }

        /// <summary>
        /// Lets notifications of the characteristic reach the callback; the lubricator only sends
        /// them once its client configuration descriptor has been written as well.
        /// </summary>
        public bool SetCharacteristicNotification(BluetoothGattCharacteristic characteristic, bool enable)
        {
            characteristic.NotificationsEnabled = enable;
            return true;
        }

        public bool WriteDescriptor(BluetoothGattDescriptor descriptor)
        {
            var value = (byte[])descriptor.GetValue()?.Clone();
            return this.StartOperation(connected =>
            {
                connected.WriteDescriptor(descriptor.Characteristic.Uuid, value);
                this.busy = false;
                this.callback.OnDescriptorWrite(this, descriptor, GattStatus.Success);
            });
        }

        public bool WriteCharacteristic(BluetoothGattCharacteristic characteristic)
        {
            var value = (byte[])characteristic.GetValue()?.Clone();
            return this.StartOperation(connected =>
            {
                var status = connected.WriteCharacteristic(characteristic.Uuid, value) ? GattStatus.Success : GattStatus.Failure;
                this.busy = false;
                this.callback.OnCharacteristicWrite(this, characteristic, status);
            });
        }

        public bool RequestMtu(int mtu)
        {
            return this.StartOperation(connected =>
            {
                int agreed = connected.NegotiateMtu(mtu);
                this.busy = false;
                this.callback.OnMtuChanged(this, agreed, GattStatus.Success);
            });
        }

        public bool ReadRemoteRssi()
        {
            return this.StartOperation(connected =>
            {
                int rssi = connected.Lubricator.Rssi;
                this.busy = false;
                this.callback.OnReadRemoteRssi(this, rssi, GattStatus.Success);
            });
        }

        /// <summary>
        /// Ends the connection, reported as Disconnected, or stops a connection attempt, which
        /// reports nothing.
        /// </summary>
        public void Disconnect()
        {
            var connected = this.peripheral;
            if (connected == null)
            {
                this.connectCancelled = true;
                return;
            }

            this.Post(() =>
            {
                if (this.peripheral != connected)
                {
                    return;
                }

                this.peripheral = null;
                this.busy = false;
                connected.Close();
                this.callback.OnConnectionStateChange(this, GattStatus.Success, ProfileState.Disconnected);
            });
        }

        /// <summary>
        /// Releases the connection; nothing more is reported.
        /// </summary>
        public void Close()
        {
            this.closed = true;
            this.connectCancelled = true;
            var connected = this.peripheral;
            this.peripheral = null;
            connected?.Close();
        }

        internal void Connect()
        {
            var lubricator = BluetoothDeviceStandIn.Find(this.Device.Address);
            if (lubricator == null)
            {
                return;
            }

            this.Post(() =>
            {
                if (this.connectCancelled || !BluetoothDeviceStandIn.Enabled || !lubricator.Advertises || !lubricator.Answers)
                {
                    return;
                }

                this.peripheral = lubricator.Accept(this);
                if (this.peripheral != null)
                {
                    this.callback.OnConnectionStateChange(this, GattStatus.Success, ProfileState.Connected);
                }
            }, ConnectMilliseconds);
        }

        /// <summary>
        /// A notification from the lubricator; it reaches the callback if the phone turned
        /// notifications of the characteristic on.
        /// </summary>
        internal void Notify(LubricatorPeripheral from, UUID characteristicUuid, byte[] value, int delayMilliseconds)
        {
            this.Post(() =>
            {
                var characteristic = this.services.SelectMany(s => s.Characteristics).FirstOrDefault(c => c.Uuid.Equals(characteristicUuid));
                if (this.peripheral != from || characteristic == null || !characteristic.NotificationsEnabled)
                {
                    return;
                }

                characteristic.SetValue(value);
                this.callback.OnCharacteristicChanged(this, characteristic);
            }, delayMilliseconds);
        }

        private bool StartOperation(Action<LubricatorPeripheral> operation)
        {
            var connected = this.peripheral;
            lock (this.queueLock)
            {
                if (connected == null || this.busy)
                {
                    return false;
                }

                this.busy = true;
            }

            this.Post(() =>
            {
                if (this.peripheral != connected)
                {
                    return;
                }

                operation(connected);
            });
            return true;
        }

        private void Post(Action action, int delayMilliseconds = 0)
        {
            lock (this.queueLock)
            {
                this.queue = this.queue.ContinueWith(async _ =>
                {
                    if (delayMilliseconds > 0)
                    {
                        await Task.Delay(delayMilliseconds);
                    }

                    if (this.closed)
                    {
                        return;
                    }

                    try
                    {
                        action();
                    }
                    catch (Exception e)
                    {
                        // On Android an exception in a callback ends the app; here it is only
                        // printed, so that one connection cannot end the process.
                        Console.Error.WriteLine(e);
                    }
                }, TaskScheduler.Default).Unwrap();
            }
        }
    }
}
