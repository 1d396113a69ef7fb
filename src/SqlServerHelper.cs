/*
 * Counts how many batches of a fixed maximum size cover a total, for splitting large lookups.
 */
namespace dalrimex.MyDalrimex.Persistence
{
    public static class SqlServerHelper
    {
        public const int NumberParametersMax = 2000;

        public static int GetNumberIterationsToGetEntities(int totalNumberEntities)
        {
            return GetNumberIterationsToGetEntities(totalNumberEntities, NumberParametersMax);
        }

        public static int GetNumberIterationsToGetEntities(int totalNumberEntities, int numberMax)
        {
            // Ceiling division: 4500 and 2000 give 3; 0 gives 0.
            return (totalNumberEntities + numberMax - 1) / numberMax;
        }
    }
}
