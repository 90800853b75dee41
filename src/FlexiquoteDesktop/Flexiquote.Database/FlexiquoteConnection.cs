using System.Configuration;
using System.Data.SqlClient;

namespace Flexiquote.Database
{
    // The FlexiQuote database and the panel, as the host's config names them.
    public class FlexiquoteConnection
    {
        // A new open connection at each access: callers keep one reader open while they open another.
        public SqlConnection PanelSQLConnection
        {
            get
            {
                SqlConnection connection = new SqlConnection(ConfigurationManager.ConnectionStrings["Flexiquote"].ConnectionString);
                connection.Open();
                return connection;
            }
        }

        public static string PanelUrl
        {
            get { return ConfigurationManager.AppSettings["PanelUrl"] ?? "https://www.panel-host.example"; }
        }
    }
}
