using System.Data;
using Fendevo.Data;
using MySql.Data.MySqlClient;

namespace Fendevo.NetCore.O3App.Test
{
    /// <summary>
    /// Rows for the tests, written straight into the database stand-in behind the program's DB alias.
    /// </summary>
    public static class TestDb
    {
        public const string Alias = "ERP";

        /// <summary>Runs SQL with @p0, @p1, ... bound to the values.</summary>
        public static DataTable Run(string sql, params object[] values)
        {
            using (var connection = new MySqlConnection(new DBConnectionInfo(Alias, "").GetConnectionString()))
            using (var command = new MySqlCommand(sql, connection))
            {
                for (var i = 0; i < values.Length; i++)
                {
                    command.Parameters.AddWithValue("@p" + i, values[i]);
                }
                connection.Open();
                var table = new DataTable();
                using (var reader = command.ExecuteReader())
                {
                    table.Load(reader);
                }
                return table;
            }
        }

        /// <summary>A login user, so that a token signed for it passes TokenAuthenticationService.GetLoinInfo.</summary>
        public static void User(string userId, string paId = "")
        {
            Run("DELETE FROM SYS_LOGINUSER WHERE USER_ID=@p0", userId);
            Run("INSERT INTO SYS_LOGINUSER (USER_ID, USER_NAME, PR_PASSWORD, FDELETED, PA_ID, IS_PDA, ISDEFAULT) VALUES (@p0, @p0, 'x', 0, @p1, 1, 1)", userId, paId);
        }
    }
}
