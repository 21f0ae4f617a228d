namespace DorteRa.UniversalAthenaClient
{
    public sealed class KeyGenerator
    {
        private static int mLastKey = 1;

        /// <summary>
        /// Returns 1 through 32766 in turn, then restarts at 1, so keys fit Int16.
        /// </summary>
        public static int NewKey()
        {
            if (mLastKey >= short.MaxValue)
            {
                mLastKey = 1;
            }
            return mLastKey++;
        }
    }
}
