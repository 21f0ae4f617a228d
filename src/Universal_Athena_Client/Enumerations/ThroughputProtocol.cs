/*
 * Transport protocol that a throughput test sends its data over.
 */
namespace DorteRa.UniversalAthenaClient
{

    enum ThroughputProtocol
    {
        UDP = 0,
        TCP = 1
    }
}
