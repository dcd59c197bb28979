/*
 * Declares the raw SQL operations: queries that return JSON rows, with or without a column header
 * or under a named key, or objects mapped by column name; a table's column names; and insert,
 * update, delete and existence checks. These take dictionaries keyed by column name and return
 * affected-row counts or a flag.
 */
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Data.Common;
using System.Threading.Tasks;

namespace Evrerel.Core
{
    /// <summary>
    /// Raw SQL service registered by AddRawSqlService; RawSql&lt;TContext&gt; implements it for
    /// PostgreSQL.
    /// </summary>
    public interface IRawSql
    {
        Task<JObject> SqlQueryWithHeaderAsync(string sql, DbParameter[] sqlParams);

        Task<JObject> SqlQueryAsync(string sql, string resultKey, DbParameter[] sqlParams);

        IEnumerable<T> SqlQuery<T>(string sql, DbParameter[] sqlParams) where T : class;

        Task<JArray> SqlQueryAsync(string sql, DbParameter[] sqlParams);

        Task<IEnumerable<T>> SqlQueryAsync<T>(string sql, DbParameter[] sqlParams) where T : class;

        Task<string[]> GetTableColumnNameAsync(string tableName);

        Task<int> InsertAsync(string tableName, IDictionary<string, object> field);

        /// <summary>
        /// The shown tests expect every filter pair to match for a row to change, and expect the
        /// id, createtime and createuser fields to be skipped.
        /// </summary>
        Task<int> UpdateAsync(string tableName, IDictionary<string, object> field, IDictionary<string, object> filter);

        Task<int> DeleteAsync(string tableName, IDictionary<string, object> filter);

        /// <summary>
        /// The where text is inserted as SQL, and values are passed as parameters.
        /// </summary>
        Task<int> DeleteAsync(string tableName, string whereFilter, IEnumerable<DbParameter> DbParameter);

        /// <summary>
        /// The shown tests expect false, not an exception, when the table does not exist.
        /// </summary>
        Task<bool> ExistsRowAsync(string tableName, string id);
    }
}
