/*
 * Creates an unopened SqlConnection from a connection string; callers open it.
 */
using System.Data.SqlClient;

namespace ZKAccessPush.Core.Helpers
{
    public static class SqlHelper
    {
        public static SqlConnection GetConnection(string connStr)
        {
            return new SqlConnection(connStr);
        }
    }
}
