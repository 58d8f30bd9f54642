/*
 * Holds the values Advertisment decodes from a lubricator's manufacturer field before they are
 * copied into LubricatorBroadcastData.
 */
namespace norvilor.BTApp.Foundation
{
  using System;

  public class ManufacturerSpecificData
  {
    public string Mac { get; set; }

    public Tuple<byte, byte> ValidationBytes { get; set; }

    public LubricatorCanisterType LCSize { get; set; }

    public LubricatorType Type { get; set; }

    public RunTimeBaseUnit RunTimeUnit { get; set; }

    public int RunTimeValue { get; set; }

    public byte Hash { get; set; }

    public LubricatorStatus DeviceStatus { get; set; }

    public short LcLevel { get; set; }
  }
}
