/*
 * Direction of throughput test traffic: uplink, downlink or both ways at once.
 */
namespace DorteRa.UniversalAthenaClient
{

    enum ThroughputDirection
    {
        Uplink = 0,
        Downlink = 1,
        BiDirectional = 2
    }
}
