/*
 * Converts between a lubricator's raw BLE advertisement bytes and LubricatorBroadcastData, in both
 * directions. Decoding walks length-prefixed fields, where each length byte counts the type byte
 * plus the payload. It picks up the local name, the TX power and a 13-byte manufacturer field,
 * then copies the manufacturer values into the result. It recomputes the checksum from those
 * values and lets EvaluateTestResults accept or reject the packet. Encoding writes the same three
 * fields in name, power, manufacturer order and appends the RSSI as one trailing byte.
 * CalculateHash and the two bit-packing helpers are shared by both directions, so both sides
 * compute the checksum the same way.
 */
using norvilor.BTApp.Foundation.Extensions;
using System;
using System.Linq;
using System.Text;

namespace norvilor.BTApp.Foundation
{

  public class Advertisment
  {
    public static LubricatorBroadcastData GetBroadcastData(byte[] advertisment)
    {
      return DecodeAdvertisment(advertisment);
    }

    /// <summary>
    /// Returns null unless four conditions hold: the name matched, a TX power field was seen, the
    /// manufacturer field had a defined canister, type and runtime unit, and its hash byte equals
    /// one recomputed from the decoded values.
    /// </summary>
    private static LubricatorBroadcastData DecodeAdvertisment(byte[] advertisment)
    {
      bool testName = false;
      bool testPower = false;
      bool testData = false;
      bool testHash = false;
      int pos = 0;

      var data = new LubricatorBroadcastData();
      ManufacturerSpecificData manufacturerSpecificData = null;

      // decode data fields
      // IManufacturerSpecificData, Mac, Lubricator Level, Lubricator Status
      // IName, Local Name
      // ITx Power Level, Tx Pwr
      for (int i = 0; i < 3 && pos < advertisment.Length; i++)
      {
        // At most three fields are read; in a packet built by EncodeAdvertisment the byte after
        // the third field is the RSSI, which must not be taken as a length. Example: a TX power
        // field at pos 7 with length 2 spans indices 7..9, and the next field starts at 10.
        int fieldLength = Convert.ToInt32(advertisment[pos]);
        // An empty field ends the record; one running past the end belongs to no lubricator.
        if (fieldLength == 0 || pos + 1 + fieldLength > advertisment.Length)
          break;
        // bytes drops the length byte, so bytes[0] is the AD type and the payload starts at index
        // 1; every decode helper indexes from that layout.
        byte[] bytes = new byte[fieldLength];
        Array.Copy(advertisment, pos + 1, bytes, 0, fieldLength);

        AdvertismentType adType = (AdvertismentType)(bytes[0]);

        switch (adType)
        {
          case AdvertismentType.CompleteLocalName:
            // Any other name leaves testName false, and EvaluateTestResults then rejects the
            // packet without logging.
            testName = DecodeLocalName(bytes).Equals("perma");
            break;

          case AdvertismentType.TxPowerLevel:
            data.TxPowerLevel = DecodePowerLevel(bytes);
            testPower = true;
            break;

          case AdvertismentType.ManufacturerSpecificData:
            // Each early break leaves testData false while manufacturerSpecificData stays
            // non-null, so decoding continues to the hash check and EvaluateTestResults logs the
            // failure.
            manufacturerSpecificData = DecodeManufacturerSpecificData(bytes);
            if (manufacturerSpecificData == null)
              break;
            if (manufacturerSpecificData.LCSize.Equals(LubricatorCanisterType.notDefined))
              break;
            if (manufacturerSpecificData.Type.Equals(LubricatorType.notDefined))
              break;
            if (manufacturerSpecificData.RunTimeUnit.Equals(RunTimeBaseUnit.notDefined))
              break;
            testData = true;
            break;
        }

        pos += (fieldLength + 1);
      }

      // Another device's advertisement carries no lubricator data.
      if (manufacturerSpecificData == null)
        return null;

      // These assignments must precede CalculateHash, which reads the MAC, drive, canister size
      // and runtime fields back from data.
      data.LubricatorId = manufacturerSpecificData.Mac;
      data.RunTimeBase = manufacturerSpecificData.RunTimeUnit;
      data.RunTimeValue = manufacturerSpecificData.RunTimeValue;
      data.Status = manufacturerSpecificData.DeviceStatus;
      data.CanisterSize = manufacturerSpecificData.LCSize;
      data.Drive = manufacturerSpecificData.Type;
      data.LcLevel = manufacturerSpecificData.LcLevel;

      testHash = manufacturerSpecificData.Hash.Equals(CalculateHash(data));

      if (EvaluateTestResults(testName, testHash, testPower, testData))
      {
        // append RssiLevel
        var lastByte = advertisment.Last();
        // EncodeAdvertisment stores the RSSI as the packet's final byte. A zero byte leaves Rssi
        // unset, and 0xC4 reads back as -60.
        if (lastByte != 0)
          data.Rssi = (sbyte)advertisment.Last();

        return data;
      }

      return null;
    }

    private static string DecodeLocalName(byte[] localName)
    {
      if (localName[0] != (byte)AdvertismentType.CompleteLocalName)
      {
        // not the Local Name field
        return null;
      }

      return Encoding.UTF8.GetString(localName, 1, (localName.Length - 1));
    }

    private static int DecodePowerLevel(byte[] powerLevel)
    {
      if (powerLevel[0] != (byte)AdvertismentType.TxPowerLevel)
      {
        // not the Power Level field
        return 0;
      }

      return (sbyte)powerLevel[1];
    }

    private static ManufacturerSpecificData DecodeManufacturerSpecificData(byte[] manufacturerSpecificData)
    {
      // After the type byte the field holds six MAC bytes at 1..6, the level at 7..8 (low byte
      // first), the type/canister byte at 9, the runtime byte at 10, the hash at 11 and the status
      // at 12. This layout needs the minimum length of 13.
      if (manufacturerSpecificData[0] != (byte)AdvertismentType.ManufacturerSpecificData || manufacturerSpecificData.Length < 13)
      {
        // not the Manufacturer Specific field, or too short for a lubricator's
        return null;
      }

      // decode MAC
      int macLength = 6;
      byte[] macBytes = new byte[macLength];
      Array.Copy(manufacturerSpecificData, 1, macBytes, 0, macLength);
      var manufacturerSpecific = new ManufacturerSpecificData();
      // BitConverter.ToString gives dash-joined hex pairs such as 00-1A-2B-3C-4D-5E, the form that
      // EncodeLubricatorId splits on '-'.
      manufacturerSpecific.Mac = ByteArrayToString(macBytes);

      // decode RunTime base and value
      byte RunTimeBase = manufacturerSpecificData[4 + macLength].GetRuntimeBase();
      // The encoder packs the runtime byte as the base in the top two bits and the value in the
      // low six, so 0x85 carries base 2 and value 5.
      byte RunTimeValue = manufacturerSpecificData[4 + macLength].GetRuntimeValue();

      // decode LC level
      byte[] lcLevelBytes = new byte[2];
      // The bytes are swapped so the hex string is high byte first: low byte 0x2C at index 7 and
      // high byte 0x01 at index 8 give "012C", which is 300. Convert.ToInt16 turns values with the
      // top bit set negative.
      lcLevelBytes[0] = manufacturerSpecificData[2 + macLength];
      lcLevelBytes[1] = manufacturerSpecificData[1 + macLength];
      string stringLcLevel = String.Concat(Array.ConvertAll(lcLevelBytes, x => x.ToString("X2")));
      manufacturerSpecific.LcLevel = Convert.ToInt16(stringLcLevel, 16);

      // lower nibble: Canister Size
      manufacturerSpecific.LCSize = (LubricatorCanisterType)(Enum.IsDefined(typeof(LubricatorCanisterType), manufacturerSpecificData[3 + macLength].LoNibble()) ? manufacturerSpecificData[3 + macLength].LoNibble() : (int)LubricatorCanisterType.notDefined);

      // upper nibble: Lubricator Type
      manufacturerSpecific.Type = (LubricatorType)(Enum.IsDefined(typeof(LubricatorType), manufacturerSpecificData[3 + macLength].HiNibble()) ? manufacturerSpecificData[3 + macLength].HiNibble() : (int)LubricatorType.notDefined);

      // 2 bit: runtime base
      manufacturerSpecific.RunTimeUnit = (RunTimeBaseUnit)(Enum.IsDefined(typeof(RunTimeBaseUnit), RunTimeBase) ? RunTimeBase : (int)RunTimeBaseUnit.notDefined);

      // 6 bit: runtime value
      manufacturerSpecific.RunTimeValue = RunTimeValue;

      // hash
      manufacturerSpecific.Hash = manufacturerSpecificData[5 + macLength];

      // lubricator status
      manufacturerSpecific.DeviceStatus = (LubricatorStatus)(manufacturerSpecificData[6 + macLength]);

      // Unlike the three enums above, the status is cast without an Enum.IsDefined check, so an
      // unknown byte keeps its raw value.
      return manufacturerSpecific;
    }

    /// <summary>
    /// Produces 7 name bytes, 3 TX power bytes, 14 manufacturer bytes and the RSSI byte, 25 bytes
    /// in all.
    /// </summary>
    public static byte[] EncodeAdvertisment(LubricatorBroadcastData advertisment)
    {
      byte[] completeName = EncodeCompleteLocalName();
      byte[] txPower = EncodeTxPower((sbyte)advertisment.TxPowerLevel);
      byte[] manufacturerSpecific = EncodeManufacturerSpecificData(advertisment);

      byte[] result = new byte[completeName.Length + txPower.Length + manufacturerSpecific.Length + 1];

      Array.Copy(completeName, 0, result, 0, completeName.Length);
      Array.Copy(txPower, 0, result, completeName.Length, txPower.Length);
      Array.Copy(manufacturerSpecific, 0, result, completeName.Length + txPower.Length, manufacturerSpecific.Length);
      result.SetValue((byte)advertisment.Rssi, result.Length - 1);

      return result;
    }

    private static byte[] EncodeCompleteLocalName()
    {
      string actLocalName = "perma";
      int actLocalNameLength = 6;

      byte[] bytes = Encoding.UTF8.GetBytes(actLocalName);
      byte[] completeLocalName = new byte[actLocalNameLength + 1];
      completeLocalName[0] = (byte)actLocalNameLength;

      // 0x09 ~ complete local name identifier
      completeLocalName[1] = (byte)AdvertismentType.CompleteLocalName;
      Array.Copy(bytes, 0, completeLocalName, 2, bytes.Length);

      return completeLocalName;
    }

    private static byte[] EncodeTxPower(sbyte txPower)
    {
      int txPowerLength = 2;

      byte[] result = new byte[txPowerLength + 1];
      result[0] = (byte)txPowerLength;
      result[1] = (byte)AdvertismentType.TxPowerLevel;   // 0x0A ~ tx power level identifier
      result[2] = (byte)txPower;

      return result;
    }

    private static byte[] EncodeLubricatorId(LubricatorBroadcastData data)
    {
      return data.LubricatorId.MacStringToByteArray('-');
    }

    private static byte[] EncodeManufacturerSpecificData(LubricatorBroadcastData data)
    {
      // 13 counts the type byte, six MAC bytes, two level bytes, and one byte each for
      // type/canister, runtime, hash and status.
      int manufacturerSpecificLength = 13;

      byte[] deviceMac = EncodeLubricatorId(data);

      byte[] result = new byte[manufacturerSpecificLength + 1];
      result[0] = (byte)manufacturerSpecificLength;
      result[1] = (byte)AdvertismentType.ManufacturerSpecificData;   // 0xFF ~ manufacturer specific specfic identifier

      Array.Copy(deviceMac, 0, result, 2, deviceMac.Length);
      // BitConverter uses the platform byte order, which is low byte first on little-endian
      // hardware; the decoder undoes this by swapping.
      Array.Copy(BitConverter.GetBytes(data.LcLevel), 0, result, 8, 2);
      result[10] = EncodeDeviceTypeData(data);
      result[11] = EncodeRuntimeData(data);
      result[12] = CalculateHash(data);
      result[13] = (byte)data.Status;

      return result;
    }

    /// <summary>
    /// Sums the bitwise complement of each MAC, type/canister and runtime byte and keeps the low
    /// eight bits. Example: MAC 00-00-00-00-00-01, type byte 0x12 and runtime byte 0x45 give 5×0xFF
    /// + 0xFE + 0xED + 0xBA = 0x7A0, so the hash is 0xA0.
    /// </summary>
    private static byte CalculateHash(LubricatorBroadcastData data)
    {
      var mac = EncodeLubricatorId(data);
      var byteSource = new byte[mac.Length + 2];
      Array.Copy(mac, 0, byteSource, 0, mac.Length);
      byteSource.SetValue(EncodeDeviceTypeData(data), mac.Length);
      byteSource.SetValue(EncodeRuntimeData(data), mac.Length + 1);

      ushort hash = 0;
      for (int i = 0; i < byteSource.Length; i++)
      {
        hash += (ushort)(~byteSource[i] & 0xFF);
      }
      return (byte)(hash);
    }


    private static byte EncodeDeviceTypeData(LubricatorBroadcastData data)
    {
      return (byte)(((byte)data.Drive << 4) | (byte)data.CanisterSize);
    }

    private static byte EncodeRuntimeData(LubricatorBroadcastData data)
    {
      return (byte)(((byte)data.RunTimeBase << 6) | (byte)data.RunTimeValue);
    }

    /// <summary>
    /// The first failed check decides the result. A name mismatch fails silently, bad data with a
    /// matching hash logs at Error, bad data otherwise logs at Info, missing TX power logs at Warn,
    /// and a hash mismatch logs at Info.
    /// </summary>
    private static bool EvaluateTestResults(bool nameTest, bool hashTest, bool powerTest, bool dataTest)
    {
      if (!nameTest) return false;

      if (!dataTest & hashTest)
      {
        Logging.Instance.Log("Unexpected error while validating advertisment: Data structure was false but correct hash value", NLog.LogLevel.Error);
        return false;
      }
      if (!dataTest)
      {
        Logging.Instance.Log("Unexpected error while validating advertisment: Data structure was false", NLog.LogLevel.Info);
        return false;
      }

      if (!powerTest)
      {
        Logging.Instance.Log("Unexpected error while validating advertisment: Power level was false", NLog.LogLevel.Warn);
        return false;
      }

      if (!hashTest)
      {
        Logging.Instance.Log("Unexpected error while validating advertisment: Hash was false", NLog.LogLevel.Info);
        return false;
      }

      return true;
    }

    private static string ByteArrayToString(byte[] ba)
    {
      return BitConverter.ToString(ba);
    }
  }
}
