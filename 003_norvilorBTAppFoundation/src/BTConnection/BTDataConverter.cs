/*
 * Frames and parses the ASCII messages exchanged with a BLE lubricator. Each message is the
 * 10-byte prefix, then the command byte and a 3-byte payload length as uppercase hex, then the
 * payload as hex, so every payload byte takes two ASCII bytes. Encoding gets the payload from
 * ConnectiondataConverter or PinConverter and the length from PayloadLengthConverter. Decoding
 * reads the header fields at fixed offsets and hands the payload back to those same converters.
 */
using System;
using System.Linq;
using System.Text;
using NLog;
using norvilor.BTApp.Foundation.BTConnection;
using norvilor.BTApp.Foundation.Models;

namespace norvilor.BTApp.Foundation.BTConnection
{
    internal static class BTDataConverter
    {
        #region Members

        private const string DataPrefix = "Helloperma"; // 10 byte
        /// <summary>
        /// Prefix as ASCII bytes; received buffers are compared against it byte by byte.
        /// </summary>
        private static byte[] DataPrefixEncoded;
        private const int NumberOfBytesCommand = 2; // encoded hex: "01" bzw. "F1"
        private const int NumberOfBytesPayloadLength = 6; // encoded hex: "000015" for payloadlength = 21
        /// <summary>
        /// Header size in received ASCII bytes, 10 + 2 + 6 = 18; the hex payload starts at this
        /// index.
        /// </summary>
        private static int NumberOfBytesBeforePayload;

        private const int maxDataCount = 1024;

        #endregion Members

        #region Constructor

        static BTDataConverter()
        {
            DataPrefixEncoded = Encoding.ASCII.GetBytes(DataPrefix);
            NumberOfBytesBeforePayload = DataPrefixEncoded.Length + NumberOfBytesCommand + NumberOfBytesPayloadLength;
        }

        #endregion Constructor

        #region Methods

        internal static string EncodeToString(BTData data)
        {
            byte[] payloadPrefixedByLength;
            // Pin messages build their payload from status and PIN; every other command builds it
            // from data type and connection data. Example: GetData with type All encodes as the
            // prefix, the command's two hex digits, then "000000".
            if (data.Command == BTCommand.Pin)
            {
                payloadPrefixedByLength = GetPayloadPrefixedByLength(data.PinStatus.Value, data.Pin);
            }
            else
            {
                payloadPrefixedByLength = GetPayloadPrefixedByLength(data.Command, data.DataType, data.ConnectionData);
            }
            return DataPrefix + HexConverter.Encode((byte)data.Command) + HexConverter.Encode(payloadPrefixedByLength);
        }

        internal static byte[] EncodeToByteArray(BTData data)
        {
            // ASCII is enough here because the prefix and all hex digits are ASCII characters.
            return Encoding.ASCII.GetBytes(EncodeToString(data));
        }

        internal static bool DecodeCompleteMessage(byte[] receivedBytes, out BTData data, out int messageLength, LubricatorConnectionData dataToOverwrite)
        {
            try
            {
                // A buffer shorter than the full prefix or the 18-byte header is not yet a
                // message; returning false with length -1 lets the caller wait for more bytes.
                if (!StartsAsPermaMessage(receivedBytes, completeCheck: true) || !HasMinimumLength(receivedBytes))
                {
                    data = null;
                    messageLength = -1;
                    return false;
                }

                data = new BTData();

                data.Command = RetrieveCommand(receivedBytes);

                // The announced length counts decoded bytes, so the hex payload spans twice as
                // many ASCII bytes: a length of 21 needs 42 bytes after the header, 60 in total.
                var payloadLength = RetrievePayloadLength(receivedBytes);
                // Fewer bytes than announced means the message is still incomplete.
                if (receivedBytes.Length - NumberOfBytesBeforePayload < payloadLength * 2)
                {
                    data = null;
                    messageLength = -1;
                    return false;
                }
                else if (receivedBytes.Length - NumberOfBytesBeforePayload > payloadLength * 2)
                {
                    // Extra bytes are accepted only if they begin like another message, where a
                    // partial prefix also counts; messageLength then marks where that next message
                    // starts. Any other surplus is treated as corrupt.
                    if (StartsAsPermaMessage(receivedBytes, completeCheck: false, payloadLength * 2 + NumberOfBytesBeforePayload))
                    {
                        messageLength = payloadLength * 2 + NumberOfBytesBeforePayload;
                    }
                    else
                    {
                        throw new ArgumentException("Received data stream is greater than announced content length.");
                    }
                }
                else
                {
                    messageLength = receivedBytes.Length;
                }

                // Decodes only this message's payload and leaves out any message that follows it.
                byte[] payload = HexDecode(receivedBytes, NumberOfBytesBeforePayload, messageLength - NumberOfBytesBeforePayload);

                if (data.Command == BTCommand.Ack)
                {
                    if (payload.Length > 0)
                    {
                        Logging.Instance.Log("Received 'Ack'-command, unexpectedly followed by content.", LogLevel.Warn);
                    }
                }
                else if (data.Command == BTCommand.Pin)
                {
                    if (payload.Length == 0)
                    {
                        throw new ArgumentException("Received data stream with PIN-command does not contain PIN status.");
                    }
                    // Payload byte 0 holds the status; for the two timer statuses, bytes 1 and 2
                    // also hold the timeout.
                    data.PinStatus = PinConverter.DecodePinStatus(payload, 0);
                    if (data.PinStatus != null && (data.PinStatus == PinStatus.StartTimer || data.PinStatus == PinStatus.TimerEtended))
                    {
                        data.TimeOut = PinConverter.DecodeTimeout(payload, 1);
                    }
                }
                else // build data-part for "GetData", "SetData" and "NotifyDataChanged"
                {
                    data.ConnectionData = ConnectiondataConverter.Decode(payload, 0, dataToOverwrite);
                }
                return true;
            }
            catch (Exception e)
            {
                // After logging, the out values are reset and the exception is rethrown, so
                // callers see decoding failures as exceptions and an incomplete buffer as a plain
                // false.
                Logging.Instance.LogException(e);
                data = null;
                messageLength = -1;
                throw;
            }
        }

        #endregion Methods

        #region Parse BLE-message

        private static byte[] GetPayloadPrefixedByLength(BTCommand command, BTDataType dataType, LubricatorConnectionData connectionData)
        {
            byte[] rawData;
            // GetData for a single type carries the command and type bytes as its payload, and
            // SetData carries the full TLV record list. All other commands send an empty payload,
            // whose length encodes as "000000".
            switch (command)
            {
                case BTCommand.GetData:
                    if (dataType == BTDataType.All)
                    {
                        rawData = new byte[0];
                    }
                    else
                    {
                        rawData = new byte[] { (byte)command, (byte)dataType }; // --> "F1 14"
                    }
                    break;

                case BTCommand.SetData:
                    rawData = ConnectiondataConverter.Encode(connectionData);
                    break;

                default:
                    rawData = new byte[0];
                    break;
            }
            return PayloadLengthConverter.Encode(rawData.Length).Concat(rawData).ToArray(); // --> "000002 F114"
        }

        private static byte[] GetPayloadPrefixedByLength(PinStatus pinStatus, string pin)
        {
            byte[] rawData = PinConverter.EncodePin(pinStatus, pin);
            return PayloadLengthConverter.Encode(rawData.Length).Concat(rawData).ToArray();
        }

        /// <summary>
        /// With completeCheck false, a buffer that ends partway through the prefix still returns
        /// true if the bytes present match, so a trailing fragment of the next message counts as a
        /// message start. With completeCheck true, the whole prefix must fit after startIndex.
        /// </summary>
        internal static bool StartsAsPermaMessage(byte[] receivedBytes, bool completeCheck = false, int startIndex = 0)
        {
            try
            {
                if (receivedBytes == null
                    || (completeCheck && receivedBytes.Length - startIndex < DataPrefixEncoded.Length))
                {
                    return false;
                }
                for (int i = startIndex; i - startIndex < DataPrefixEncoded.Length && i < receivedBytes.Length; i++)
                {
                    if (receivedBytes[i] != DataPrefixEncoded[i - startIndex])
                    {
                        return false;
                    }
                }
                return true;
            }
            catch (Exception)
            {
                Logging.Instance.Log("Failed to analyze if received BT-message is perma-message.", LogLevel.Warn);
                return false;
            }
        }

        private static byte[] HexDecode(byte[] receivedBytes, int startIndex, int count)
        {
            // Reads count ASCII hex characters and converts them into count/2 bytes; an odd count
            // or a non-hex character makes HexConverter throw.
            return HexConverter.Decode(Encoding.ASCII.GetString(receivedBytes, startIndex, count)).ToArray();
        }

        private static BTCommand RetrieveCommand(byte[] receivedBytes)
        {
            // The command sits right after the prefix as two hex digits, i.e. one byte.
            byte[] b = HexDecode(receivedBytes, DataPrefixEncoded.Length, NumberOfBytesCommand);
            if (Enum.IsDefined(typeof(BTCommand), b[0]))
            {
                return (BTCommand)b[0];
            }
            // An unknown command byte throws, and DecodeCompleteMessage logs the exception and
            // rethrows it.
            throw new ArgumentException("Encountered invalid command-byte in received message.");
        }

        private static int RetrievePayloadLength(byte[] receivedBytes)
        {
            // The six hex digits after the command decode to the three big-endian length bytes.
            byte[] bytesPayloadLength = HexDecode(receivedBytes, DataPrefixEncoded.Length + NumberOfBytesCommand, NumberOfBytesPayloadLength);
            return PayloadLengthConverter.Decode(bytesPayloadLength);
        }

        #endregion Parse BLE-message

        #region Validation

        /// <returns>true, if the given byte-array is long enough to hold prefix, command and payload length; otherwise false</returns>
        /// <remarks>Does not guarantee data integration!</remarks>
        private static bool HasMinimumLength(byte[] receivedBytes)
        {
            // Same value as NumberOfBytesBeforePayload; a message with an empty payload is exactly
            // this long.
            return receivedBytes.Length >= DataPrefixEncoded.Length + NumberOfBytesCommand + NumberOfBytesPayloadLength;
        }

        #endregion Validation
    }
}
