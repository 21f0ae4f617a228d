namespace DorteRa.UniversalAthenaClient
{
    /// <summary>
    /// Negative values are failure or busy statuses, 1 and 2 are control replies, and the hundreds
    /// group attach/release, test responses and test types.
    /// </summary>
    public enum AthenaCmdType
    {
        NotLicensed = -3,  // Not Licensed
        CommandNotSupported = -2,  // Athena Command Not Supported
        Error = -1,  // Command Error
        Ack = 1,  // Acknowledge
        RequestDebugLogs = 2,  // Server Requesting Debug Logs
        Attach = 100,  // Attach Client/Device
        Release = 102,  // Release Client/Device
        Started = 200,  // Test Started Response
        Progress = 201,  // Test Progress Response
        Complete = 202,  // Test Complete Response
        Abort = 203,  // Test Aborted/Aborting Response
        ThroughputTest = 300,  // Throughput Test Type
        Ping = 301,  // Ping Test Type
        TestInProgress = -100,  // Busy STATUS - Test In Progress/Device Busy
        TestFailedToStart = -101  // Test Failed to start STATUS
    }
}
