// Part of the Bluetooth stand-in, not of Android: one lubricator as the device plays it. Its state
// comes from the data file; its adverts and its answers to the app's protocol frames are computed
// from that state, and what the app sets changes it.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json.Serialization;
using System.Threading;

namespace Android.Bluetooth
{
    /// <summary>
    /// A lubricator with its Bluetooth module. Whoever drives the app reads and changes the state
    /// through these properties; the lubricator serves one connection at a time.
    /// </summary>
    public sealed class PlayedLubricator
    {
        /// <summary>
        /// Wrong PIN entries in a row after which PIN entry is blocked.
        /// </summary>
        public const int MaxPinTries = 3;

        /// <summary>
        /// How long PIN entry stays blocked; an entry while blocked starts the time again.
        /// </summary>
        public const int PinBlockSeconds = 60;

        private static readonly DateTime UnixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        private LubricatorPeripheral connection;
        private bool pinAccepted;
        private List<(DataField field, byte[] value)> changeAwaitingPin;
        private Timer purgeTimer;

        /// <summary>
        /// Upper-case hex pairs joined by ':', e.g. "C4:7F:51:0A:10:01"; the app shows it with '-'.
        /// </summary>
        public string Address { get; set; }

        public LubricatorModule Module { get; set; }

        public LubricatorDrive Type { get; set; } = LubricatorDrive.ULTRA;

        public LubricatorCanister Canister { get; set; }

        public LubricatorRuntimeUnit RuntimeUnit { get; set; }

        /// <summary>
        /// 0 to 63 units of RuntimeUnit.
        /// </summary>
        public int RuntimeValue { get; set; }

        public LubricatorStatusFlags Status { get; set; } = LubricatorStatusFlags.Ok;

        /// <summary>
        /// Lubricant left in the canister; the advert carries it rounded as the level.
        /// </summary>
        public float RemainingVolume { get; set; }

        public int BatteryLevel { get; set; }

        /// <summary>
        /// Transmit power in dBm.
        /// </summary>
        public int TxPower { get; set; }

        /// <summary>
        /// Signal strength in dBm, the same in both directions.
        /// </summary>
        public int Rssi { get; set; } = -60;

        public int Temperature { get; set; }

        public int MinTemperature { get; set; }

        public int MaxTemperature { get; set; }

        public string SwVersion { get; set; }

        public string Plant { get; set; }

        public string Area { get; set; }

        public string Point { get; set; }

        public string Lubricant { get; set; }

        public DateTime? LastExchange { get; set; }

        public DateTime? NextExchange { get; set; }

        public int NumberPurges { get; set; }

        public float DispenseValue { get; set; }

        public float OverallDispenseValue { get; set; }

        public LubricatorPurgeState PurgeState { get; set; }

        /// <summary>
        /// Four digits; null while the lubricator is not configured yet, and then it reports the
        /// drive Unconfigured.
        /// </summary>
        public string Pin { get; set; }

        /// <summary>
        /// False: out of reach, neither advertising nor connectable.
        /// </summary>
        public bool Advertises { get; set; } = true;

        /// <summary>
        /// False: advertises but never accepts a connection, so connecting times out.
        /// </summary>
        public bool Answers { get; set; } = true;

        [JsonIgnore]
        public bool IsConnected => this.connection != null;

        [JsonIgnore]
        public int WrongPinEntries { get; set; }

        /// <summary>
        /// Set while PIN entry is blocked; clear it to end the block.
        /// </summary>
        [JsonIgnore]
        public DateTime? BlockedUntil { get; set; }

        /// <summary>
        /// How often the lubricator was asked to identify itself.
        /// </summary>
        [JsonIgnore]
        public int IdentifyCount { get; set; }

        [JsonIgnore]
        public LubricatorDrive ReportedDrive => this.Pin == null ? LubricatorDrive.Unconfigured : this.Type;

        internal object SyncRoot { get; } = new object();

        /// <summary>
        /// Sends the bytes to the connected app as they are, e.g. a malformed frame. False when not
        /// connected.
        /// </summary>
        public bool SendToApp(byte[] bytes)
        {
            var connected = this.connection;
            connected?.SendBytes(bytes);
            return connected != null;
        }

        /// <summary>
        /// The advertising payload: complete local name "perma", transmit power and the
        /// manufacturer data (address, level, drive and canister, runtime, check byte, status),
        /// padded with zeros to 31 bytes.
        /// </summary>
        internal byte[] EncodeAdvertisement()
        {
            lock (this.SyncRoot)
            {
                var mac = this.MacBytes();
                byte driveAndCanister = (byte)(((byte)this.ReportedDrive << 4) | ((byte)this.Canister & 0x0F));
                byte runtime = this.RuntimeByte();
                int check = 0;
                foreach (byte b in mac.Concat(new[] { driveAndCanister, runtime }))
                {
                    check += ~b & 0xFF;
                }

                short level = (short)Math.Round(this.RemainingVolume);
                var advert = new List<byte> { 6, 0x09 };
                advert.AddRange(Encoding.ASCII.GetBytes("perma"));
                advert.AddRange(new byte[] { 2, 0x0A, (byte)(sbyte)this.TxPower });
                advert.AddRange(new byte[] { 13, 0xFF });
                advert.AddRange(mac);
                advert.AddRange(new[] { (byte)level, (byte)(level >> 8), driveAndCanister, runtime, (byte)check, (byte)this.Status });
                advert.AddRange(new byte[31 - advert.Count]);
                return advert.ToArray();
            }
        }

        /// <summary>
        /// Null when the lubricator already serves a connection.
        /// </summary>
        internal LubricatorPeripheral Accept(BluetoothGatt gatt)
        {
            lock (this.SyncRoot)
            {
                if (this.connection != null)
                {
                    return null;
                }

                this.pinAccepted = false;
                this.changeAwaitingPin = null;
                this.connection = new LubricatorPeripheral(this, gatt);
                return this.connection;
            }
        }

        internal void Release(LubricatorPeripheral peripheral)
        {
            lock (this.SyncRoot)
            {
                if (this.connection == peripheral)
                {
                    this.connection = null;
                    this.pinAccepted = false;
                    this.changeAwaitingPin = null;
                }
            }
        }

        /// <summary>
        /// Answers one frame of the app. A frame whose content cannot be read gets no answer.
        /// </summary>
        internal void HandleFrame(FrameCommand command, byte[] payload, LubricatorPeripheral from)
        {
            lock (this.SyncRoot)
            {
                switch (command)
                {
                    case FrameCommand.GetData:
                        // Either all fields, or the one named after the command byte.
                        var fields = payload.Length >= 2 && Enum.IsDefined(typeof(DataField), payload[1])
                            ? new[] { (DataField)payload[1] }
                            : (DataField[])Enum.GetValues(typeof(DataField));
                        from.Send(FrameCommand.Ack, new byte[0]);
                        from.Send(FrameCommand.SendData, this.EncodeFields(fields));
                        break;

                    case FrameCommand.SetData:
                        var change = DecodeFields(payload);
                        if (change == null)
                        {
                            break;
                        }

                        from.Send(FrameCommand.Ack, new byte[0]);
                        if (this.Pin == null || this.pinAccepted)
                        {
                            this.Apply(change);
                            SendPin(from, PinCode.ChangeAccepted);
                        }
                        else
                        {
                            this.changeAwaitingPin = change;
                            SendPin(from, PinCode.MLInput);
                        }

                        break;

                    case FrameCommand.Pin:
                        if (payload.Length != 5)
                        {
                            break;
                        }

                        from.Send(FrameCommand.Ack, new byte[0]);
                        // Each digit comes as its ASCII code doubled.
                        string pin = new string(payload.Skip(1).Select(b => (char)(b / 2)).ToArray());
                        if ((PinCode)payload[0] == PinCode.UserInput)
                        {
                            this.CheckPin(pin, from);
                        }
                        else if ((PinCode)payload[0] == PinCode.ComputerInput)
                        {
                            this.ChangePin(pin, from);
                        }

                        break;

                    case FrameCommand.Identify:
                        this.IdentifyCount++;
                        from.Send(FrameCommand.Ack, new byte[0]);
                        break;

                    case FrameCommand.On:
                        if (this.Status == LubricatorStatusFlags.OFF)
                        {
                            this.Status = LubricatorStatusFlags.Ok;
                        }

                        from.Send(FrameCommand.Ack, new byte[0]);
                        break;

                    case FrameCommand.Off:
                        this.Status = LubricatorStatusFlags.OFF;
                        from.Send(FrameCommand.Ack, new byte[0]);
                        break;

                    case FrameCommand.Purge:
                        from.Send(FrameCommand.Ack, new byte[0]);
                        this.StartPurge();
                        break;

                    case FrameCommand.PurgeCancel:
                        from.Send(FrameCommand.Ack, new byte[0]);
                        this.CancelPurge();
                        break;
                }
            }
        }

        private static void SendPin(LubricatorPeripheral to, PinCode code, int? seconds = null)
        {
            to.Send(FrameCommand.Pin, seconds == null
                ? new[] { (byte)code }
                : new[] { (byte)code, (byte)seconds.Value, (byte)(seconds.Value >> 8) });
        }

        /// <summary>
        /// A right PIN unlocks changes for the rest of the connection and applies a change that
        /// waited for it; a wrong one is refused, and the last of MaxPinTries blocks PIN entry and
        /// drops the waiting change. A lubricator without a PIN takes the PIN as its own.
        /// </summary>
        private void CheckPin(string pin, LubricatorPeripheral from)
        {
            if (this.BlockedUntil > DateTime.UtcNow)
            {
                this.BlockedUntil = DateTime.UtcNow.AddSeconds(PinBlockSeconds);
                SendPin(from, PinCode.TimerExtended, PinBlockSeconds);
                SendPin(from, PinCode.BlockedPin);
                this.DropChangeAwaitingPin(from);
                return;
            }

            if (this.Pin == null)
            {
                // The first PIN an unconfigured lubricator is given becomes its PIN.
                this.Pin = pin;
                this.pinAccepted = true;
                SendPin(from, PinCode.ChangeAccepted);
                return;
            }

            if (pin == this.Pin)
            {
                this.WrongPinEntries = 0;
                this.pinAccepted = true;
                if (this.changeAwaitingPin != null)
                {
                    this.Apply(this.changeAwaitingPin);
                    this.changeAwaitingPin = null;
                    SendPin(from, PinCode.ChangeAccepted);
                }
                else
                {
                    SendPin(from, PinCode.ValidPin);
                }

                return;
            }

            if (++this.WrongPinEntries >= MaxPinTries)
            {
                this.WrongPinEntries = 0;
                this.BlockedUntil = DateTime.UtcNow.AddSeconds(PinBlockSeconds);
                SendPin(from, PinCode.StartTimer, PinBlockSeconds);
                SendPin(from, PinCode.BlockedPin);
                this.DropChangeAwaitingPin(from);
            }
            else
            {
                SendPin(from, PinCode.InvalidPin);
            }
        }

        /// <summary>
        /// A new PIN, e.g. the reset to "0000", is taken while the lubricator has none or after the
        /// right PIN was given.
        /// </summary>
        private void ChangePin(string pin, LubricatorPeripheral from)
        {
            if (this.Pin != null && !this.pinAccepted)
            {
                SendPin(from, PinCode.WrongPin);
            }
            else
            {
                this.Pin = pin;
                this.pinAccepted = true;
                SendPin(from, PinCode.ChangeAccepted);
            }
        }

        private void DropChangeAwaitingPin(LubricatorPeripheral from)
        {
            if (this.changeAwaitingPin != null)
            {
                this.changeAwaitingPin = null;
                SendPin(from, PinCode.WrongPin);
            }
        }

        /// <summary>
        /// Runs through Run1 to Run3 to Finished, one step per BluetoothDeviceStandIn.PurgeStepInterval,
        /// telling the connected app each step; a purge under way is not started again.
        /// </summary>
        private void StartPurge()
        {
            if (this.PurgeState >= LubricatorPurgeState.Run1 && this.PurgeState <= LubricatorPurgeState.Run3)
            {
                return;
            }

            this.PurgeState = LubricatorPurgeState.Run1;
            this.SendPurgeState();
            var step = BluetoothDeviceStandIn.PurgeStepInterval;
            this.purgeTimer = new Timer(_ => this.PurgeStep(), null, step, step);
        }

        private void PurgeStep()
        {
            lock (this.SyncRoot)
            {
                if (this.PurgeState < LubricatorPurgeState.Run1 || this.PurgeState > LubricatorPurgeState.Run3)
                {
                    return;
                }

                if (this.PurgeState == LubricatorPurgeState.Run3)
                {
                    this.PurgeState = LubricatorPurgeState.Finished;
                    this.NumberPurges++;
                    this.purgeTimer?.Dispose();
                    this.purgeTimer = null;
                }
                else
                {
                    this.PurgeState++;
                }

                this.SendPurgeState();
            }
        }

        private void CancelPurge()
        {
            if (this.PurgeState >= LubricatorPurgeState.Run1 && this.PurgeState <= LubricatorPurgeState.Run3)
            {
                this.purgeTimer?.Dispose();
                this.purgeTimer = null;
                this.PurgeState = LubricatorPurgeState.Canceled;
                this.SendPurgeState();
            }
        }

        private void SendPurgeState()
        {
            this.connection?.Send(FrameCommand.SendData, this.EncodeFields(new[] { DataField.PurgeStatus, DataField.NumberPurges }));
        }

        /// <summary>
        /// Each field as length (type and value), type, value; a field without a value is left out.
        /// </summary>
        private byte[] EncodeFields(IEnumerable<DataField> fields)
        {
            var encoded = new List<byte>();
            foreach (var field in fields)
            {
                var value = this.EncodeField(field);
                if (value == null)
                {
                    continue;
                }

                int length = Math.Min(value.Length, 254);
                encoded.Add((byte)(length + 1));
                encoded.Add((byte)field);
                encoded.AddRange(value.Take(length));
            }

            return encoded.ToArray();
        }

        private byte[] EncodeField(DataField field)
        {
            switch (field)
            {
                case DataField.DeviceType: return new[] { (byte)this.ReportedDrive };
                case DataField.LcSize: return new[] { (byte)this.Canister };
                case DataField.TimeSetting: return new[] { this.RuntimeByte() };
                case DataField.MacAddress: return this.MacBytes();
                case DataField.DeviceState: return new[] { (byte)this.Status };
                case DataField.ActualTemperature: return new[] { (byte)(sbyte)this.Temperature };
                case DataField.MinTemperature: return new[] { (byte)(sbyte)this.MinTemperature };
                case DataField.MaxTemperature: return new[] { (byte)(sbyte)this.MaxTemperature };
                case DataField.SwVersion: return Text(this.SwVersion);
                case DataField.BatteryLevel: return Int16(this.BatteryLevel);
                case DataField.RemainingVolume: return Single(this.RemainingVolume);
                case DataField.Area: return Text(this.Area);
                case DataField.Plant: return Text(this.Plant);
                case DataField.Point: return Text(this.Point);
                case DataField.Lubricant: return Text(this.Lubricant);
                case DataField.LastExchange: return Time(this.LastExchange);
                case DataField.NextExchange: return Time(this.NextExchange);
                case DataField.TxPower: return new[] { (byte)(sbyte)this.TxPower };
                case DataField.RemoteRssi: return new[] { (byte)(sbyte)this.Rssi };
                case DataField.OverallDispenseValue: return Single(this.OverallDispenseValue);
                case DataField.DispenseValue: return Single(this.DispenseValue);
                case DataField.NumberPurges: return Int16(this.NumberPurges);
                case DataField.PurgeStatus: return new[] { (byte)this.PurgeState };
                case DataField.PinTimeout:
                    double blocked = this.BlockedUntil == null ? 0 : (this.BlockedUntil.Value - DateTime.UtcNow).TotalSeconds;
                    return new[] { (byte)Math.Max(0, Math.Min(255, Math.Ceiling(blocked))) };
                default: return null;
            }
        }

        /// <summary>
        /// Null when the fields do not fit the payload or a value has the wrong size.
        /// </summary>
        private static List<(DataField field, byte[] value)> DecodeFields(byte[] payload)
        {
            var fields = new List<(DataField field, byte[] value)>();
            int position = 0;
            while (position < payload.Length)
            {
                int length = payload[position];
                if (length < 1 || position + length + 1 > payload.Length)
                {
                    return null;
                }

                var field = (DataField)payload[position + 1];
                var value = payload.Skip(position + 2).Take(length - 1).ToArray();
                int expected = field == DataField.NumberPurges ? 2
                    : field == DataField.DispenseValue || field == DataField.OverallDispenseValue || field == DataField.RemainingVolume ? 4
                    : field == DataField.LcSize || field == DataField.TimeSetting || field == DataField.MinTemperature || field == DataField.MaxTemperature ? 1
                    : -1;
                if ((expected >= 0 && value.Length != expected)
                    || ((field == DataField.LastExchange || field == DataField.NextExchange) && !long.TryParse(Encoding.ASCII.GetString(value), NumberStyles.Integer, CultureInfo.InvariantCulture, out _)))
                {
                    return null;
                }

                fields.Add((field, value));
                position += length + 1;
            }

            return fields;
        }

        /// <summary>
        /// Takes the fields the app sets; others are ignored.
        /// </summary>
        private void Apply(IEnumerable<(DataField field, byte[] value)> fields)
        {
            foreach (var (field, value) in fields)
            {
                switch (field)
                {
                    case DataField.Plant: this.Plant = Encoding.UTF8.GetString(value); break;
                    case DataField.Area: this.Area = Encoding.UTF8.GetString(value); break;
                    case DataField.Point: this.Point = Encoding.UTF8.GetString(value); break;
                    case DataField.Lubricant: this.Lubricant = Encoding.UTF8.GetString(value); break;
                    case DataField.LcSize: this.Canister = (LubricatorCanister)value[0]; break;
                    case DataField.TimeSetting:
                        this.RuntimeUnit = (LubricatorRuntimeUnit)(value[0] >> 6);
                        this.RuntimeValue = value[0] & 0x3F;
                        break;
                    case DataField.LastExchange: this.LastExchange = FromUnixSeconds(value); break;
                    case DataField.NextExchange: this.NextExchange = FromUnixSeconds(value); break;
                    case DataField.MinTemperature: this.MinTemperature = (sbyte)value[0]; break;
                    case DataField.MaxTemperature: this.MaxTemperature = (sbyte)value[0]; break;
                    case DataField.NumberPurges: this.NumberPurges = BinaryPrimitives.ReadInt16LittleEndian(value); break;
                    case DataField.DispenseValue: this.DispenseValue = BinaryPrimitives.ReadSingleLittleEndian(value); break;
                    case DataField.OverallDispenseValue: this.OverallDispenseValue = BinaryPrimitives.ReadSingleLittleEndian(value); break;
                    case DataField.RemainingVolume: this.RemainingVolume = BinaryPrimitives.ReadSingleLittleEndian(value); break;
                }
            }
        }

        private byte[] MacBytes()
        {
            return this.Address.Split(':').Select(part => byte.Parse(part, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture)).ToArray();
        }

        /// <summary>
        /// Unit in the top two bits, value in the low six.
        /// </summary>
        private byte RuntimeByte()
        {
            return (byte)(((byte)this.RuntimeUnit << 6) | (this.RuntimeValue & 0x3F));
        }

        private static byte[] Text(string value)
        {
            return value == null ? null : Encoding.UTF8.GetBytes(value);
        }

        private static byte[] Int16(int value)
        {
            var bytes = new byte[2];
            BinaryPrimitives.WriteInt16LittleEndian(bytes, (short)value);
            return bytes;
        }

        private static byte[] Single(float value)
        {
            var bytes = new byte[4];
            BinaryPrimitives.WriteSingleLittleEndian(bytes, value);
            return bytes;
        }

        /// <summary>
        /// Whole seconds since 1970 (UTC) as decimal text; a time without a kind counts as UTC.
        /// </summary>
        private static byte[] Time(DateTime? value)
        {
            if (value == null)
            {
                return null;
            }

            var utc = value.Value.Kind == DateTimeKind.Local ? value.Value.ToUniversalTime() : value.Value;
            long seconds = (long)(utc - UnixEpoch).TotalSeconds;
            return Encoding.ASCII.GetBytes(seconds.ToString(CultureInfo.InvariantCulture));
        }

        private static DateTime FromUnixSeconds(byte[] value)
        {
            return UnixEpoch.AddSeconds(long.Parse(Encoding.ASCII.GetString(value), CultureInfo.InvariantCulture));
        }
    }
}
