/*
 * Runs a save delegate and rethrows a DbUpdateException caused by a PostgreSQL error as an
 * ArgumentException carrying the server's detail text, or its message when there is no detail.
 */
using Microsoft.EntityFrameworkCore;
using Npgsql;

namespace dalrimex.MyDalrimex.Persistence.Helpers
{
    public static class PostgresExceptionHelper
    {
        public static int HandlePostgresException(Func<int> func)
        {
            try
            {
                return func.Invoke();
            }
            catch (DbUpdateException ex) when (ex.InnerException is PostgresException postgresException)
            {
                // Other exceptions pass through unchanged; the new exception doesn't keep the
                // original as its inner exception.
                throw new ArgumentException(postgresException.Detail ?? postgresException.Message);
            }
        }

        public static async Task<int> HandlePostgresExceptionAsync(Func<Task<int>> func)
        {
            try
            {
                return await func.Invoke();
            }
            catch (DbUpdateException ex) when (ex.InnerException is PostgresException postgresException)
            {
                throw new ArgumentException(postgresException.Detail ?? postgresException.Message);
            }
        }
    }
}
