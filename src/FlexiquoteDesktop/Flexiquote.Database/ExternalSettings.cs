using System.Data.SqlClient;

namespace Flexiquote.Database
{
    // The setting of one ExternalSettingType: its row of the ExternalSettings table, read when first asked for, so that
    // an unreachable database fails inside SendData's logged steps rather than where SendDataToServer is made.
    public class ExternalSettings
    {
        public enum ExternalSettingType { FQLastDatatoPanel }

        readonly ExternalSettingType settingType;
        string[] values;

        public ExternalSettings(ExternalSettingType settingType)
        {
            this.settingType = settingType;
        }

        public string Username { get { return Values[0]; } }
        public string Property1 { get { return Values[1]; } set { Values[1] = value; } }
        public string Property2 { get { return Values[2]; } set { Values[2] = value; } }
        public string Property3 { get { return Values[3]; } set { Values[3] = value; } }

        string[] Values
        {
            get
            {
                if (values == null)
                    using (SqlConnection connection = new FlexiquoteConnection().PanelSQLConnection)
                    using (SqlDataReader dr = Command(connection, "SELECT Username, Property1, Property2, Property3 FROM ExternalSettings WHERE SettingType = @SettingType").ExecuteReader())
                        values = dr.Read() ? new[] { dr[0].ToString(), dr[1].ToString(), dr[2].ToString(), dr[3].ToString() } : new[] { "", "", "", "" };
                return values;
            }
        }

        public void Save()
        {
            using (SqlConnection connection = new FlexiquoteConnection().PanelSQLConnection)
            {
                SqlCommand cmd = Command(connection, "UPDATE ExternalSettings SET Property1 = @Property1, Property2 = @Property2, Property3 = @Property3 WHERE SettingType = @SettingType");
                cmd.Parameters.AddWithValue("@Property1", Property1);
                cmd.Parameters.AddWithValue("@Property2", Property2);
                cmd.Parameters.AddWithValue("@Property3", Property3);
                if (cmd.ExecuteNonQuery() == 0)
                {
                    cmd.CommandText = "INSERT INTO ExternalSettings (SettingType, Property1, Property2, Property3) VALUES (@SettingType, @Property1, @Property2, @Property3)";
                    cmd.ExecuteNonQuery();
                }
            }
        }

        SqlCommand Command(SqlConnection connection, string text)
        {
            SqlCommand cmd = new SqlCommand(text, connection);
            cmd.Parameters.AddWithValue("@SettingType", settingType.ToString());
            return cmd;
        }
    }
}
