namespace DorteRa.UniversalAthenaClient
{

    enum ThroughputRate
    {
        Fixed = 0,
        Maximum = 1,
        IPERF = 2,
        Burst = 3
    }
}
