/*
 * Names the Bluetooth advertising data types this code reads from scan records.
 */
namespace norvilor.BTApp.Foundation
{
	public enum AdvertismentType
	{
		CompleteLocalName = 0x09,
		TxPowerLevel = 0x0A,
		ManufacturerSpecificData = 0xFF
	}
}
