/*
 * Burst test timing: burst length in milliseconds and the traffic-to-pause ratio, where zero means
 * not set.
 */
namespace DorteRa.UniversalAthenaClient
{

    enum BurstDuration
    {
        NotSet = 0,
        _1000ms = 1000,
        _500ms = 500,
        _200ms = 200,
        _100ms = 100
    }

    enum TrafficToPauseRatio
    {
        NotSet = 0,
        OneToOne = 1,
        OneToTwo = 2,
        OneToFour = 4,
        OneToEight = 8
    }
}
