/*
 * Runs raw SQL against PostgreSQL through a private DbContext built from another context's
 * connection string, and returns the results as Json.NET objects or as instances of T deserialized
 * from them. Each query method opens that context's connection, runs one command, and copies every
 * row into a JObject keyed by column name, with DBNull turned into null. It then closes the
 * connection in a finally block. The insert, update and delete methods build SQL text from
 * dictionaries: they check names with CheckIdentifier and CheckTableName, pass values as Npgsql
 * parameters, and run the text through ExecuteSqlRawAsync. Every call on one instance uses the
 * single connection of Context, and opening it while another call still holds it open fails, so
 * each call must finish before the next one starts.
 */
using Newtonsoft.Json.Linq;
using Npgsql;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Npgsql.EntityFrameworkCore.PostgreSQL;
using Newtonsoft.Json;

namespace Evrerel.Core.RawSql.PostgreSQL
{
    public class RawSql<TContext> : IRawSql where TContext : DbContext
    {
        //rif: https://github.com/dotnet/efcore/blob/master/src/EFCore.SqlServer/Storage/Internal/SqlServerRawSqlCommandBuilder.cs
        //ref: https://docs.microsoft.com/en-us/ef/core/providers/sql-server/raw-sql#passing-parameters



        public DbContext Context { get; private set; }
        //rif: https://www.npgsql.org/efcore/index.html?tabs=auto-detection
        public RawSql(TContext db)
        {
            // Only the connection string is taken from the injected context. That context is not
            // kept, so its open connection and any transaction on it are not shared with the
            // commands run here.
            var conn = db.Database.GetDbConnection();

            // NoTracking only affects entity queries made through Context; the ADO.NET commands
            // below never track anything.
            var options = new DbContextOptionsBuilder<DbContext>()
               .UseNpgsql(conn.ConnectionString)
               .UseQueryTrackingBehavior(QueryTrackingBehavior.NoTracking)
               .Options;
            // A plain DbContext with no entity types is enough, because every method uses only its
            // Database facade and connection.
            Context = new DbContext(options);
        }


        /// <summary>
        /// Returns { Columns: [...], Table: [...] }. Each Columns entry gives a column's name and
        /// its .NET field type as Name, FullName and AssemblyQualifiedName, and Table holds one
        /// object per row. A query that matches no rows still returns the full Columns array, with
        /// an empty Table.
        /// </summary>
        public async Task<JObject> SqlQueryWithHeaderAsync(string sql, DbParameter[] sqlParams)
        {
            JObject result = new JObject();
            JArray groups = new JArray();
            var conn = Context.Database.GetDbConnection();
            try
            {
                await conn.OpenAsync();
                using (var command = conn.CreateCommand())
                {
                    command.CommandText = sql;
                    // A null or empty array runs the SQL with no parameters attached.
                    if (sqlParams != null && sqlParams.Count() > 0)
                    {
                        command.Parameters.AddRange(sqlParams);
                    }
                    var reader = await command.ExecuteReaderAsync();
                    // Column names are read once, before any row, so the row loop can reuse them
                    // for every record.
                    int colQty = reader.FieldCount;
                    var columnNames = new string[colQty];
                    JArray cols = new JArray();
                    for (int i = 0; i < colQty; i++)
                    {
                        columnNames[i] = reader.GetName(i);

                        JObject col = new JObject();
                        col.Add(new JProperty("Name", columnNames[i]));
                        col.Add(new JProperty("Type", reader.GetFieldType(i).Name));
                        col.Add(new JProperty("TypeFullName", reader.GetFieldType(i).FullName));
                        col.Add(new JProperty("AssemblyQualifiedName", reader.GetFieldType(i).AssemblyQualifiedName));
                        cols.Add(col);
                    }
                    result.Add(new JProperty("Columns", cols));
                    if (reader.HasRows)
                    {
                        while (await reader.ReadAsync())
                        {
                            JObject row = new JObject();
                            for (int i = 0; i < colQty; i++)
                            {
                                var value = reader.GetValue(i);
                                // DBNull becomes a JSON null. JObject.Add throws if two columns
                                // share a name, so a query such as select a.id, b.id needs
                                // aliases.
                                JProperty field = new JProperty(columnNames[i], value is DBNull ? null : value);

                                row.Add(field);
                            }
                            groups.Add(row);
                        }
                    }
                    result.Add(new JProperty("Table", groups));
                    reader.Close();
                    reader.Dispose();
                }
            }
            finally
            {
                // Closes even when the open, the command or the read throws; the exception still
                // reaches the caller.
                conn.Close();
            }

            return result;
        }


        /// <summary>
        /// Converts rows the same way as SqlQueryWithHeaderAsync but without column metadata, and
        /// places them under the caller's key. For example, resultKey "items" gives { "items": [
        /// {...}, ... ] }, or { "items": [] } when there are no rows.
        /// </summary>
        public async Task<JObject> SqlQueryAsync(string sql, string resultKey, DbParameter[] sqlParams)
        {
            JArray groups = new JArray();
            var conn = Context.Database.GetDbConnection();
            try
            {
                await conn.OpenAsync();
                using (var command = conn.CreateCommand())
                {
                    command.CommandText = sql;
                    if (sqlParams != null && sqlParams.Count() > 0)
                    {
                        command.Parameters.AddRange(sqlParams);
                    }
                    var reader = await command.ExecuteReaderAsync();
                    int colQty = reader.FieldCount;
                    var columnNames = new string[colQty];
                    for (int i = 0; i < colQty; i++)
                    {
                        columnNames[i] = reader.GetName(i);
                    }

                    if (reader.HasRows)
                    {
                        while (await reader.ReadAsync())
                        {
                            JObject row = new JObject();
                            for (int i = 0; i < colQty; i++)
                            {
                                var value = reader.GetValue(i);
                                JProperty field = new JProperty(columnNames[i], value is DBNull ? null : value);

                                row.Add(field);
                            }
                            groups.Add(row);
                        }
                    }

                    reader.Close();
                    reader.Dispose();
                }
            }
            finally
            {
                conn.Close();
            }

            return new JObject(new JProperty(resultKey, groups));
        }

        /// <summary>
        /// Synchronous variant. Rows are first built as a JArray, then Json.NET deserializes the
        /// array into T. A column's value is kept only where its name matches a member of T and the
        /// value converts to that member's type; columns with no matching member are ignored.
        /// </summary>
        public IEnumerable<T> SqlQuery<T>(string sql, DbParameter[] sqlParams) where T : class
        {
            JArray groups = new JArray();
            var conn = Context.Database.GetDbConnection();
            try
            {
                conn.Open();
                using (var command = conn.CreateCommand())
                {
                    command.CommandText = sql;
                    if (sqlParams != null && sqlParams.Count() > 0)
                    {
                        command.Parameters.AddRange(sqlParams);
                    }
                    var reader = command.ExecuteReader();
                    int colQty = reader.FieldCount;
                    var columnNames = new string[colQty];
                    for (int i = 0; i < colQty; i++)
                    {
                        columnNames[i] = reader.GetName(i);
                    }

                    if (reader.HasRows)
                    {
                        while (reader.Read())
                        {
                            JObject row = new JObject();
                            for (int i = 0; i < colQty; i++)
                            {
                                var value = reader.GetValue(i);
                                JProperty field = new JProperty(columnNames[i], value is DBNull ? null : value);

                                row.Add(field);
                            }
                            groups.Add(row);
                        }
                    }

                    reader.Close();
                    reader.Dispose();
                }
            }
            finally
            {
                conn.Close();
            }

            return groups.ToObject<IEnumerable<T>>();
        }
        

        /// <summary>
        /// Returns the rows as a bare JArray, one JObject per row, or an empty array when no rows
        /// come back.
        /// </summary>
        public async Task<JArray> SqlQueryAsync(string sql, DbParameter[] sqlParams)
        {
            JArray groups = new JArray();
            var conn = Context.Database.GetDbConnection();
            try
            {
                await conn.OpenAsync();
                using (var command = conn.CreateCommand())
                {
                    command.CommandText = sql;
                    if (sqlParams != null && sqlParams.Count() > 0)
                    {
                        command.Parameters.AddRange(sqlParams);
                    }
                    var reader = await command.ExecuteReaderAsync();
                    int colQty = reader.FieldCount;
                    var columnNames = new string[colQty];
                    for (int i = 0; i < colQty; i++)
                    {
                        columnNames[i] = reader.GetName(i);
                    }
                    if (reader.HasRows)
                    {
                        while (await reader.ReadAsync())
                        {
                            JObject row = new JObject();
                            for (int i = 0; i < colQty; i++)
                            {
                                var value = reader.GetValue(i);
                                JProperty field = new JProperty(columnNames[i], value is DBNull ? null : value);

                                row.Add(field);
                            }
                            groups.Add(row);
                        }
                    }

                    reader.Close();
                    reader.Dispose();
                }
            }
            finally
            {
                conn.Close();
            }

            return groups;
        }

        /// <summary>
        /// Runs the keyed overload under a fixed key, then reads the array back out of that key and
        /// deserializes it into T.
        /// </summary>
        public async Task<IEnumerable<T>> SqlQueryAsync<T>(string sql, DbParameter[] sqlParams) where T : class
        {
            string resultKey = "queryKey";
            var jObj = await this.SqlQueryAsync(sql, resultKey, sqlParams);
            if (jObj != null)
            {
                return jObj[resultKey].ToObject<IEnumerable<T>>();
            }
            return default;
        }


        /// <summary>
        /// Returns a table's column names in result order without reading any data.
        /// </summary>
        public async Task<string[]> GetTableColumnNameAsync(string tableName)
        {
            List<string> result = new List<string>();
            var conn = Context.Database.GetDbConnection();
            try
            {
                await conn.OpenAsync();
                using (var command = conn.CreateCommand())
                {
                    // With limit 0, PostgreSQL returns the column description but no rows, so
                    // FieldCount and GetName still work. The table name is spliced into the text
                    // because identifiers cannot be parameters, so CheckTableName vets it first.
                    string query = $"select * from {CheckTableName(tableName)} limit 0";
                    command.CommandText = query;
                    var reader = await command.ExecuteReaderAsync();
                    int colQty = reader.FieldCount;
                    var columnNames = new string[colQty];
                    for (int i = 0; i < colQty; i++)
                    {
                        columnNames[i] = reader.GetName(i);
                    }
                    result.AddRange(columnNames);
                    reader.Close();
                    reader.Dispose();
                }
            }
            finally
            {
                conn.Close();
            }

            return result.ToArray();
        }

        public async Task<int> InsertAsync(string tableName, IDictionary<string, object> field)
        {
            string insertSql = "insert into {0}({1}) values({2})";
            var cols = new StringBuilder();
            var values = new StringBuilder();
            List<DbParameter> sqlParams = new List<DbParameter>();
            foreach (var f in field)
            {
                // Each key goes into the SQL text and also becomes a parameter name, so it is
                // limited to letters, digits and underscores. Keys are left unquoted, so
                // PostgreSQL folds them to lower case when it matches columns.
                CheckIdentifier(f.Key);
                if (cols.Length == 0)
                {
                    cols.AppendFormat("{0}", f.Key);
                }
                else
                {
                    cols.Append(",");
                    cols.AppendFormat("{0}", f.Key);
                }

                var valueParam = $"@{f.Key}";
                if (values.Length == 0)
                {
                    values.Append(valueParam);
                }
                else
                {
                    values.Append(",").Append(valueParam);
                }

                //更改引用类型默认为DBNull
                if (f.Value is string && f.Value.ToString() == "" || f.Value == null)
                {
                    // The condition reads as (string and empty) or null. An empty string is
                    // therefore stored as NULL rather than '', while whitespace and every other
                    // value are passed as they are.
                    sqlParams.Add(new NpgsqlParameter(valueParam, DBNull.Value));
                }
                else
                {
                    sqlParams.Add(new NpgsqlParameter(valueParam, f.Value));
                }

            }

            string sql = string.Format(insertSql, CheckTableName(tableName), cols, values);

            // ExecuteSqlRawAsync passes the NpgsqlParameter objects as they are, and they match
            // the @names written into the text.
            return await Context.Database.ExecuteSqlRawAsync(sql, sqlParams);
        }

        public async Task<int> UpdateAsync(string tableName, IDictionary<string, object> field, IDictionary<string, object> filter)
        {
            string updateSql = "update {0} set {1} where {2}";
            var cols = new StringBuilder();
            var filters = new StringBuilder();
            List<DbParameter> sqlParams = new List<DbParameter>();

            foreach (var f in field)
            {
                CheckIdentifier(f.Key);
                //禁止更新id 、创建时间、创建用户
                if (f.Key.Equals("Id", StringComparison.OrdinalIgnoreCase) || f.Key.Equals("CreateTime", StringComparison.OrdinalIgnoreCase) || f.Key.Equals("CreateUser", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }


                if (cols.Length == 0)
                {
                    cols.AppendFormat("{0}=@{0}", f.Key);
                }
                else
                {
                    cols.Append(",");
                    cols.AppendFormat("{0}=@{0}", f.Key);
                }

                var valueParam = $"@{f.Key}";
                //更改引用类型默认为DBNull
                if (f.Value is string && f.Value.ToString() == "" || f.Value == null)
                {
                    sqlParams.Add(new NpgsqlParameter(valueParam, DBNull.Value));
                }
                else
                {
                    sqlParams.Add(new NpgsqlParameter(valueParam, f.Value));
                }
            }

            foreach (var p in filter)
            {
                CheckIdentifier(p.Key);
                if (filters.Length == 0)
                {
                    // Filter parameters carry an s prefix, so a column used in both set and where
                    // gets two separate parameters, @Name and @sName.
                    filters.AppendFormat("{0}=@s{0}", p.Key);
                }
                else
                {
                    filters.AppendFormat(" and {0}=@s{0}", p.Key);
                }

                var valueParam = $"@s{p.Key}";
                //更改引用类型默认为DBNull
                if (p.Value is string && p.Value.ToString() == "" || p.Value == null)
                {
                    // A null or empty filter value becomes DBNull, and column=NULL is never true
                    // in SQL, so such a filter matches no rows.
                    sqlParams.Add(new NpgsqlParameter(valueParam, DBNull.Value));
                }
                else
                {
                    sqlParams.Add(new NpgsqlParameter(valueParam, p.Value));
                }
            }
            string sql = string.Format(updateSql, CheckTableName(tableName), cols, filters);

            return await Context.Database.ExecuteSqlRawAsync(sql, sqlParams);
        }

        /// <summary>
        /// Deletes the rows that match every filter pair joined with and, and returns the affected
        /// row count.
        /// </summary>
        public async Task<int> DeleteAsync(string tableName, IDictionary<string, object> filter)
        {
            // A null or empty filter returns 0 without running any SQL, so this overload never
            // issues a delete without a where clause.
            if (filter == null || filter.Count == 0)
            {
                return 0;
            }
            string deleteSql = "delete from {0} where {1}";
            var filters = new StringBuilder();
            List<DbParameter> sqlParams = new List<DbParameter>();

            foreach (var p in filter)
            {
                CheckIdentifier(p.Key);
                if (filters.Length == 0)
                {
                    filters.AppendFormat("{0}=@s{0}", p.Key);
                }
                else
                {
                    filters.AppendFormat(" and {0}=@s{0}", p.Key);
                }

                var valueParam = $"@s{p.Key}";
                //更改引用类型默认为DBNull
                if (p.Value is string && p.Value.ToString() == "" || p.Value == null)
                {
                    // As in UpdateAsync, a null or empty value becomes DBNull and matches no rows.
                    sqlParams.Add(new NpgsqlParameter(valueParam, DBNull.Value));
                }
                else
                {
                    sqlParams.Add(new NpgsqlParameter(valueParam, p.Value));
                }
            }
            string sql = string.Format(deleteSql, CheckTableName(tableName), filters);

            return await Context.Database.ExecuteSqlRawAsync(sql, sqlParams);
        }

        /// <summary>
        /// whereFilter goes into the SQL verbatim and is not checked; only the table name is.
        /// Values belong in the DbParameter sequence, and whereFilter refers to them by name.
        /// </summary>
        public async Task<int> DeleteAsync(string tableName, string whereFilter, IEnumerable<DbParameter> DbParameter)
        {
            // A blank filter returns 0 without running any SQL.
            if (string.IsNullOrWhiteSpace(whereFilter))
            {
                return 0;
            }
            string deleteSql = "delete from {0} where {1}";
            string sql = string.Format(deleteSql, CheckTableName(tableName), whereFilter);

            return await Context.Database.ExecuteSqlRawAsync(sql, DbParameter);
        }

        /// <summary>
        /// Reports whether a row with the given Id exists; the id is sent as a string parameter.
        /// Any exception, whether from a missing table or a failed connection, is turned into
        /// false.
        /// </summary>
        public async Task<bool> ExistsRowAsync(string tableName, string id)
        {
            var conn = Context.Database.GetDbConnection();
            try
            {
                await conn.OpenAsync();
                using (var command = conn.CreateCommand())
                {
                    string query = $"SELECT 1 from {CheckTableName(tableName)} where Id=@Id";
                    command.CommandText = query;
                    command.Parameters.Add(new NpgsqlParameter("@Id", id));
                    var reader = await command.ExecuteReaderAsync();
                    int colQty = reader.FieldCount;
                    var columnNames = new string[colQty];
                    for (int i = 0; i < colQty; i++)
                    {
                        columnNames[i] = reader.GetName(i);
                    }

                    if (reader.HasRows)
                    {
                        // Returning here still runs the finally block, which closes the
                        // connection.
                        return true;
                    }
                    reader.Close();
                    reader.Dispose();
                }
            }
            catch
            {
                return false;
            }
            finally
            {
                conn.Close();
            }

            return false;
        }

        /// <summary>
        /// Accepts a name made only of letters, digits and underscores, with letters judged by
        /// char.IsLetterOrDigit, so Unicode letters pass. A null or empty name, or one containing a
        /// space, quote, dot or hyphen, throws ArgumentException; for example, user_id passes and
        /// user-id throws.
        /// </summary>
        private static string CheckIdentifier(string name)
        {
            if (string.IsNullOrEmpty(name) || !name.All(c => char.IsLetterOrDigit(c) || c == '_'))
            {
                throw new ArgumentException($"Invalid column name '{name}'.");
            }
            return name;
        }

        /// <summary>
        /// Splits the name on dots and requires each part to be either plain letters, digits and
        /// underscores or a double-quoted name. Example: public.orders and public."Order Items"
        /// pass, while public..orders fails on its empty part. A dot inside quotes also fails,
        /// because the split happens before the quote check.
        /// </summary>
        private static string CheckTableName(string tableName)
        {
            if (string.IsNullOrWhiteSpace(tableName))
            {
                throw new ArgumentException("Table name is required.");
            }
            foreach (var part in tableName.Split('.'))
            {
                // A quoted part needs at least one character between its quotes, and the first
                // quote after the opening one must be the last character, so "" and "a"b" are
                // rejected.
                bool quoted = part.Length > 2 && part[0] == '"' && part.IndexOf('"', 1) == part.Length - 1;
                if (!quoted && (part.Length == 0 || !part.All(c => char.IsLetterOrDigit(c) || c == '_')))
                {
                    throw new ArgumentException($"Invalid table name '{tableName}'.");
                }
            }
            return tableName;
        }
    }
}
