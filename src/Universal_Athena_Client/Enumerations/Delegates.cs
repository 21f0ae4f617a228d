using System;

namespace DorteRa.UniversalAthenaClient
{
    public delegate void StatusEventHandler(String Message);
    public delegate void CompleteEventHandler(Int32 Direction);
    public delegate void AttachedEventHandler();
    public delegate void DelEventHandler(String Command);
    public delegate void NoAckEventHandler(String Message);
}
