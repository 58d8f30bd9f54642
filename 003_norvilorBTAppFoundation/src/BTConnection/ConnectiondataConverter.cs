/*
 * Converts lubricator connection data to and from the type-length-value records carried in a BLE
 * payload. Each record is a length byte that counts the type byte plus the value, then the type
 * byte, then the value bytes. Encode writes a fixed set of settings in a fixed order and
 * concatenates their records. Decode walks records in any order and sets the matching property on
 * a new or caller-supplied object, so properties absent from the message keep their existing
 * values. Numbers use BitConverter's platform byte order, and timestamps travel as decimal seconds
 * in UTF-8 text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using NLog;
using norvilor.BTApp.Foundation.BTConnection;
using norvilor.BTApp.Foundation.Models;
using norvilor.BTApp.Foundation.Support;

namespace norvilor.BTApp.Foundation.BTConnection
{
    public static class ConnectiondataConverter
    {
        #region encoding

        public static byte[] Encode(LubricatorConnectionData connectionData)
        {
            // Fields such as battery level, device state or MAC address are only decoded, never
            // encoded here. A null string contributes no bytes, so that field is simply left out,
            // and a missing last exchange is sent as the current time.
            return new List<byte[]>
            {
                ConnectiondataConverter.Encode(BTDataType.Plant, connectionData.Plant),
                ConnectiondataConverter.Encode(BTDataType.Area, connectionData.Area),
                ConnectiondataConverter.Encode(BTDataType.Point, connectionData.Point),
                ConnectiondataConverter.Encode(BTDataType.LcSize, (byte)connectionData.LcSize),
                ConnectiondataConverter.Encode(BTDataType.TimeSetting, connectionData.SetPeriod),
                ConnectiondataConverter.Encode(BTDataType.LastExchange,connectionData.LastExchange ?? DateTime.Now),
                ConnectiondataConverter.Encode(BTDataType.NextExchange, connectionData.NextExchange),
                ConnectiondataConverter.Encode(BTDataType.MinTemperature, (byte)connectionData.MinTemperature),
                ConnectiondataConverter.Encode(BTDataType.MaxTemperature, (byte)connectionData.MaxTemperature),
                ConnectiondataConverter.Encode(BTDataType.NumberPurges, (short)connectionData.NumberPurges),
                ConnectiondataConverter.Encode(BTDataType.DispenseValue,connectionData.DispenserValue),
                ConnectiondataConverter.Encode(BTDataType.OverallDispenseValue, connectionData.OverallDispenserValue),
                ConnectiondataConverter.Encode(BTDataType.RemainingVolume, connectionData.RemainingVolume),
                ConnectiondataConverter.Encode(BTDataType.Lubricant, connectionData.Lubricant)
            }.SelectMany(i => i).ToArray();
        }

        private static byte[] Encode(BTDataType dataType, DateTime valueData)
        {
            // The helper's millisecond count is divided by 1000 and sent as decimal text, e.g.
            // 12000 ms becomes the bytes of "12". Decoding multiplies by 1000 again, so sub-second
            // parts are lost.
            return ConnectiondataConverter.Encode(dataType, Encoding.UTF8.GetBytes(Convert.ToString(DateTimeHelper.GetMillisecondsFrom1970(valueData) / 1000)));
        }

        private static byte[] Encode(BTDataType dataType, short valueData)
        {
            // Two bytes in platform byte order; DecodeInt reads them back the same way.
            return ConnectiondataConverter.Encode(dataType, BitConverter.GetBytes(valueData));
        }

        private static byte[] Encode(BTDataType dataType, float valueData)
        {
            return ConnectiondataConverter.Encode(dataType, BitConverter.GetBytes(valueData));
        }

        private static byte[] Encode(BTDataType dataType, string valueData)
        {
            // Null is passed on as null, so the record is dropped rather than sent with an empty
            // value.
            return ConnectiondataConverter.Encode(dataType, valueData == null ? null : Encoding.UTF8.GetBytes(valueData));
        }

        private static byte[] Encode(BTDataType dataType, byte valueData)
        {
            return ConnectiondataConverter.Encode(dataType, new byte[] { valueData });
        }

        private static byte[] Encode(BTDataType dataType, byte[] valueData)
        {
            // Null values produce no bytes at all, which removes the field from the concatenated
            // payload.
            if (valueData == null)
            {
                return new byte[0];
            }
            int length = valueData.Length;
            // The length byte must also count the type byte, so values longer than 254 bytes are
            // cut to 254 and a warning is logged.
            if (length + 1 > 255)
            {
                Logging.Instance.Log($"{dataType}: Value too long for sending to lubricator!", LogLevel.Warn);
                length = 255 - 1;
            }

            // Layout is [length+1][type][value...]; e.g. a two-byte value 0x41 0x42 gives {3,
            // type, 0x41, 0x42}.
            byte[] buffer = new byte[length + 2];
            buffer[0] = (byte)(length + 1);
            buffer[1] = (byte)dataType;
            Array.Copy(valueData, 0, buffer, 2, length);

            return buffer;
        }

        #endregion encoding

        #region decoding

        public static LubricatorConnectionData Decode(byte[] receivedBytes, int startIndex, LubricatorConnectionData baseData = null)
        {
            try
            {
                // Without baseData a fresh object is filled; with it, the given object is updated
                // in place and returned.
                if (baseData == null)
                {
                    baseData = new LubricatorConnectionData();
                }
                int position = startIndex;
                while (position < receivedBytes.Length)
                {
                    // The length byte covers type plus value, so the whole record occupies length
                    // + 1 bytes including the length byte itself.
                    byte length = receivedBytes[position];
                    // A record that runs past the end of the array means the payload is truncated.
                    if (position + length + 1 > receivedBytes.Length)
                    {
                        throw new ArgumentException("The payload is cut and does not include the entire data defined by length.");
                    }
                    // The value starts two bytes after the length byte and is length - 1 bytes
                    // long. Example: {3, t, a, b} at position 0 passes a and b, and position then
                    // moves to 4.
                    SetValueToConnectionData((BTDataType)receivedBytes[position + 1], receivedBytes, position + 2, length - 1, baseData);
                    position += length + 1;
                }
                return baseData;
            }
            catch (Exception e)
            {
                // Every failure, including unknown types and truncation, surfaces as one
                // ArgumentException that carries the cause as its inner exception.
                throw new ArgumentException("Unable to extract Connectiondata from received byte array.", e);
            }
        }

        private static void SetValueToConnectionData(BTDataType dataType, byte[] receivedBytes, int startIndex, int length, LubricatorConnectionData connectionData)
        {
            // Each case converts the raw value with the matching helper; 'All' and any type
            // without a case throw, which aborts the whole decode.
            switch (dataType)
            {
                case BTDataType.All:
                    throw new ArgumentException("Unexpectedly encounterd BTDataType 'All' in received message when trying to set a ConnectionData property.");

                case BTDataType.ActualTemperature:
                    connectionData.ActualTemperature = (sbyte)DecodeByte(receivedBytes, startIndex, length);
                    break;

                case BTDataType.Area:
                    connectionData.Area = DecodeString(receivedBytes, startIndex, length);
                    break;

                case BTDataType.BatteryLevel:
                    connectionData.BatteryLevel = DecodeInt(receivedBytes, startIndex, length);
                    break;

                case BTDataType.DeviceState:
                    connectionData.DeviceState = (LubricatorStatus)DecodeByte(receivedBytes, startIndex, length);
                    break;

                case BTDataType.DeviceType:
                    connectionData.LubricationSystem = (LubricatorType)DecodeByte(receivedBytes, startIndex, length);
                    break;

                case BTDataType.DispenseValue:
                    connectionData.DispenserValue = DecodeFloat(receivedBytes, startIndex, length);
                    break;

                case BTDataType.LastExchange:
                    // Timestamps are stored as milliseconds in the underscore-prefixed fields,
                    // converted by DecodeTransmissionTimestamp.
                    connectionData._LastExchangeTimestamp = DecodeDateTime(receivedBytes, startIndex, length);
                    break;

                case BTDataType.LcSize:
                    connectionData.LcSize = (LubricatorCanisterType)DecodeByte(receivedBytes, startIndex, length);
                    break;

                case BTDataType.Lubricant:
                    connectionData.Lubricant = DecodeString(receivedBytes, startIndex, length);
                    break;

                case BTDataType.MacAddress:
                    // The MAC address is rendered as dash-separated hex pairs rather than decoded
                    // as text, e.g. bytes 0xA1 0x02 give "A1-02".
                    connectionData.MacAddress = DecodeString(receivedBytes, startIndex, length, true);
                    break;

                case BTDataType.MaxTemperature:
                    connectionData.MaxTemperature = (sbyte)DecodeByte(receivedBytes, startIndex, length);
                    break;

                case BTDataType.MinTemperature:
                    connectionData.MinTemperature = (sbyte)DecodeByte(receivedBytes, startIndex, length);
                    break;

                case BTDataType.NextExchange:
                    connectionData._NextExchangeTimestamp = DecodeDateTime(receivedBytes, startIndex, length);
                    break;

                case BTDataType.NumberPurges:
                    connectionData.NumberPurges = DecodeInt(receivedBytes, startIndex, length);
                    break;

                case BTDataType.OverallDispenseValue:
                    connectionData.OverallDispenserValue = DecodeFloat(receivedBytes, startIndex, length);
                    break;

                case BTDataType.PinTimeout:
                    connectionData.PinTimeOut = DecodeByte(receivedBytes, startIndex, length);
                    break;

                case BTDataType.Plant:
                    connectionData.Plant = DecodeString(receivedBytes, startIndex, length);
                    break;

                case BTDataType.Point:
                    connectionData.Point = DecodeString(receivedBytes, startIndex, length);
                    break;

                case BTDataType.PurgeStatus:
                    connectionData.PurgeState = (LubricatorConnectionData.ePurgeState)DecodeByte(receivedBytes, startIndex, length);
                    break;

                case BTDataType.RemainingVolume:
                    connectionData.RemainingVolume = DecodeFloat(receivedBytes, startIndex, length);
                    break;

                case BTDataType.RemoteRssi:
                    connectionData.ReceptionValue = (sbyte)DecodeByte(receivedBytes, startIndex, length);
                    // The same RSSI value feeds both reception properties.
                    connectionData.ReceptionValueLubricator = connectionData.ReceptionValue;
                    break;

                case BTDataType.SwVersion:
                    connectionData.SwVersion = DecodeString(receivedBytes, startIndex, length);
                    break;

                case BTDataType.TimeSetting:
                    connectionData.SetPeriod = DecodeByte(receivedBytes, startIndex, length);
                    break;

                case BTDataType.TxPower:
                    connectionData.TxPower = (sbyte)DecodeByte(receivedBytes, startIndex, length);
                    break;

                default:
                    throw new ArgumentException(string.Format("Encountered unexpected BTDataType '{0}' when trying to decode ConnectionData from bluetooth message.", dataType));
            }
        }

        private static long DecodeDateTime(byte[] receivedBytes, int startIndex, int length)
        {
            return DecodeTransmissionTimestamp(Encoding.UTF8.GetString(receivedBytes, startIndex, length));
        }

        private static short DecodeInt(byte[] receivedBytes, int startIndex, int length)
        {
            // A length other than 2 is only logged; two bytes are still read from startIndex.
            if (length != 2)
            {
                Logging.Instance.Log(string.Format("Received unexpected length '{0}' for type Int16. Ignoring length ...", length), LogLevel.Warn);
            }
            return BitConverter.ToInt16(receivedBytes, startIndex);
        }

        private static float DecodeFloat(byte[] receivedBytes, int startIndex, int length)
        {
            // A length other than 4 is only logged; four bytes are still read from startIndex.
            if (length != 4)
            {
                Logging.Instance.Log(string.Format("Received unexpected length '{0}' for type float. Ignoring length ...", length), LogLevel.Warn);
            }
            return BitConverter.ToSingle(receivedBytes, startIndex);
        }

        private static string DecodeString(byte[] receivedBytes, int startIndex, int length, bool onlyBitConvert = false)
        {
            if (onlyBitConvert)
            {
                return BitConverter.ToString(receivedBytes, startIndex, length);
            }
            return Encoding.UTF8.GetString(receivedBytes, startIndex, length);
        }

        private static byte DecodeByte(byte[] receivedBytes, int startIndex, int length)
        {
            // Only the first value byte is used, and length is ignored.
            return receivedBytes[startIndex];
        }

        private static long DecodeTransmissionTimestamp(string encodedTimestamp)
        {
            try
            {
                // Plain integer text is read as seconds, so "12" becomes 12000 ms.
                return Convert.ToInt64(encodedTimestamp) * 1000;
            }
            catch (FormatException)
            {
                // new ID-Set has no time on base, so no milli time for parsing!
                if (DateTime.TryParse(encodedTimestamp, out DateTime valueDate))
                {
                    // Non-numeric text falls back to a date parse under the current culture,
                    // converted to milliseconds. If that parse fails, the method falls through to
                    // return 0, and other errors such as overflow also give 0.
                    return DateTimeHelper.GetMillisecondsFrom1970(valueDate);
                }
            }
            catch (Exception)
            {
                return 0;
            }
            return 0;
        }

        #endregion decoding
    }
}
