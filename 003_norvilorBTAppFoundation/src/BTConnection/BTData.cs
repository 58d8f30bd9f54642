using System;
using System.Linq;
using norvilor.BTApp.Foundation.Models;

namespace norvilor.BTApp.Foundation.BTConnection
{
    /// <summary>
    /// One Bluetooth message: either a command with optional connection data, or a PIN message.
    /// Encoding and parsing are delegated to BTDataConverter.
    /// </summary>
    public class BTData
    {
        #region Properties

        public BTCommand Command { get; internal set; }

        public BTDataType DataType { get; internal set; }

        public LubricatorConnectionData ConnectionData { get; internal set; }

        /// <remarks>always set for Pin, never set otherwise</remarks>
        public PinStatus? PinStatus { get; internal set; }

        /// <remarks>always set for Pin, never set otherwise</remarks>
        public string Pin { get; internal set; }

        /// <remarks>set if receveived from lubricator<br/>Starttime for new pin</remarks>
        public ushort? TimeOut { get; internal set; }

        #endregion Properties

        #region Constructors

        /// <remarks>needed for internal parsing</remarks>
        internal BTData() { }

        /// <summary>Build up a object that can send data to a ble lubricator</summary>
        /// <remarks>Use cartesian constructor instead for command Pin.</remarks>
        /// <param name="command">must not be 'None' or 'Pin'</param>
        /// <param name="dataType">must be 'All' if used with 'SetData'</param>
        /// <param name="connectionData">must not be null if used with 'SetData'</param>
        /// <exception cref="System.ArgumentException">command is 'None'</exception>
        /// <exception cref="System.ArgumentNullException">command is 'SetData' and connectionData is null</exception>
        /// <exception cref="System.InvalidOperationException">command is 'SetData' and dataType is not 'All'</exception>
        public BTData(BTCommand command, BTDataType dataType = BTDataType.All, LubricatorConnectionData connectionData = null)
        {
            // The order of these checks decides which exception is thrown when several rules are
            // broken. For example, SetData with no data and a single data type throws
            // ArgumentNullException.
            if (command == BTCommand.None)
            {
                throw new ArgumentException("Command must not be 'None'.", nameof(command));
            }
            if (command == BTCommand.Pin)
            {
                throw new ArgumentException("For working with command 'Pin', use constructor 'BTDataStream(PinStatus status, string pin)' instead.");
            }
            if (command == BTCommand.SetData && connectionData == null)
            {
                throw new ArgumentNullException(nameof(connectionData), "When using command 'SetData', parameter 'connectionData' must not be null.");
            }
            if (command == BTCommand.SetData && dataType != BTDataType.All)
            {
                throw new InvalidOperationException("Command 'SetData' only works with entire dataset (dataType = 'All').");
            }

            Command = command;
            DataType = dataType;
            ConnectionData = connectionData;

            // Cleared explicitly, so a non-PIN message never carries PIN fields.
            PinStatus = null;
            Pin = null;
        }

        /// <remarks>if you only want so set back pin to 'NotSet', but have no valid PIN, use pin string of 4 fours, i.e. "4444"</remarks>
        /// <param name="status">'aprroved' and 'rejected' only for lubricator<br/>app use 'TryAgain' => 'rejected'</param>
        /// <param name="pin">must be a 4-digit string, each digit representing the numbers 0 - 9, i.e. "5821" or "0407"</param>
        public BTData(PinStatus status, string pin)
        {
            if (pin == null)
            {
                throw new ArgumentNullException(nameof(pin));
            }
            // The PIN must be exactly four characters; "123" or "12345" throw.
            if (pin.Length != 4 || !pin.All(char.IsDigit))
            {
                throw new ArgumentException("'pin' must only contain 4 numbers.");
            }

            // DataType is fixed to All; the PIN payload does not use it.
            Command = BTCommand.Pin;
            DataType = BTDataType.All;
            ConnectionData = null;

            PinStatus = status;
            Pin = pin;
        }

        #endregion Constructors

        #region Methods

        public override string ToString()
        {
            // Returns the full wire text with the prefix included, not a readable dump.
            return BTDataConverter.EncodeToString(this);
        }

        public byte[] ToByteArray()
        {
            return BTDataConverter.EncodeToByteArray(this);
        }

        /// <remarks>dataToOverwrite is only needed when calling this method for parsing a logging file</remarks>
        public static bool ParseCompleteMessage(byte[] receivedBytes, out BTData data, out int messageLength, LubricatorConnectionData dataToOverwrite = null)
        {
            // Returns false when the buffer does not start a message or is still incomplete, and
            // throws when it is malformed. messageLength tells how many bytes to drop before
            // parsing the next message.
            return BTDataConverter.DecodeCompleteMessage(receivedBytes, out data, out messageLength, dataToOverwrite);
        }

        #endregion Methods
    }
}
