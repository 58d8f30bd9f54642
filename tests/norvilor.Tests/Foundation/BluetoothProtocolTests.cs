/*
 * Tests how the Foundation turns lubricator advertisements into broadcast data and how it parses
 * protocol frames, both whole and split across several Bluetooth fragments. Encoding a sample
 * broadcast or frame and reading it back checks that the two directions agree. Most frame tests
 * feed bytes to the shared DataTransfer singleton and watch its events, so every handler is
 * removed in a finally block. That keeps one test from seeing another's events. The last test
 * checks that MultiSignalTask removes its handlers when a signal fires while it is still
 * subscribing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using norvilor.BTApp.Foundation;
using norvilor.BTApp.Foundation.BTConnection;
using norvilor.BTApp.Foundation.Models;
using norvilor.BTApp.Foundation.Support;
using Xunit;

namespace norvilor.Tests.Foundation
{
    /// <summary>
    /// Advertisements, protocol frames and their framing over fragments, as the Foundation reads
    /// them from a lubricator.
    /// </summary>
    public class BluetoothProtocolTests
    {
        public BluetoothProtocolTests()
        {
            // Logging is static and shared by every test class, so it is initialized only once per
            // run.
            if (!Logging.IsInitialized)
            {
                Logging.Initialize(Path.Combine(Path.GetTempPath(), "norvilor.Tests"));
            }
        }

        /// <summary>
        /// A fresh random six-character id for each call, so a decoded id can only match if it
        /// really passed through the encoding.
        /// </summary>
        private static LubricatorBroadcastData Broadcast() => new LubricatorBroadcastData
        {
            LubricatorId = Randomization.GenerateRandomId(6),
            Rssi = -60,
            TxPowerLevel = -8,
            Drive = LubricatorType.STAR,
            CanisterSize = LubricatorCanisterType.LC250,
            RunTimeBase = RunTimeBaseUnit.MONTHS,
            RunTimeValue = 6,
            LcLevel = 125,
            Status = LubricatorStatus.Ok
        };

        private static byte[] Ascii(string text) => Encoding.ASCII.GetBytes(text);

        [Fact]
        public void Advertisement_IsDecodedToBroadcastData()
        {
            var sent = Broadcast();

            // Encoding and decoding the same broadcast checks that the two directions agree field
            // by field, not each one on its own.
            var received = Advertisment.GetBroadcastData(Advertisment.EncodeAdvertisment(sent));

            Assert.NotNull(received);
            Assert.Equal(sent.LubricatorId, received.LubricatorId);
            Assert.Equal(LubricatorType.STAR, received.Drive);
            Assert.Equal(LubricatorCanisterType.LC250, received.CanisterSize);
            Assert.Equal(RunTimeBaseUnit.MONTHS, received.RunTimeBase);
            Assert.Equal(6, received.RunTimeValue);
            Assert.Equal(125, received.LcLevel);
            Assert.Equal(LubricatorStatus.Ok, received.Status);
            Assert.Equal(-60, received.Rssi);
            Assert.Equal(91, received.RemainingPeriod); // half of 250 cm3 over 6 months of 30.4 days
        }

        [Fact]
        public void Advertisement_WithUndefinedDriveType_IsRejected()
        {
            // The mask keeps the low four bits of that byte and sets the high four to 9, so only
            // the drive part changes.
            var bytes = Advertisment.EncodeAdvertisment(Broadcast());
            // name field (7 bytes), power field (3), then length, type, MAC (6) and level (2)
            // before the drive/canister byte
            bytes[20] = (byte)(0x90 | (bytes[20] & 0x0F));

            Assert.Null(Advertisment.GetBroadcastData(bytes));
        }

        [Fact]
        public void Advertisement_OfAnotherDevice_IsNotDecoded()
        {
            // flags and a name, zero padded to 31 bytes as scanned, then the RSSI byte
            var flagsAndName = new byte[] { 2, 0x01, 0x06, 5, 0x09, (byte)'T', (byte)'a', (byte)'g', (byte)'1' };
            // Nine bytes of fields plus 22 zero bytes make the 31-byte record, and the RSSI byte
            // makes 32 in all.
            Assert.Null(Advertisment.GetBroadcastData(flagsAndName.Concat(new byte[31 - flagsAndName.Length]).Concat(new byte[] { 0xC4 }).ToArray()));
            // a short manufacturer field, and a field longer than the record
            Assert.Null(Advertisment.GetBroadcastData(new byte[] { 2, 0x01, 0x06, 5, 0xFF, 0x4C, 0x00, 0x10, 0x02, 0xC4 }));
            // The length byte 26 claims more bytes than the ten-byte array holds, so the decoder
            // must stop rather than read past the end.
            Assert.Null(Advertisment.GetBroadcastData(new byte[] { 2, 0x01, 0x06, 26, 0xFF, 0x4C, 0x00, 0x02, 0x15, 0xC4 }));
        }

        [Fact]
        public void SetDataFrame_IsParsedBack()
        {
            var connectionData = new LubricatorConnectionData
            {
                Plant = "Plant 1",
                Area = "Hall 2",
                Point = "Pump 3",
                Lubricant = "SF01",
                LcSize = LubricatorCanisterType.LC120,
                RemainingVolume = 80
            };
            var frame = new BTData(BTCommand.SetData, BTDataType.All, connectionData).ToByteArray();

            // The frame holds exactly one message, so the reported length must cover every byte of
            // it.
            Assert.True(BTData.ParseCompleteMessage(frame, out var parsed, out var length));

            Assert.Equal(frame.Length, length);
            Assert.Equal(BTCommand.SetData, parsed.Command);
            Assert.Equal("Pump 3", parsed.ConnectionData.Point);
            Assert.Equal(LubricatorCanisterType.LC120, parsed.ConnectionData.LcSize);
            Assert.Equal(80, parsed.ConnectionData.RemainingVolume);
        }

        [Fact]
        public void Frame_FollowedByBytesThatStartNoFrame_IsRejected()
        {
            var frame = Ascii("HellopermaFF000000" + "XYZ");

            // Trailing bytes that do not begin a new frame make the parser throw, not return
            // false.
            Assert.Throws<ArgumentException>(() => BTData.ParseCompleteMessage(frame, out _, out _));
        }

        [Fact]
        public void Frames_SplitAcrossFragments_AreReassembled()
        {
            var statuses = new List<PinStatus>();
            EventHandler<PinStatus> handler = (sender, status) => statuses.Add(status);
            // DataTransfer.Instance is one object for the whole run, so a handler left attached
            // would record events from other tests.
            DataTransfer.Instance.PinStatusEvent += handler;
            try
            {
                // PIN status StartTimer (8) with a 300 s time-out, then PinOK (4) in the last fragment
                DataTransfer.Instance.HandleIncomingData(Ascii("Hellope"));
                // The first frame is not finished until the third call, and the second frame then
                // arrives whole in that same call, so the order of events is checked as well.
                DataTransfer.Instance.HandleIncomingData(Ascii("rma050000"));
                DataTransfer.Instance.HandleIncomingData(Ascii("03082C01" + "Helloperma0500000104"));
            }
            finally
            {
                DataTransfer.Instance.PinStatusEvent -= handler;
            }

            Assert.Equal(new[] { PinStatus.StartTimer, PinStatus.PinOK }, statuses);
            Assert.Equal(300, DataTransfer.Instance.PinTimeOut);
        }

        [Fact]
        public void Fragment_WithoutMessageStart_RaisesCommunicationError()
        {
            // a complete Ack first, so the transfer is not in an earlier error episode
            DataTransfer.Instance.HandleIncomingData(Ascii("HellopermaFF000000"));
            var errors = new List<Exception>();
            EventHandler<Exception> handler = (sender, error) => errors.Add(error);
            DataTransfer.Instance.CommunicationError += handler;
            try
            {
                // These bytes carry no frame start and no frame is pending, so the transfer
                // reports the error through its event instead of throwing.
                DataTransfer.Instance.HandleIncomingData(Ascii("000003082C01"));
            }
            finally
            {
                DataTransfer.Instance.CommunicationError -= handler;
            }

            // Exactly one error is expected, so the bad fragment must not be reported twice.
            Assert.IsType<InvalidOperationException>(Assert.Single(errors));
        }

        [Fact]
        public void FailedSend_WhileAFrameIsRead_ResetsTheTransferAfterIt()
        {
            // No lubricator is connected, so the send fails and resets the transfer; it must wait
            // until the frames in hand are read, or the frame begun among them outlives the reset.
            Task send = null;
            // The handler runs inside HandleIncomingData, during the Ack. It waits at most one
            // second for the send, so the send's reset happens while the trailing partial frame is
            // still being read.
            EventHandler<BTCommand> handler = (sender, command) =>
            {
                // The send starts only on the first Ack, even if the handler runs again.
                send = send ?? Task.Run(() => DataTransfer.Instance.SendAsync(new BTData(BTCommand.Ack)));
                send.Wait(1000);
            };
            DataTransfer.Instance.AckReceivedEvent += handler;
            try
            {
                DataTransfer.Instance.HandleIncomingData(Ascii("HellopermaFF000000" + "Hellope"));
            }
            finally
            {
                DataTransfer.Instance.AckReceivedEvent -= handler;
            }
            Assert.True(send.Wait(TimeSpan.FromSeconds(30)));

            var errors = new List<Exception>();
            EventHandler<Exception> onError = (sender, error) => errors.Add(error);
            DataTransfer.Instance.CommunicationError += onError;
            try
            {
                // Had the partial frame survived the reset, these bytes would be appended to it
                // and raise an error.
                DataTransfer.Instance.HandleIncomingData(Ascii("HellopermaFF000000"));
            }
            finally
            {
                DataTransfer.Instance.CommunicationError -= onError;
            }

            Assert.Empty(errors);
        }

        [Fact]
        public void SignalWait_EndedWhileAttaching_LeavesNoSourceAttached_AndCanWaitAgain()
        {
            // The first source's event is raised as soon as it is subscribed to, as for a state
            // that already holds; the second must then not stay subscribed.
            EventHandler second = null;
            // The first source raises its event as soon as it is subscribed, so the wait ends
            // while the second source is still being attached.
            var wait = new MultiSignalTask(
                new EventSignalSource(h => h(null, EventArgs.Empty), h => { }),
                new EventSignalSource(h => second += h, h => second -= h));

            // The result is the index of the source that signalled, here the first.
            Assert.Equal(0, wait.WaitForSignalAsync().Result);
            Assert.Null(second);
            // A second wait must again finish at once, which shows the first wait left no state
            // behind.
            Assert.Equal(0, wait.WaitForSignalAsync().Result);
        }
    }
}
