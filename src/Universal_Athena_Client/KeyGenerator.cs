namespace DorteRa.UniversalAthenaClient
{
    public sealed class KeyGenerator
    {
        private static int mLastKey = 1;

        public static int NewKey()
        {
            if (mLastKey >= 32767)
            {
                mLastKey = 1;
            }
            return mLastKey++;
        }
    }
}
