namespace dalrimex.MyDalrimex.Persistence
{
    public static class SqlServerHelper
    {
        public const int NumberParametersMax = 2000;

        /// <summary>
        /// Number of fixed-size chunks needed to cover a count.
        /// </summary>
        public static int GetNumberIterationsToGetEntities(int totalNumberEntities)
        {
            return GetNumberIterationsToGetEntities(totalNumberEntities, NumberParametersMax);
        }

        public static int GetNumberIterationsToGetEntities(int totalNumberEntities, int numberMax)
        {
            // Always adds one. An exact multiple (4000 gives 3) or zero (gives 1) yields one
            // extra, empty chunk, which still runs a query.
            return (totalNumberEntities / numberMax) + 1;
        }
    }
}
