using System.Configuration;
using System.Data.SqlClient;

namespace IxteLin.Dal
{
    public static class DataModule
    {
        public static SqlConnection GetConnection()
        {
            return new SqlConnection(ConfigurationManager.ConnectionStrings["Shop"].ConnectionString);
        }
    }
}
