/*
 * Holds shared static Bluetooth settings: GATT service, characteristic and descriptor UUIDs for
 * two device types, MTU and credit limits, and send/receive state that other code reads and
 * updates. The counters and subscription flags are plain static fields, so every user shares a
 * single copy.
 */
using Java.Util;

namespace norvilor.BTApp.Droid
{
    class BluetoothVariables
    {
        public static readonly int MAX_RECEIVE_CREDITS_COUNT = 64;
        private static readonly int MAX_RECEIVE_DATA_SIZE = 20;
        /// <summary>
        /// Evaluates to 20 + 3 + 130 = 153.
        /// </summary>
        public static readonly int MAX_MTU_SIZE = MAX_RECEIVE_DATA_SIZE + 3 + 130;
        public static readonly int MIN_RECEIVE_CREDITS = 4;
        /// <summary>
        /// Both UART MTU sizes start at 153, but they are not readonly, so they can be changed at
        /// run time.
        /// </summary>
        public static int mSendUartMtuSize = MAX_MTU_SIZE;
        public static int mReceiveUartMtuSize = MAX_MTU_SIZE;

        public static int iSendCredits = 0;
        public static int iReceiveCredits = 0;
        public static bool receiveCreditsSubscribed = false;
        public static bool receiveDataSubscribed = false;

        public static readonly UUID DATA_SERVICE_MIC = UUID.FromString("49535343-FE7D-4AE5-8FA9-9FAFD205E455"); 
        public static readonly UUID DATA_READ_MIC = UUID.FromString("49535343-1E4D-4BD9-BA61-23C647249616");
        public static readonly UUID DATA_WRITE_MIC = UUID.FromString("49535343-8841-43F4-A8D4-ecbe34729bb3");
        /// <summary>
        /// 0x2902 is the standard Client Characteristic Configuration descriptor, which is written
        /// to turn notifications on.
        /// </summary>
        public static readonly UUID NOTIFY_DESCRIPTOR_MIC = UUID.FromString("00002902-0000-1000-8000-00805f9b34fb");

        public static readonly UUID DATA_SERVICE_TELIT = UUID.FromString("0000fefb-0000-1000-8000-00805f9b34fb");
        public static readonly UUID DATA_READ_TELIT = UUID.FromString("00000002-0000-1000-8000-008025000000");
        public static readonly UUID DATA_WRITE_TELIT = UUID.FromString("00000001-0000-1000-8000-008025000000");
        public static readonly UUID DATA_READ_CREDITS_TELIT = UUID.FromString("00000004-0000-1000-8000-008025000000");
        public static readonly UUID DATA_WRITE_CREDITS_TELIT = UUID.FromString("00000003-0000-1000-8000-008025000000");
        public static readonly UUID DATA_READ_MTU_TELIT = UUID.FromString("0000000A-0000-1000-8000-008025000000");
        public static readonly UUID DATA_WRITE_MTU_TELIT = UUID.FromString("00000009-0000-1000-8000-008025000000");
        /// <summary>
        /// This is the same descriptor as NOTIFY_DESCRIPTOR_MIC, because UUID.FromString ignores
        /// the case of hex letters.
        /// </summary>
        public static readonly UUID NOTIFY_DESCRIPTOR_TELIT = UUID.FromString("00002902-0000-1000-8000-00805F9B34fB");
    }
}
