/*
 * Numbers the device facts a client reports: identity, OS and version fields from 0, supported
 * networks from 101 and phone identifiers from 201.
 */
namespace DorteRa.UniversalAthenaClient
{
    public enum ClientInfoEnum
    {
        NAME = 0,
        MAKE = 1,
        MODEL = 2,
        SERIAL_NUMBER = 3,
        OS_NAME = 4,
        OS_VERSION = 5,
        OS_SDK = 6,
        MAC_ADDRESS = 7,
        IS_RESOURCE = 8,
        CLIENT_VERSION = 9,
        SUPPORTS_PHONE = 101,
        SUPPORTS_WIFI = 102,
        IMEI = 201,
        IMSI = 202,
        PHONE_NUMBER = 203
    }
}
