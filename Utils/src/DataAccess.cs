/*
 * Extension methods on SqlConnection run SQL through Dapper. Parameters and command text first
 * pass through ConvertPersianToArabic, and query results go through ConvertArabicToPersian
 * afterwards. An open connection is used as it is and stays open. A closed one is wrapped in
 * using, so it is disposed when the call returns and the caller cannot reuse it. The WithTran
 * variants open a closed connection themselves and run the statement in a transaction that is
 * committed on success. The GetTempDataSet methods can rewrite select commands for paging, Top
 * limits or filter and sort, and the Extensions region reads columns from the untyped rows these
 * queries return.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Dynamic;
using System.Linq;
using System.Web;
using Dapper;
using Newtonsoft.Json.Linq;

namespace Utils
{
    public static class DataAccess
    {
        #region Query

        /// <summary>
        /// Every Dapper call in this class gets this command timeout, which Dapper counts in
        /// seconds.
        /// </summary>
        private const int COMMAND_TIME_OUT = 300;
        /// <summary>
        /// Page size for the paging overloads that take no explicit record count.
        /// </summary>
        private const int GRID_PAGE_RECORD_COUNT = 100;

        /// <summary>
        /// Returns a new Dictionary rather than the object passed in. A dictionary argument is
        /// copied entry by entry, and any other object gives one entry per public property. Only
        /// string values go through ConvertPersianToArabic; null strings and non-string values are
        /// kept as they are. Dapper accepts the resulting dictionary as named parameters.
        /// </summary>
        private static object GetObjectValueToArabic(object param)
        {
            if (param == null) return null;
            var converted = new Dictionary<string, object>();
            if (param is IDictionary<string, object>)
            {
                var tmp = param as IDictionary<string, object>;
                foreach (var item in tmp)
                    if (item.Value is string)
                        converted.Add(item.Key, item.Value.ToString().ConvertPersianToArabic());
                    else
                        converted.Add(item.Key, item.Value);
            }
            else
            {
                var props = param.GetType().GetProperties();
                foreach (var item in props)
                    if (item.PropertyType == typeof(string) && item.GetValue(param) != null)
                        converted.Add(item.Name, item.GetValue(param).ToString().ConvertPersianToArabic());
                    else
                        converted.Add(item.Name, item.GetValue(param));
            }

            return converted;
        }

        /// <summary>
        /// Converts by default, in both the command text and the parameters.
        /// </summary>
        public static void ExecuteCommand(this SqlConnection connection, string sqlCommand, object param = null)
        {
            ExecuteCommand(connection, sqlCommand, param, true);
        }


        public static void ExecuteCommand(this SqlConnection connection, string sqlCommand, object param,
            bool persianToArabic)
        {
            // With persianToArabic false, the SQL and parameters reach Dapper unchanged.
            if (persianToArabic)
            {
                param = GetObjectValueToArabic(param);
                sqlCommand = sqlCommand.ConvertPersianToArabic();
            }

            if (connection.State == System.Data.ConnectionState.Open)
            {
                connection.Execute(sqlCommand, param, null, COMMAND_TIME_OUT);
            }
            else
            {
                // Dapper opens the closed connection for this one statement, and the using block
                // then disposes the caller's connection object.
                using (connection)
                {
                    connection.Execute(sqlCommand, param, null, COMMAND_TIME_OUT);
                }
            }
        }

        public static bool ExecuteCommandForResult(this SqlConnection sqlConnection, string sqlCommand, object param = null)
        {
            return ExecuteCommandForResult(sqlConnection, sqlCommand, param, true);
        }

        /// <summary>
        /// Returns true when the statement runs and false for any exception thrown while executing,
        /// without rethrowing. The conversion steps run before the try block, so failures there
        /// still propagate.
        /// </summary>
        public static bool ExecuteCommandForResult(this SqlConnection sqlConnection, string sqlCommand, object param, bool persianToArabic)
        {
            if (persianToArabic)
            {

                param = GetObjectValueToArabic(param);
                sqlCommand = sqlCommand.ConvertPersianToArabic();
            }
            try
            {
                if (sqlConnection.State == System.Data.ConnectionState.Open)
                {
                    sqlConnection.Execute(sqlCommand, param, null, COMMAND_TIME_OUT);
                    return true;
                }
                else
                {
                    using (sqlConnection)
                    {
                        sqlConnection.Execute(sqlCommand, param, null, COMMAND_TIME_OUT);
                        return true;
                    }
                }
            }
            catch { return false; }

        }

        public static void ExecuteCommandWithTran(this SqlConnection connection, string sqlCommand, object param = null)
        {
            // Unlike ExecuteCommand, conversion here always happens.
            param = GetObjectValueToArabic(param);
            sqlCommand = sqlCommand.ConvertPersianToArabic();
            // On a connection that is already open, the statement runs without any transaction.
            if (connection.State == System.Data.ConnectionState.Open)
                connection.Execute(sqlCommand, param, null, COMMAND_TIME_OUT);
            else
            {
                using (connection)
                {
                    connection.Open();
                    // BeginTransaction needs the explicit Open above. If Execute throws, Commit is
                    // skipped and disposing the transaction rolls the work back.
                    using (var tran = connection.BeginTransaction())
                    {
                        connection.Execute(sqlCommand, param, tran, COMMAND_TIME_OUT);
                        tran.Commit();
                    }
                }
            }
        }

        /// <summary>
        /// Returns the first column of the first row, or null when no rows come back. Conversion
        /// happens inside GetTempDataSet.
        /// </summary>
        public static object GetSqlResult(this SqlConnection connection, string command, object param = null)
        {
            var data = connection.GetTempDataSet<object>(command, param);
            return data.GetFieldValue();
        }

        public static object GetSqlResultWithTran(this SqlConnection connection, string command, object param = null)
        {
            var data = connection.GetTempDataSetWithTran<object>(command, param);
            return data.GetFieldValue();
        }

        /// <summary>
        /// Catches only SqlException, copies its message and error number into the ref arguments
        /// and returns an empty string. Other exceptions propagate, and on success error and
        /// errorCode are left untouched.
        /// </summary>
        public static string GetSqlResultWithTran(this SqlConnection connection, string command, ref string error,
            ref int errorCode, object param = null)
        {
            try
            {
                return GetSqlResultWithTran(connection, command, param).ToStringEmpty();
            }
            catch (SqlException ex)
            {
                error = ex.Message;
                errorCode = ex.Number;
            }

            return string.Empty;
        }

        /// <summary>
        /// Maps the first row to T, or gives default(T) when the query returns no rows.
        /// </summary>
        public static T GetFirstRecord<T>(this SqlConnection connection, string sqlCommand, object param = null)
        {

            param = GetObjectValueToArabic(param);
            sqlCommand = sqlCommand.ConvertPersianToArabic();
            T record;
            if (connection.State == System.Data.ConnectionState.Open)
            {
                record = connection.QueryFirstOrDefault<T>(sqlCommand, param, null, COMMAND_TIME_OUT);
            }
            else
            {
                using (connection)
                {
                    record = connection.QueryFirstOrDefault<T>(sqlCommand, param, null, COMMAND_TIME_OUT);
                }
            }

            record = record.ConvertArabicToPersian();
            return record;
        }

        public static List<T> GetTempDataSet<T>(this SqlConnection connection, string sqlCommand, object param = null)
        {
            // With pageNo 0 and pageRecordCount 0, neither the paged branch nor the Top branch
            // applies.
            return connection.GetTempDataSet<T>(sqlCommand, 0, null, null, null, 0, param).ToList();
        }

        public static List<object> GetTempDataSet(this SqlConnection connection, string sqlCommand, object param = null)
        {
            return connection.GetTempDataSet<object>(sqlCommand, 0, null, null, null, 0, param).ToList();
        }

        public static List<object> GetTempDataSet(this SqlConnection connection, string sqlCommand, int pageNo,
            string sort, string filter, string fields = "*", object param = null)
        {
            // Uses GRID_PAGE_RECORD_COUNT as the page size.
            return connection.GetTempDataSet<object>(sqlCommand, pageNo, sort, filter, fields,
                GRID_PAGE_RECORD_COUNT, param);
        }

        public static List<T> GetTempDataSet<T>(this SqlConnection connection, string sqlCommand, int pageNo,
            string sort, string filter, string fields = "*", object param = null)
        {
            return (connection.GetTempDataSet<T>(sqlCommand, pageNo, sort, filter, fields,
                GRID_PAGE_RECORD_COUNT, param)).ToList();
        }

        /// <summary>
        /// Applies at most one rewrite to sqlCommand before running it. Paging needs a positive
        /// pageNo and page size, a non-empty filter and a command starting with select. A pageNo
        /// below -10 keeps the first -pageNo rows instead. Otherwise, a non-empty filter or sort on
        /// a select command wraps the query to apply them, and if no case matches the command runs
        /// unchanged.
        /// </summary>
        public static List<T> GetTempDataSet<T>(this SqlConnection connection, string sqlCommand, int pageNo,
            string sort, string filter, string fields, int pageRecordCount, object param = null)
        {
            if (pageNo > 0 && pageRecordCount > 0 && filter.IsNotEmpty() &&
                sqlCommand.Trim().ToLower().StartsWith("select"))
            {
                // Numbers the filtered rows by sort inside a CTE. With pageNo 3 and
                // pageRecordCount 100, rows with __RowNo_ 201 to 300 are kept, and each carries
                // TotalRowCount, the count of the whole filtered CTE. sort and filter are spliced
                // in as raw SQL text, with semicolons in sort turned into commas.
                sqlCommand = @" ;With Cte as ( Select *, __RowNo_=row_number() OVER (Order By " +
                             sort.ToStringEmpty().Replace(';', ',').NullIf("GetDate()") + ")" +
                             " From (Select * From (" + sqlCommand + ")T " + filter + " )T " +
                             " )" +
                             " Select " + (fields.IsEmpty() ? "*" : fields) + ", TotalRowCount =(Select Count(*) From Cte ) from Cte " +
                             " Where __RowNo_>" + ((pageNo - 1) * pageRecordCount).ToString() + "   And __RowNo_<=" +
                             (pageNo * pageRecordCount).ToString() + " Order By __RowNo_ ";
            }
            else if (pageNo < -10)
                sqlCommand = "  Select Top " + (-pageNo).ToString() + " * from (" + sqlCommand + " )T " + filter;
            else if ((filter.ToStringEmpty() + sort.ToStringEmpty()).Trim() != "" &&
                     sqlCommand.Trim().ToLower().StartsWith("select"))
                sqlCommand = "  Select Top 99999999999999 * from (Select Top 99999999999999 " +
                             (fields.IsEmpty() ? "*" : fields) + " From (" + sqlCommand + ")q " + filter +
                             " )T Order By " + sort.ToStringEmpty().Replace(';', ',').NullIf("GetDate()");
            // Conversion runs after the rewrite, so the added SQL text also passes through it.
            param = GetObjectValueToArabic(param);
            sqlCommand = sqlCommand.ConvertPersianToArabic();
            List<T> list;
            
            // The buffered flag set to true makes Dapper read every row before the using block
            // below disposes the connection.
            if (connection.State == System.Data.ConnectionState.Open)
            
                list = connection.Query<T>(sqlCommand, param, null, true, COMMAND_TIME_OUT).ToList();
            
            else
            
                using (connection)
                {
                    list = connection.Query<T>(sqlCommand, param, null, true, COMMAND_TIME_OUT).ToList();
                }
            

            // The rows come back converted with ConvertArabicToPersian.
            list = list.ConvertArabicToPersian();
            return list;
        }

        public static List<T> GetTempDataSetWithTran<T>(this SqlConnection connection, string sqlCommand,
            object param = null)
        {
            return connection.GetTempDataSetWithTran<T>(sqlCommand, 0, null, null, null, 0, param).ToList();
        }

        public static List<object> GetTempDataSetWithTran(this SqlConnection connection, string sqlCommand,
            object param = null)
        {
            return connection.GetTempDataSetWithTran<object>(sqlCommand, 0, null, null, null, 0, param).ToList();
        }

        public static List<object> GetTempDataSetWithTran(this SqlConnection connection, string sqlCommand, int pageNo,
            string sort, string filter, string fields = "*", object param = null)
        {
            return connection.GetTempDataSetWithTran<object>(sqlCommand, pageNo, sort, filter, fields,
                GRID_PAGE_RECORD_COUNT, param);
        }

        public static List<T> GetTempDataSetWithTran<T>(this SqlConnection connection, string sqlCommand, int pageNo,
            string sort, string filter, string fields = "*", object param = null)
        {
            return (connection.GetTempDataSetWithTran<T>(sqlCommand, pageNo, sort, filter, fields,
                GRID_PAGE_RECORD_COUNT, param)).ToList();
        }

        /// <summary>
        /// Uses the same rewrite rules as GetTempDataSet; only the execution differs. A closed
        /// connection is opened here and queried inside a transaction, while an open one is queried
        /// without a transaction.
        /// </summary>
        public static List<T> GetTempDataSetWithTran<T>(this SqlConnection connection, string sqlCommand, int pageNo,
            string sort, string filter, string fields, int pageRecordCount, object param = null)
        {
            if (pageNo > 0 && pageRecordCount > 0 && filter.IsNotEmpty() &&
                sqlCommand.Trim().ToLower().StartsWith("select"))
            {
                sqlCommand = @" ;With Cte as ( Select *, __RowNo_=row_number() OVER (Order By " +
                             sort.ToStringEmpty().Replace(';', ',').NullIf("GetDate()") + ")" +
                             " From (Select * From (" + sqlCommand + ")T " + filter + " )T " +
                             " )" +
                             " Select " + (fields.IsEmpty() ? "*" : fields) + ", TotalRowCount =(Select Count(*) From Cte ) from Cte " +
                             " Where __RowNo_>" + ((pageNo - 1) * pageRecordCount).ToString() + "   And __RowNo_<=" +
                             (pageNo * pageRecordCount).ToString() + " Order By __RowNo_ ";
            }
            else if (pageNo < -10)
                sqlCommand = "  Select Top " + (-pageNo).ToString() + " * from (" + sqlCommand + " )T " + filter;
            else if ((filter.ToStringEmpty() + sort.ToStringEmpty()).Trim() != "" &&
                     sqlCommand.Trim().ToLower().StartsWith("select"))
                sqlCommand = "  Select Top 99999999999999 * from (Select Top 99999999999999 " +
                             (fields.IsEmpty() ? "*" : fields) + " From (" + sqlCommand + ")q " + filter +
                             " )T Order By " + sort.ToStringEmpty().Replace(';', ',').NullIf("GetDate()");
            param = GetObjectValueToArabic(param);
            sqlCommand = sqlCommand.ConvertPersianToArabic();
            List<T> list;
            if (connection.State == System.Data.ConnectionState.Open)
            {
                list = connection.Query<T>(sqlCommand, param, null, true, COMMAND_TIME_OUT).ToList();
            }
            else
            {
                using (connection)
                {
                    connection.Open();

                    using (var tran = connection.BeginTransaction())
                    {
                        list = connection.Query<T>(sqlCommand, param, tran, true, COMMAND_TIME_OUT).ToList();
                        // Commit runs only after all rows have been read into the list. An
                        // exception before it leaves the transaction uncommitted when it is
                        // disposed.
                        tran.Commit();
                    }
                }
            }

            list = list.ConvertArabicToPersian();
            return list;
        }

        /// <summary>
        /// Like GetFirstRecord, except that a closed connection is opened here and queried inside a
        /// transaction that is committed.
        /// </summary>
        public static T GetFirstRecordWithTran<T>(this SqlConnection connection, string sqlCommand,
            object param = null)
        {
            param = GetObjectValueToArabic(param);
            sqlCommand = sqlCommand.ConvertPersianToArabic();
            T record;
            if (connection.State == System.Data.ConnectionState.Open)
            {
                record = connection.QueryFirstOrDefault<T>(sqlCommand, param, null, COMMAND_TIME_OUT);
            }
            else
            {
                using (connection)
                {
                    connection.Open();

                    using (var tran = connection.BeginTransaction())
                    {
                        record = connection.QueryFirstOrDefault<T>(sqlCommand, param, tran, COMMAND_TIME_OUT);
                        tran.Commit();
                    }
                }
            }

            record = record.ConvertArabicToPersian();
            return record;
        }

        #endregion
        
        #region Extensions

        /// <summary>
        /// Finds fieldName without regard to case and returns its value from row rowIndex. Null or
        /// empty data, or an unknown name, gives null, and an empty fieldName means the first
        /// column. Rows must be IDictionary&lt;string, object&gt;, as Dapper's dynamic rows are, or
        /// JObject. For JObject rows the column names come from row 0 while the value comes from
        /// row rowIndex, and a rowIndex past the last row throws.
        /// </summary>
        public static object GetFieldValue(this IEnumerable<object> data, string fieldName = "", int rowIndex = 0)
        {
            if (data == null) return null;
            // Materializes the sequence once, so the indexing below does not enumerate the source
            // again.
            var data1 = data as object[] ?? data.ToArray();
            if (data1.Any())
            {
                List<string> fieldlist;
                bool isdic = data1.ToList()[rowIndex] is IDictionary<string, object>;
                if (isdic)
                {
                    var dic = (IDictionary<string, object>) data1.ToList()[rowIndex];
                    fieldlist = dic.Keys.ToList();
                }
                else
                    fieldlist = ((JObject) data1.ToList()[0]).Properties().Select(p => p.Name).ToList();
                if (fieldName.IsEmpty()) fieldName = fieldlist[0];
                // Both sides are lower-cased, so a request for "id" finds a column named "ID". The
                // stored spelling of the key is then used for the actual lookup.
                int fIndex = fieldlist.FindIndex(x => x.ToLower() == fieldName.ToLower());
                if (fIndex >= 0)
                {
                    fieldName = fieldlist[fIndex];
                    if (isdic)
                        return ((IDictionary<string, object>) data1.ToList()[rowIndex])[fieldName];
                    
                    return ((JObject) data1.ToList()[rowIndex])[fieldName];
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the column names of the first row only, or null for null or empty data.
        /// </summary>
        public static string[] GetFields(this IEnumerable<object> data)
        {
            if (data == null) return null;
            var data1 = data as object[] ?? data.ToArray();
            if (data1.Any())
            {
                bool isdic = data1.ToList()[0] is IDictionary<string, object>;
                string[] fieldList;
                if (isdic)
                    fieldList = ((IDictionary<string, object>) data1.ToList()[0]).Keys.ToArray();
                else
                    fieldList = ((JObject) data1.ToList()[0]).Properties().Select(p => p.Name).ToArray();

                return fieldList;
            }

            return null;
        }


        /// <summary>
        /// Returns the runtime type of the first non-null value of fieldName across all rows. It
        /// falls back to typeof(string) when the column is missing or every value is null, and
        /// returns null for null or empty data. For JObject rows the result is the type of the
        /// JToken found, not of the value it wraps.
        /// </summary>
        public static Type GetFieldType(this IEnumerable<object> data, string fieldName)
        {
            if (data == null) return null;
            
            var data1 = data as object[] ?? data.ToArray();
            if (data1.Any())
            {
                bool isdic = data1.ToList()[0] is IDictionary<string, Object>;
                List<string> fieldlist;
                if (isdic)
                {
                    var dic = (IDictionary<string, Object>) data1.ToList()[0];
                    fieldlist = dic.Keys.ToList();
                    // Lookup ignores case, and only the first row's keys decide whether the column
                    // exists.
                    int fIndex1 = fieldlist.FindIndex(x => x.ToLower() == fieldName.ToLower());
                    if (fIndex1 >= 0)
                    {
                        fieldName = fieldlist[fIndex1];

                        var firstNotNull =
                            data1.ToList().FirstOrDefault(x => ((IDictionary<string, Object>) x)[fieldName] != null);
                        if (firstNotNull != null)
                            return ((IDictionary<string, Object>) firstNotNull)[fieldName].GetType();
                    }

                    return typeof(string);
                }

                fieldlist = ((JObject) data1.ToList()[0]).Properties().Select(p => p.Name).ToList();
                int fIndex = fieldlist.FindIndex(x => x.ToLower() == fieldName.ToLower());
                if (fIndex >= 0)
                {
                    fieldName = fieldlist[fIndex];

                    var firstNotNull = data1.ToList().FirstOrDefault(x => ((JObject) x)[fieldName] != null);
                    if (firstNotNull != null)
                        return ((JObject) firstNotNull)[fieldName].GetType();
                }

                return typeof(string);
            }

            return null;
        }

        /// <summary>
        /// Joins the column's value from every row with commas, reading each one through
        /// GetFieldValue and ToStringEmpty. With values "a", "", "b", a validIsEmpty of true keeps
        /// the empty position and gives "a,,b". A value of false skips empty values and gives
        /// "a,b". An empty fieldName reads the first column.
        /// </summary>
        public static string GetAllDataOfColumn(this IEnumerable<object> dataSet, string fieldName = "",
            bool validIsEmpty = false)
        {
            var dataSet1 = dataSet as object[] ?? dataSet.ToArray();
            var res = string.Empty;
            if (dataSet1.Any())
                for (int i = 0; i < dataSet1.Length; i++)
                {
                    var val = dataSet1.GetFieldValue(fieldName, i).ToStringEmpty();
                    if (validIsEmpty)
                        res += (i > 0 ? "," : "") + val;
                    else
                        res += (res.IsNotEmpty() && val.IsNotEmpty() ? "," : "") + val;
                }

            return res;
        }

        /// <summary>
        /// Runs the command through GetTempDataSetWithTran, so a closed connection gets its own
        /// transaction and is disposed afterwards. Then joins the values of colname, leaving out
        /// empty ones.
        /// </summary>
        public static string GetAllSqlColValues(this SqlConnection connection, string command, string colname)
        {
            var data = connection.GetTempDataSetWithTran<Object>(command);
            return data.GetAllDataOfColumn(colname);
        }

        #endregion
    }
}
