namespace DorteRa.UniversalAthenaClient
{
    public enum ClientInfoTag
    {
        MessageVersion = 1,
        DeviceName = ClientInfoEnum.NAME,
        DeviceManufacturer = ClientInfoEnum.MAKE,
        DeviceModel = ClientInfoEnum.MODEL,
        DeviceID = ClientInfoEnum.SERIAL_NUMBER,
        DeviceOS = ClientInfoEnum.OS_NAME,
        DeviceVersion = ClientInfoEnum.OS_VERSION,
        DeviceSW = ClientInfoEnum.OS_SDK,
        DeviceHW = ClientInfoEnum.MAC_ADDRESS,
        DeviceIsResource = ClientInfoEnum.IS_RESOURCE,
        ClientVersion = ClientInfoEnum.CLIENT_VERSION,
        DIDIntegrated = ClientInfoEnum.SUPPORTS_PHONE,
        DBSIntegrated = ClientInfoEnum.SUPPORTS_WIFI,
        SIM_MCC = ClientInfoEnum.IMEI,
        SIM_MNC = ClientInfoEnum.IMSI,
        SIM_MSISDN = ClientInfoEnum.PHONE_NUMBER
    }
}
