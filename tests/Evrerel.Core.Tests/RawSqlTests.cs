/*
 * Exercises IRawSql as resolved by the fixture. It checks how the service is registered, the JSON
 * shapes of its queries, how insert and update bind values and check names, which columns update
 * leaves alone, how delete filters, and how existence checks respond.
 */
using Evrerel.Core.RawSql.PostgreSQL;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Npgsql;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace Evrerel.Core.Tests
{
    public class RawSqlTests
    {
        [Fact]
        public void AddRawSqlService_ResolvesTransientRawSqlWithOwnNoTrackingContext()
        {
            using var db = new Db();
            // A second resolve in the same scope gives a different instance, which shows a
            // transient registration.
            var other = db.Scope.ServiceProvider.GetRequiredService<IRawSql>();

            var rawSql = Assert.IsType<RawSql<ItemContext>>(db.RawSql);
            Assert.NotSame(db.RawSql, other);
            // The service holds its own context instance, not the scoped one, with no-tracking
            // queries and the same connection string.
            Assert.NotSame(db.Context, rawSql.Context);
            Assert.Equal(QueryTrackingBehavior.NoTracking, rawSql.Context.ChangeTracker.QueryTrackingBehavior);
            Assert.Equal(db.Context.Database.GetConnectionString(), rawSql.Context.Database.GetConnectionString());
        }

        [Fact]
        public async Task SqlQueryWithHeaderAsync_AddsAssemblyQualifiedName()
        {
            using var db = new Db();
            // This header also carries AssemblyQualifiedName, and Type.GetType turns it back into
            // System.String.
            var result = await db.RawSql.SqlQueryWithHeaderAsync("select id from " + db.Table + " where id = @id", new DbParameter[] { new NpgsqlParameter("id", "1") });

            var column = result["Columns"].Single();
            Assert.Equal("id", (string)column["Name"]);
            Assert.Equal(typeof(string), Type.GetType((string)column["AssemblyQualifiedName"]));
            Assert.Equal("1", (string)result["Table"].Single()["id"]);
        }

        [Fact]
        public async Task SqlQueryAsync_WrapsRowsUnderResultKey()
        {
            using var db = new Db();
            // A null parameter array is accepted, and the rows are wrapped under the given key.
            var result = await db.RawSql.SqlQueryAsync("select id from " + db.Table + " order by id", "items", null);

            Assert.Equal("{\"items\":[{\"id\":\"1\"},{\"id\":\"2\"}]}", result.ToString(Newtonsoft.Json.Formatting.None));
        }

        [Fact]
        public async Task SqlQuery_ReturnsRowsAsJsonAndAsT()
        {
            using var db = new Db();
            var sql = "select id, name from " + db.Table + " where id = @id";

            var rows = await db.RawSql.SqlQueryAsync(sql, new DbParameter[] { new NpgsqlParameter("id", "1") });
            var typed = await db.RawSql.SqlQueryAsync<Item>(sql, new DbParameter[] { new NpgsqlParameter("id", "1") });
            // Each call gets its own parameter array and parameter object.
            var sync = db.RawSql.SqlQuery<Item>(sql, new DbParameter[] { new NpgsqlParameter("id", "1") });

            Assert.Equal("[{\"id\":\"1\",\"name\":\"a\"}]", rows.ToString(Newtonsoft.Json.Formatting.None));
            Assert.Equal("a", typed.Single().Name);
            Assert.Equal("1", sync.Single().Id);
        }

        [Fact]
        public async Task SqlQueryAsync_WritesDateAsDateTimeAndNullAsNull()
        {
            using var db = new Db();
            var rows = await db.RawSql.SqlQueryAsync("select born from " + db.Table + " order by id", null);

            // A date column comes back as a JSON Date token holding midnight of that day.
            Assert.Equal(JTokenType.Date, rows[0]["born"].Type);
            Assert.Equal(new DateTime(2020, 1, 2), (DateTime)rows[0]["born"]);
            Assert.Equal(JTokenType.Null, rows[1]["born"].Type);
        }

        [Fact]
        public async Task GetTableColumnNameAsync_ReturnsNamesAndChecksTableName()
        {
            using var db = new Db();

            Assert.Equal(new[] { "id", "name", "born", "createtime", "createuser" }, await db.RawSql.GetTableColumnNameAsync("public." + db.Table));
            await Assert.ThrowsAsync<ArgumentException>(() => db.RawSql.GetTableColumnNameAsync(db.Table + " x"));
        }

        [Fact]
        public async Task InsertAsync_InsertsOneRow()
        {
            using var db = new Db();
            // The DateTime is bound to the date column. The count is affected rows, and the new
            // row is index 2 because '3' sorts after '1' and '2'.
            var count = await db.RawSql.InsertAsync(db.Table, new Dictionary<string, object> { ["id"] = "3", ["name"] = "c", ["born"] = new DateTime(2021, 5, 6) });

            Assert.Equal(1, count);
            var row = db.Rows()[2];
            Assert.Equal("c", (string)row["name"]);
            Assert.Equal(new DateTime(2021, 5, 6), (DateTime)row["born"]);
        }

        [Fact]
        public async Task UpdateAsync_SetsFieldsOnMatchingRows()
        {
            using var db = new Db();
            // Both filter pairs must match. Only row '1' has id '1' with createuser 'root', so the
            // count is 1, and row '2' keeps its NULL name.
            var count = await db.RawSql.UpdateAsync(db.Table, new Dictionary<string, object> { ["name"] = "z" }, new Dictionary<string, object> { ["id"] = "1", ["createuser"] = "root" });

            Assert.Equal(1, count);
            Assert.Equal(new[] { "z", null }, db.Rows().Select(r => (string)r["name"]));
        }

        [Fact]
        public async Task InsertAndUpdate_StoreEmptyStringAndNullAsNull()
        {
            using var db = new Db();
            // An empty string and a null are both stored as NULL, on insert and on update alike.
            await db.RawSql.InsertAsync(db.Table, new Dictionary<string, object> { ["id"] = "3", ["name"] = "", ["createuser"] = null });
            await db.RawSql.UpdateAsync(db.Table, new Dictionary<string, object> { ["name"] = "", ["born"] = null }, new Dictionary<string, object> { ["id"] = "1" });

            var rows = db.Rows();
            Assert.Equal(JTokenType.Null, rows[2]["name"].Type);
            Assert.Equal(JTokenType.Null, rows[2]["createuser"].Type);
            Assert.Equal(JTokenType.Null, rows[0]["name"].Type);
            Assert.Equal(JTokenType.Null, rows[0]["born"].Type);
        }

        [Fact]
        public async Task UpdateAsync_NeverSetsIdCreateTimeOrCreateUser()
        {
            using var db = new Db();
            var before = db.Rows()[0];
            // The keys differ in case from the columns. The id, createtime and createuser columns
            // are skipped whatever their case, while name is still set.
            await db.RawSql.UpdateAsync(db.Table,
                new Dictionary<string, object> { ["ID"] = "9", ["name"] = "z", ["CreateTime"] = DateTime.Now, ["createUSER"] = "x" },
                new Dictionary<string, object> { ["id"] = "1" });

            var row = db.Rows()[0];
            Assert.Equal("z", (string)row["name"]);
            Assert.Equal("1", (string)row["id"]);
            // createtime matches the snapshot taken before the update.
            Assert.Equal(before["createtime"], row["createtime"]);
            Assert.Equal("root", (string)row["createuser"]);
        }

        [Fact]
        public async Task InsertAndUpdate_BadNameThrowsAndWritesNothing()
        {
            using var db = new Db();
            var before = db.Rows().ToString();

            // A bad column name, table name or filter key throws ArgumentException. The serialized
            // rows compared afterwards show nothing was written.
            await Assert.ThrowsAsync<ArgumentException>(() => db.RawSql.InsertAsync(db.Table, new Dictionary<string, object> { ["id"] = "3", ["name];--"] = "c" }));
            await Assert.ThrowsAsync<ArgumentException>(() => db.RawSql.InsertAsync(db.Table + ";", new Dictionary<string, object> { ["id"] = "3" }));
            await Assert.ThrowsAsync<ArgumentException>(() => db.RawSql.UpdateAsync(db.Table, new Dictionary<string, object> { ["name"] = "z", ["born=now()"] = null }, new Dictionary<string, object> { ["id"] = "1" }));
            await Assert.ThrowsAsync<ArgumentException>(() => db.RawSql.UpdateAsync(db.Table, new Dictionary<string, object> { ["name"] = "z" }, new Dictionary<string, object> { ["1=1 or id"] = "1" }));
            Assert.Equal(before, db.Rows().ToString());
        }

        [Fact]
        public async Task DeleteAsync_DeletesRowsMatchingEveryFilterPair()
        {
            using var db = new Db();

            // Pairs are combined so that all must match: id '1' with name 'b' matches no row and
            // returns 0, while name 'a' deletes row '1'.
            Assert.Equal(0, await db.RawSql.DeleteAsync(db.Table, new Dictionary<string, object> { ["id"] = "1", ["name"] = "b" }));
            Assert.Equal(1, await db.RawSql.DeleteAsync(db.Table, new Dictionary<string, object> { ["id"] = "1", ["name"] = "a" }));
            Assert.Equal("2", (string)db.Rows().Single()["id"]);
        }

        [Fact]
        public async Task DeleteAsync_DeletesByWhereTextWithParameters()
        {
            using var db = new Db();

            // The where text is used as given, with @id bound from the parameter, so only row '2'
            // is removed.
            Assert.Equal(1, await db.RawSql.DeleteAsync(db.Table, "id = @id and name is null", new DbParameter[] { new NpgsqlParameter("id", "2") }));
            Assert.Equal("1", (string)db.Rows().Single()["id"]);
        }

        [Fact]
        public async Task DeleteAsync_EmptyFilterOrBlankWhereDeletesNothing()
        {
            using var db = new Db();

            // A null filter, an empty filter and a blank where text each delete nothing and return
            // 0, rather than removing every row.
            Assert.Equal(0, await db.RawSql.DeleteAsync(db.Table, (IDictionary<string, object>)null));
            Assert.Equal(0, await db.RawSql.DeleteAsync(db.Table, new Dictionary<string, object>()));
            Assert.Equal(0, await db.RawSql.DeleteAsync(db.Table, " ", new DbParameter[0]));
            Assert.Equal(2, db.Rows().Count);
        }

        [Fact]
        public async Task ExistsRowAsync_TellsWhetherIdExists()
        {
            using var db = new Db();

            // The id is looked up in the table's id column, and '9' matches no row.
            Assert.True(await db.RawSql.ExistsRowAsync(db.Table, "2"));
            Assert.False(await db.RawSql.ExistsRowAsync(db.Table, "9"));
        }

        [Fact]
        public async Task ExistsRowAsync_GivesFalseOnError()
        {
            using var db = new Db();

            // A missing table makes the query fail, and that failure comes back as false.
            Assert.False(await db.RawSql.ExistsRowAsync(db.Table + "_missing", "1"));
        }
    }
}
