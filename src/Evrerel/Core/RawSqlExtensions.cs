/*
 * Runs raw SQL through a context's own connection and returns the rows as Json.NET objects, as
 * typed instances or as an EF Core RelationalDataReader. The JSON methods each open the connection
 * through the facade, run one command, and turn every row into a JObject keyed by column name,
 * with DBNull as null. They then call CloseConnection in a finally block. The ExecuteSqlQuery pair
 * instead builds the command with EF Core's internal raw SQL services and hands the reader back to
 * the caller. GetTableColumnNameAsync reads only column metadata, after CheckTableName has vetted
 * the table name.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Storage;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;
namespace Evrerel.Core
{
    /// <summary>
    /// Extension methods on a context's DatabaseFacade. They open the context's own DbConnection
    /// through the context and close it when done, whether or not the query fails, unless it was
    /// already open, e.g. in the caller's transaction.
    /// </summary>
    public static class RawSqlExtensions
    {
        /// <summary>
        /// Returns { Columns, Table } as RawSql's header query does, but each column entry has only
        /// Name, Type and TypeFullName. Because sqlParams is params, callers may pass no parameters
        /// at all.
        /// </summary>
        public static async Task<JObject> SqlQueryAsync(this DatabaseFacade db, string sql, params DbParameter[] sqlParams)
        {
            JObject result = new JObject();
            JArray groups = new JArray();
            // The connection belongs to the context and is not disposed here. The finally only
            // closes it if it was opened here, leaving the context able to reopen it.
            var conn = db.GetDbConnection();
            try
            {
                await db.OpenConnectionAsync();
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
                    JArray cols = new JArray();
                    for (int i = 0; i < colQty; i++)
                    {
                        columnNames[i] = reader.GetName(i);

                        JObject col = new JObject();
                        col.Add(new JProperty("Name", columnNames[i]));
                        col.Add(new JProperty("Type", reader.GetFieldType(i).Name));
                        col.Add(new JProperty("TypeFullName", reader.GetFieldType(i).FullName));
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
                                // Two result columns with the same name make JObject.Add throw, so
                                // duplicated names need aliases.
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
                // Runs even when the open or the reader throws, so a failed query does not leave
                // the shared connection open.
                db.CloseConnection();
            }

            return result;
        }

        /// <summary>
        /// Returns only the row array, one JObject per row, which is empty when no rows come back.
        /// </summary>
        public static async Task<JArray> SqlQueryAsJsonArrayAsync(this DatabaseFacade db, string sql, params DbParameter[] sqlParams)
        {
            JArray groups = new JArray();
            var conn = db.GetDbConnection();
            try
            {
                await db.OpenConnectionAsync();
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
                db.CloseConnection();
            }

            return groups;
        }

        /// <summary>
        /// Json.NET matches column names to members of T; columns with no matching member are
        /// ignored.
        /// </summary>
        public static async Task<IEnumerable<T>> SqlQueryAsync<T>(this DatabaseFacade db, string sql, params DbParameter[] sqlParams) where T : class
        {
            var rows = await db.SqlQueryAsJsonArrayAsync(sql, sqlParams);
            if (rows != null)
            {
                return rows.ToObject<IEnumerable<T>>();
            }
            return default;
        }

        /// <summary>
        /// Runs sql through EF Core's raw SQL command builder and returns the reader without
        /// consuming it. Disposing the reader is the caller's job.
        /// </summary>
        public static RelationalDataReader ExecuteSqlQuery(this DatabaseFacade databaseFacade, string sql, params object[] parameters)
        {
            var concurrencyDetector = databaseFacade.GetService<IConcurrencyDetector>();

            // While this section is held, the concurrency detector makes any other operation on
            // the same context throw. The section ends when the method returns, before the caller
            // starts reading.
            using (concurrencyDetector.EnterCriticalSection())
            {
                // Build turns sql and parameters into a relational command plus its parameter
                // values, the same step EF Core's own raw SQL methods take.
                var rawSqlCommand = databaseFacade
                    .GetService<IRawSqlCommandBuilder>()
                    .Build(sql, parameters);

                // The parameter object ties the command to the context's relational connection and
                // to the values that Build produced.
                var rc =
                    new RelationalCommandParameterObject(
                        databaseFacade.GetService<IRelationalConnection>(),
                        rawSqlCommand.ParameterValues,
                        null,
                        databaseFacade.GetService<ICurrentDbContext>().Context,
                        null);

                return rawSqlCommand.RelationalCommand.ExecuteReader(rc);
            }
        }

        /// <summary>
        /// Async form of ExecuteSqlQuery, with the same reader ownership; the critical section
        /// stays held across the await.
        /// </summary>
        public static async Task<RelationalDataReader> ExecuteSqlQueryAsync(this DatabaseFacade databaseFacade, string sql, params object[] parameters)
        {
            var concurrencyDetector = databaseFacade.GetService<IConcurrencyDetector>();

            using (concurrencyDetector.EnterCriticalSection())
            {
                var rawSqlCommand = databaseFacade
                    .GetService<IRawSqlCommandBuilder>()
                    .Build(sql, parameters);

                var rc =
                    new RelationalCommandParameterObject(
                        databaseFacade.GetService<IRelationalConnection>(),
                        rawSqlCommand.ParameterValues,
                        null,
                        databaseFacade.GetService<ICurrentDbContext>().Context,
                        null);

                return await rawSqlCommand.RelationalCommand.ExecuteReaderAsync(rc);
            }
        }

        public static async Task<string[]> GetTableColumnNameAsync(this DatabaseFacade db, string tableName)
        {
            List<string> result = new List<string>();
            var conn = db.GetDbConnection();
            try
            {
                await db.OpenConnectionAsync();
                using (var command = conn.CreateCommand())
                {
                    // With limit 0 the result carries column names but no rows, and the table name
                    // is checked before it is spliced into the text.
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
                db.CloseConnection();
            }

            return result.ToArray();
        }

        /// <summary>
        /// Applies the same rule as RawSql: dot-separated parts, each either plain letters, digits
        /// and underscores or double-quoted without an inner quote. Any other name throws
        /// ArgumentException before it reaches the SQL.
        /// </summary>
        private static string CheckTableName(string tableName)
        {
            if (string.IsNullOrWhiteSpace(tableName))
            {
                throw new ArgumentException("Table name is required.");
            }
            foreach (var part in tableName.Split('.'))
            {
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
