using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using norvilor.BTApp.Foundation.BTConnection;
using norvilor.BTApp.Foundation.Models;
using norvilor.BTApp.Foundation.Support;
using System.Threading;
using NLog;

namespace norvilor.BTApp.Foundation
{
    /// <summary>
    /// This is a singleton that owns the framing of incoming Bluetooth bytes and allows at most one
    /// outstanding request/acknowledge pair.
    /// </summary>
    public class DataTransfer
    {
        public static DataTransfer Instance { get; } = new DataTransfer();

        // The communication of data should maximal last this time, otherwise the semaphore passes for the next command to send. 
        // Actually, the semaphore is used to protect race conditions.
        private const int getDataSemaphoreTimeout = 4000;

        #region BLE

        public event EventHandler<LubricatorConnectionData> NewDataReceived;
        public event EventHandler<BTConnection.BTCommand> AckReceivedEvent;
        public event EventHandler<PinStatus> PinStatusEvent;
        public event EventHandler<Exception> CommunicationError;

        public norvilor.BTApp.Foundation.BTConnection.PinStatus PinState { get; set; }

        public UInt16 PinTimeOut { get; set; }

        public string Pin { get; set; } = "0000";

        /// <summary>
        /// Contains the message currently being received. 
        /// This field is thread safe & MUST NOT be accessed without obtaining a readLock from receivedDataCompleteLock
        /// </summary>
        List<byte> receivedDataComplete = new List<byte>();

        SemaphoreSlim getDataSemaphore = new SemaphoreSlim(1, 1);


        #endregion

        #region constructor
        private DataTransfer()
        {
            CommunicationManager.Instance.ConnectionChanged += HandleConnectionChanged;
        }
        #endregion

        public LubricatorConnectionData ConnectionData = new LubricatorConnectionData();

        #region internal methods
        public async Task SendAsync(BTData data)
        {
            // Sending an Ack frees the slot taken by the previous request. SetData and
            // Pin skip the semaphore entirely, so they are never delayed by a pending request.
            if(data.Command == BTCommand.Ack)
            {
                SafelyReleaseSemaphore(getDataSemaphore);
            }
            else if (data.Command != BTCommand.SetData && data.Command != BTCommand.Pin)
            {
                Logging.Instance.Log($"BTDATA: Requesting semaphore access for '{data.Command.ToString()}' ...", LogLevel.Trace);
                // WaitAsync returns false after the four seconds and the send goes ahead anyway,
                // so a lost acknowledgement delays the next command but never blocks it. The
                // semaphore is never held after a time-out, so the later Ack release only fires if
                // CurrentCount is zero.
                if (!await getDataSemaphore.WaitAsync(getDataSemaphoreTimeout))
                {

                    Logging.Instance.Log($"BTDATA: Let semaphore pass for command '{data.Command.ToString()}' due to time-out.", LogLevel.Warn);
                }
            }

            Logging.Instance.Log($"BTDATA: -> command: {data.Command.ToString()}", LogLevel.Info);

            try
            {
                await DependencyService.Get<IBluetoothNative>().SendAsync(data);
            }
            catch (Exception e)
            {
                Logging.Instance.Log("BTDATA: Resetting data transfer due to error while sending.", LogLevel.Error);
                Logging.Instance.LogException(e);

                // In case of an error, we clean up the two flags to reset the sending mechanism.
                lock (receivedDataCompleteLock)
                {
                    receivedDataComplete.Clear();
                }
                SafelyReleaseSemaphore(getDataSemaphore);
                CommunicationError?.Invoke(this, e);
            }
        }

        /// <summary>
        /// Entry point for all data received.
        /// </summary>
        /// <param name="receivedData"></param>
        public void HandleIncomingData(byte[] receivedData)
        {
            lock (receivedDataCompleteLock)
            {
                try
                {
                    // A fragment either opens a new message or continues the buffered one. A start
                    // while data is buffered, or a continuation with an empty buffer, breaks
                    // framing and is raised as an error.
                    bool startsNewMessage = BTDataConverter.StartsAsPermaMessage(receivedData);
                    bool currentlyWaitingForMessageStart = receivedDataComplete.Count == 0;
                    if (startsNewMessage)
                        isInErrorState = false;  // delete previous state since we successfully received a new message

                    if (startsNewMessage && !currentlyWaitingForMessageStart)
                    {
                        throw new InvalidOperationException("Received start of new BT data message while expecting remaining fragments of previously started message.");
                    }
                    else if (!startsNewMessage && currentlyWaitingForMessageStart)
                    {
                        throw new InvalidOperationException("Received BT data message fragment while expecting start of new message.");
                    }

                    if (startsNewMessage)
                    {
                        // parse complete start message
                        BTData btData;
                        int parsedLength;
                        if (BTData.ParseCompleteMessage(receivedData, out btData, out parsedLength, ConnectionData))
                        {
                            //  message complete
                            HandleReceivedBTData(btData);

                            // check if there are more messages in array
                            if (parsedLength < receivedData.Length)
                                HandleIncomingData(receivedData.Skip(parsedLength).ToArray());

                        }
                        else
                        {
                            // message not complete -> append to receive buffer
                            receivedDataComplete.AddRange(receivedData);
                            Logging.Instance.Log("BTDATA: Received incomplete command part - waiting for rest ...", LogLevel.Trace);
                        }
                    }
                    else
                    {
                        // concatenate messages
                        receivedDataComplete.AddRange(receivedData);
                        byte[] dataComplete = receivedDataComplete.ToArray();

                        // chek if we now have a new start message
                        if (!BTDataConverter.StartsAsPermaMessage(dataComplete))
                        {
                            throw new InvalidOperationException("Received BT data message fragment while expecting start of new message.");
                        }

                        // parse complete message
                        BTData btData;
                        int parsedLength;
                        if (BTData.ParseCompleteMessage(dataComplete, out btData, out parsedLength, ConnectionData))
                        {
                            // message complete
                            HandleReceivedBTData(btData);

                            // check if there are more messages in array
                            if (parsedLength < dataComplete.Length)
                                HandleIncomingData(dataComplete.Skip(parsedLength).ToArray());

                        }
                        else
                        {
                            // not complete -> just wait for next command
                            Logging.Instance.Log("BTDATA: Received incomplete command part - waiting for rest ...", LogLevel.Trace);
                        }
                    }

                }
                catch (Exception e)
                {
                    // Only the first failure of an episode is logged and reported. Further bad
                    // fragments before the next message start are dropped silently, so one broken
                    // stream raises a single CommunicationError.
                    if (!isInErrorState)
                    {
                        isInErrorState = true;

                        Logging.Instance.Log("BTDATA: Resetting data transfer due to error while receiving.", LogLevel.Error);
                        Logging.Instance.LogException(e);

                        // In case of an error, we clean up all flags to reset the sending mechanism.
                        receivedDataComplete.Clear();
                        SafelyReleaseSemaphore(getDataSemaphore);
                        CommunicationError?.Invoke(this, e);
                    }
                    
                }
            }
        }

        private bool isInErrorState = false;

        private void HandleReceivedBTData(BTData data)
        {
            Logging.Instance.Log($"BTDATA: <- command: {data.Command.ToString()}", LogLevel.Info);

            // Clear buffer anyway
            receivedDataComplete.Clear();

            // The Pin case is placed after default, but C# matches by value, so Pin messages still
            // go to their own case.
            switch (data.Command)
            {
                case BTCommand.Ack:
                    AckReceivedEvent?.Invoke(this, BTCommand.Ack);
                    break;

                default:
                    if (data.ConnectionData != null)
                    {
                        ConnectionData = data.ConnectionData;
                        // ConnectionData is replaced wholesale by the parsed object, and listeners
                        // get that same instance.
                        NewDataReceived?.Invoke(this, ConnectionData);
                    }
                    else
                    {
                        Logging.Instance.Log($"Supressed request for updated ConnectionData which is null - BTData-Command: {data.Command.ToString()}; complete data: {data.ToString()}", LogLevel.Warn);
                    }
                    break;

                case BTCommand.Pin:
                    // we fire new data event so that the viewmodel can show detailed pin information to the user
                    NewDataReceived?.Invoke(this, ConnectionData);

                    // This assumes every Pin message carries a PinStatus; Value throws if it is
                    // null. The time-out is optional and keeps its last value when absent.
                    PinState = data.PinStatus.Value;
                    if (data.TimeOut != null)
                    {
                        PinTimeOut = data.TimeOut.Value;
                    }

                    PinStatusEvent?.Invoke(this, PinState);
                    break;
            }
        }

        void HandleConnectionChanged(object sender, LubricatorConnectionState e)
        {
            if (e == LubricatorConnectionState.NotConnected)
            {
                Logging.Instance.Log("BTDATA: Resetting data transfer due to connection loss.", LogLevel.Info);

                // In case of disconnection, we clean up the two flags to reset the sending mechanism.
                // The lock keeps a message being framed from landing after the reset.
                lock (receivedDataCompleteLock)
                {
                    receivedDataComplete.Clear();
                    SafelyReleaseSemaphore(getDataSemaphore);
                    // The next lubricator's data must not be read over this one's.
                    ConnectionData = new LubricatorConnectionData();
                }
            }
        }

        private void SafelyReleaseSemaphore(SemaphoreSlim semaphore)
        {
            try
            {
                // The check-then-release is not atomic. A concurrent release can still push the
                // count past its maximum of one, and the catch absorbs that
                // SemaphoreFullException.
                if(semaphore.CurrentCount == 0)
                {
                    semaphore.Release();
                    Logging.Instance.Log("BTDATA: Semaphore released.", LogLevel.Trace);
                }
                
            }
            catch(Exception)
            {
                Logging.Instance.Log("BTDATA: Failed to release semaphore (already at maximum capacity).", LogLevel.Warn);
                // Do nothing -> semaphore was already released somehow, e.g. by connection change 
            }
        }

        private object receivedDataCompleteLock = new object();

        #endregion




    }
}
