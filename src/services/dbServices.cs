/*
 * Runs MySQL statements on a fresh connection per call, built from the velrarel connection string
 * in appsettings.json. Both query methods go through read, which walks every result set and shapes
 * rows as column-name maps or value arrays. read in turn uses execute, which binds parameters and
 * disposes command and connection after the callback. commonAuditTrans and commonFunction turn a
 * dictionary into parameters, so its keys must match their SQL placeholders.
 */
using MySql.Data.MySqlClient;

namespace BELVITRA.services
{
    public class dbServices
    {
        /// <summary>
        /// Read once per instance from the working directory; AddJsonFile without optional set
        /// makes Build throw when the file is missing.
        /// </summary>
        private Microsoft.Extensions.Configuration.IConfiguration appsettings = new ConfigurationBuilder().AddJsonFile($"appsettings.json").Build();

        /// <summary>
        /// The outer list holds one array per result set; when two columns share a name, the later
        /// value overwrites the earlier one in the row map.
        /// </summary>
        public List<Dictionary<string, object>[]> ExecuteSQLName(string query, MySqlParameter[] param)
        {
            return read(query, param, reader =>
            {
                Dictionary<string, object> row = new Dictionary<string, object>();
                for (int i = 0; i < reader.FieldCount; i++)
                    row[reader.GetName(i)] = reader.GetValue(i);
                return row;
            });
        }

        public List<object[][]> executeSQL(string query, MySqlParameter[] param)
        {
            return read(query, param, reader =>
            {
                object[] row = new object[reader.FieldCount];
                reader.GetValues(row);
                return row;
            });
        }

        public long ExecuteInsertAndGetLastId(string query, MySqlParameter[] param)
        {
            return execute(query, param, cmd =>
            {
                cmd.ExecuteNonQuery();
                return cmd.LastInsertedId;
            });
        }

        // ADD_ENTRY inserts a transaction and returns its T_ID; UPDATE_ENTRY rewrites transaction tId and returns tId.
        public object commonAuditTrans(Dictionary<string, object> req)
        {
            // Throws KeyNotFoundException without an EVENT key; any other value, such as
            // ADD_ENTRY, takes the insert path.
            if (req["EVENT"].Equals("UPDATE_ENTRY"))
            {
                // executeSQL yields null rather than throwing on failure, so tId is returned
                // either way.
                executeSQL("update e_audit_trans set U_ID=@uId,EVENT=@EVENT,AUDIT_REMARKS=@AUDIT_REMARKS where T_ID=@tId", parameters(req));
                return req["tId"];
            }
            return ExecuteInsertAndGetLastId("insert into e_audit_trans(ROLE_ID,U_ID,EVENT,AUDIT_REMARKS) values(@roleId,@uId,@EVENT,@AUDIT_REMARKS)", parameters(req));
        }

        // Stores the notification for _to_user_id; sending it is not this service's work.
        public void commonFunction(Dictionary<string, dynamic> req)
        {
            executeSQL("insert into e_notifications(EVENT_CATEGORY,EVENT_CATEGORY_RECORD_ID,TO_USER_ID,BY_USER_ID) values(@_event_category,@_event_category_record_id,@_to_user_id,@_by_user_id)", parameters(req));
        }

        private static MySqlParameter[] parameters(Dictionary<string, object> req)
        {
            // Each key becomes a placeholder name, so {tId: 7} binds @tId to 7; keys the SQL never
            // uses still become parameters.
            return req.Select(item => new MySqlParameter("@" + item.Key, item.Value)).ToArray();
        }

        // Every result set of the query, each row made by readRow; null when the query fails.
        private List<T[]> read<T>(string query, MySqlParameter[] param, Func<MySqlDataReader, T> readRow)
        {
            try
            {
                return execute(query, param, cmd =>
                {
                    using MySqlDataReader reader = cmd.ExecuteReader();
                    List<T[]> result = new List<T[]>();
                    // The do-while reads the first result set even when it has no rows, so an
                    // empty SELECT still yields one empty array at index 0.
                    do
                    {
                        List<T> rows = new List<T>();
                        while (reader.Read())
                            rows.Add(readRow(reader));
                        result.Add(rows.ToArray());
                    } while (reader.NextResult());
                    return result;
                });
            }
            catch (Exception)
            {
                return null;
            }
        }

        private T execute<T>(string query, MySqlParameter[] param, Func<MySqlCommand, T> run)
        {
            using MySqlConnection conn = new MySqlConnection(appsettings.GetConnectionString("velrarel"));
            conn.Open();
            using MySqlCommand cmd = new MySqlCommand(query, conn);
            cmd.Parameters.AddRange(param);
            return run(cmd);
        }
    }
}
