/*
 * How a throughput test paces its data: fixed rate, maximum, IPERF or burst.
 */
namespace DorteRa.UniversalAthenaClient
{

    enum ThroughputRate
    {
        FixedDataRate = 0,
        Maximum = 1,
        IPERF = 2,
        Burst = 3
    }
}
