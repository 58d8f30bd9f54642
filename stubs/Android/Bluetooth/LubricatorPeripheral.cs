// Part of the Bluetooth stand-in, not of Android: the Bluetooth module of a played lubricator while
// the phone is connected. It offers the module's GATT services, takes the phone's writes, cuts
// protocol frames out of them for the lubricator and sends the lubricator's frames back as
// notifications.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Java.Util;

namespace Android.Bluetooth
{
    /// <summary>
    /// The MIC module has a data service with a notify and a write characteristic. The Telit module
    /// adds credit flow control (each notification or write uses up one credit the other side
    /// granted) and an exchange of the largest packet each side takes, in 16-bit little-endian
    /// ATT MTU values.
    /// </summary>
    internal sealed class LubricatorPeripheral
    {
        private const int DefaultMtu = 23;
        private const int MaxMtu = 247;
        private const int ModuleCredits = 32;
        private const int MaxFramePayload = 4096;

        /// <summary>
        /// Time the lubricator takes to answer a frame.
        /// </summary>
        private const int AnswerMilliseconds = 50;

        private const string FramePrefix = "Helloperma";

        private static readonly UUID ClientConfiguration = UUID.FromString("00002902-0000-1000-8000-00805f9b34fb");
        private static readonly UUID MicService = UUID.FromString("49535343-FE7D-4AE5-8FA9-9FAFD205E455");
        private static readonly UUID MicNotify = UUID.FromString("49535343-1E4D-4BD9-BA61-23C647249616");
        private static readonly UUID MicWrite = UUID.FromString("49535343-8841-43F4-A8D4-ECBE34729BB3");
        private static readonly UUID TelitService = UUID.FromString("0000FEFB-0000-1000-8000-00805F9B34FB");
        private static readonly UUID TelitDataWrite = UUID.FromString("00000001-0000-1000-8000-008025000000");
        private static readonly UUID TelitDataNotify = UUID.FromString("00000002-0000-1000-8000-008025000000");
        private static readonly UUID TelitCreditsWrite = UUID.FromString("00000003-0000-1000-8000-008025000000");
        private static readonly UUID TelitCreditsNotify = UUID.FromString("00000004-0000-1000-8000-008025000000");
        private static readonly UUID TelitMtuWrite = UUID.FromString("00000009-0000-1000-8000-008025000000");
        private static readonly UUID TelitMtuNotify = UUID.FromString("0000000A-0000-1000-8000-008025000000");

        private readonly BluetoothGatt gatt;
        private readonly LubricatorModule module;
        private readonly HashSet<UUID> subscribed = new HashSet<UUID>();
        private readonly List<byte> received = new List<byte>();
        private readonly Queue<(byte[] packet, int delay)> waitingForCredits = new Queue<(byte[] packet, int delay)>();
        private int mtu = DefaultMtu;
        private int phoneMtu;
        private int creditsFromPhone;
        private int packetsSinceGrant;
        private bool creditsGranted;
        private bool closed;

        internal LubricatorPeripheral(PlayedLubricator lubricator, BluetoothGatt gatt)
        {
            this.Lubricator = lubricator;
            this.gatt = gatt;
            this.module = lubricator.Module;
        }

        internal PlayedLubricator Lubricator { get; }

        /// <summary>
        /// The services as the phone sees them after discovery.
        /// </summary>
        internal List<BluetoothGattService> CreateServices()
        {
            if (this.module == LubricatorModule.Mic)
            {
                var micService = new BluetoothGattService(MicService);
                micService.AddCharacteristic(MicNotify).AddDescriptor(ClientConfiguration);
                micService.AddCharacteristic(MicWrite);
                return new List<BluetoothGattService> { micService };
            }

            var telitService = new BluetoothGattService(TelitService);
            telitService.AddCharacteristic(TelitDataWrite);
            telitService.AddCharacteristic(TelitDataNotify).AddDescriptor(ClientConfiguration);
            telitService.AddCharacteristic(TelitCreditsWrite);
            telitService.AddCharacteristic(TelitCreditsNotify).AddDescriptor(ClientConfiguration);
            telitService.AddCharacteristic(TelitMtuWrite);
            telitService.AddCharacteristic(TelitMtuNotify).AddDescriptor(ClientConfiguration);
            return new List<BluetoothGattService> { telitService };
        }

        internal int NegotiateMtu(int requested)
        {
            lock (this.Lubricator.SyncRoot)
            {
                this.mtu = Math.Max(DefaultMtu, Math.Min(requested, MaxMtu));
                return this.mtu;
            }
        }

        /// <summary>
        /// The client configuration of a characteristic: bit 0 (notify) or bit 1 (indicate) turns
        /// sending on.
        /// </summary>
        internal void WriteDescriptor(UUID characteristic, byte[] value)
        {
            lock (this.Lubricator.SyncRoot)
            {
                if (value != null && value.Length > 0 && (value[0] & 0x03) != 0)
                {
                    this.subscribed.Add(characteristic);
                }
                else
                {
                    this.subscribed.Remove(characteristic);
                }
            }
        }

        /// <summary>
        /// False for a characteristic that cannot be written.
        /// </summary>
        internal bool WriteCharacteristic(UUID characteristic, byte[] value)
        {
            lock (this.Lubricator.SyncRoot)
            {
                if (value == null || this.closed)
                {
                    return false;
                }

                if (characteristic.Equals(this.module == LubricatorModule.Mic ? MicWrite : TelitDataWrite))
                {
                    this.ReceiveData(value);
                    return true;
                }

                if (this.module == LubricatorModule.Telit && characteristic.Equals(TelitCreditsWrite) && value.Length > 0)
                {
                    this.creditsFromPhone += value[0];
                    if (!this.creditsGranted)
                    {
                        this.creditsGranted = true;
                        this.Notify(TelitCreditsNotify, new[] { (byte)ModuleCredits }, 0);
                    }

                    this.SendWaitingPackets();
                    return true;
                }

                if (this.module == LubricatorModule.Telit && characteristic.Equals(TelitMtuWrite) && value.Length >= 2)
                {
                    this.phoneMtu = value[0] | (value[1] << 8);
                    this.Notify(TelitMtuNotify, new[] { (byte)this.mtu, (byte)(this.mtu >> 8) }, 0);
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Sends one protocol frame: "Helloperma", then command, payload length (3 bytes) and
        /// payload, all in upper-case hex.
        /// </summary>
        internal void Send(FrameCommand command, byte[] payload)
        {
            var frame = new StringBuilder(FramePrefix);
            frame.Append(((byte)command).ToString("X2"));
            frame.Append(payload.Length.ToString("X6"));
            foreach (byte b in payload)
            {
                frame.Append(b.ToString("X2"));
            }

            this.SendBytes(Encoding.ASCII.GetBytes(frame.ToString()));
        }

        /// <summary>
        /// Sends the bytes as they are, cut into packets of the agreed size.
        /// </summary>
        internal void SendBytes(byte[] bytes)
        {
            lock (this.Lubricator.SyncRoot)
            {
                if (this.closed)
                {
                    return;
                }

                int packetSize = (this.phoneMtu > 0 ? Math.Min(this.mtu, this.phoneMtu) : this.mtu) - 3;
                for (int offset = 0; offset < bytes.Length; offset += packetSize)
                {
                    var packet = new byte[Math.Min(packetSize, bytes.Length - offset)];
                    Array.Copy(bytes, offset, packet, 0, packet.Length);
                    int delay = offset == 0 ? AnswerMilliseconds : 0;
                    if (this.module == LubricatorModule.Mic)
                    {
                        this.Notify(MicNotify, packet, delay);
                    }
                    else
                    {
                        this.waitingForCredits.Enqueue((packet, delay));
                    }
                }

                this.SendWaitingPackets();
            }
        }

        internal void Close()
        {
            lock (this.Lubricator.SyncRoot)
            {
                this.closed = true;
                this.Lubricator.Release(this);
            }
        }

        private void ReceiveData(byte[] value)
        {
            if (this.module == LubricatorModule.Telit && ++this.packetsSinceGrant >= ModuleCredits / 2)
            {
                this.Notify(TelitCreditsNotify, new[] { (byte)this.packetsSinceGrant }, 0);
                this.packetsSinceGrant = 0;
            }

            this.received.AddRange(value);
            while (this.received.Count > 0)
            {
                // Bytes that do not continue a frame start are dropped, like the rest of a frame
                // that cannot be read.
                for (int i = 0; i < Math.Min(this.received.Count, FramePrefix.Length); i++)
                {
                    if (this.received[i] != FramePrefix[i])
                    {
                        this.received.Clear();
                        return;
                    }
                }

                int headerLength = FramePrefix.Length + 8;
                if (this.received.Count < headerLength)
                {
                    return;
                }

                var header = ParseHex(this.received.GetRange(FramePrefix.Length, 8).ToArray());
                int payloadLength = header == null ? -1 : (header[1] << 16) | (header[2] << 8) | header[3];
                if (payloadLength < 0 || payloadLength > MaxFramePayload)
                {
                    this.received.Clear();
                    return;
                }

                int frameLength = headerLength + (payloadLength * 2);
                if (this.received.Count < frameLength)
                {
                    return;
                }

                var payload = ParseHex(this.received.GetRange(headerLength, payloadLength * 2).ToArray());
                this.received.RemoveRange(0, frameLength);
                if (payload != null)
                {
                    this.Lubricator.HandleFrame((FrameCommand)header[0], payload, this);
                }
            }
        }

        private void SendWaitingPackets()
        {
            while (this.waitingForCredits.Count > 0 && this.creditsFromPhone > 0)
            {
                var (packet, delay) = this.waitingForCredits.Dequeue();
                this.creditsFromPhone--;
                this.Notify(TelitDataNotify, packet, delay);
            }
        }

        private void Notify(UUID characteristic, byte[] value, int delay)
        {
            if (this.subscribed.Contains(characteristic))
            {
                this.gatt.Notify(this, characteristic, value, delay);
            }
        }

        /// <summary>
        /// Null when the ASCII text is not an even number of hex digits.
        /// </summary>
        private static byte[] ParseHex(byte[] ascii)
        {
            if (ascii.Length % 2 != 0)
            {
                return null;
            }

            var bytes = new byte[ascii.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
            {
                if (!byte.TryParse(Encoding.ASCII.GetString(ascii, i * 2, 2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out bytes[i]))
                {
                    return null;
                }
            }

            return bytes;
        }
    }
}
