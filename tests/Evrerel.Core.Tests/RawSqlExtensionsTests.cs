/*
 * Exercises the DatabaseFacade extension methods directly on a Db fixture table. It covers
 * header-plus-rows JSON, bare JSON arrays, mapping to Item, data readers filled by a positional
 * placeholder, and table column lookup with name checks.
 */
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json.Linq;
using Npgsql;
using System;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace Evrerel.Core.Tests
{
    public class RawSqlExtensionsTests
    {
        [Fact]
        public async Task SqlQueryAsync_ReturnsColumnsAndTable()
        {
            using var db = new Db();
            // No row has id 'x', so both rows come back. Columns lists each column's Name, short
            // Type name and TypeFullName, and Table holds one object per row keyed by column name.
            var result = await db.Context.Database.SqlQueryAsync("select id, name from " + db.Table + " where id <> @skip order by id", new NpgsqlParameter("skip", "x"));

            Assert.Equal(new[] { "id", "name" }, result["Columns"].Select(c => (string)c["Name"]));
            Assert.Equal("String", (string)result["Columns"][0]["Type"]);
            Assert.Equal("System.String", (string)result["Columns"][0]["TypeFullName"]);
            Assert.Equal("a", (string)result["Table"][0]["name"]);
            // A database NULL becomes a JSON null token rather than a missing property.
            Assert.Equal(JTokenType.Null, result["Table"][1]["name"].Type);

            // Inside the caller's transaction the open connection is used and left open.
            using (var tx = db.Context.Database.BeginTransaction())
            {
                db.Context.Database.ExecuteSqlRaw("insert into " + db.Table + " (id) values ('3')");
                Assert.Equal(3, (await db.Context.Database.SqlQueryAsync("select id from " + db.Table))["Table"].Count());
                Assert.Equal(3, db.Rows().Count);
                tx.Rollback();
            }
            // After the rollback only the fixture's two rows remain.
            Assert.Equal(2, db.Rows().Count);
        }

        [Fact]
        public async Task SqlQueryAsync_EmptyResultKeepsColumnsHeader()
        {
            using var db = new Db();
            // "where false" returns no rows, but the Columns header is still filled from the
            // result schema, and a date column reports DateTime.
            var result = await db.Context.Database.SqlQueryAsync("select id, born from " + db.Table + " where false");

            Assert.Equal(new[] { "id", "born" }, result["Columns"].Select(c => (string)c["Name"]));
            Assert.Equal("DateTime", (string)result["Columns"][1]["Type"]);
            Assert.Empty(result["Table"]);
        }

        [Fact]
        public async Task SqlQueryAsJsonArrayAsync_ReturnsBareRows()
        {
            using var db = new Db();
            var rows = await db.Context.Database.SqlQueryAsJsonArrayAsync("select id from " + db.Table + " where id = @id", new NpgsqlParameter("id", "2"));

            // Compact output shows only the selected column and no header object.
            Assert.Equal("[{\"id\":\"2\"}]", rows.ToString(Newtonsoft.Json.Formatting.None));
        }

        [Fact]
        public async Task SqlQueryAsyncOfT_MapsRowsByColumnName()
        {
            using var db = new Db();
            // Columns are selected as name and then id, the reverse of Item's property order, so
            // the passing asserts show mapping by name, not by position.
            var items = (await db.Context.Database.SqlQueryAsync<Item>("select name, id from " + db.Table + " order by id")).ToList();

            Assert.Equal(new[] { "1", "2" }, items.Select(i => i.Id));
            Assert.Equal("a", items[0].Name);
            Assert.Null(items[1].Name);
        }

        [Fact]
        public void ExecuteSqlQuery_ReadsRowsWithPositionalValue()
        {
            using var db = new Db();
            // {0} is filled from the trailing argument. The returned wrapper advances with Read
            // and exposes the underlying reader as DbDataReader.
            using (var reader = db.Context.Database.ExecuteSqlQuery("select name from " + db.Table + " where id = {0}", "1"))
            {
                Assert.True(reader.Read());
                Assert.Equal("a", reader.DbDataReader.GetString(0));
                Assert.False(reader.Read());
            }
        }

        [Fact]
        public async Task ExecuteSqlQueryAsync_ReadsRowsWithPositionalValue()
        {
            using var db = new Db();
            using (var reader = await db.Context.Database.ExecuteSqlQueryAsync("select id from " + db.Table + " where name = {0}", "a"))
            {
                Assert.True(await reader.ReadAsync());
                Assert.Equal("1", reader.DbDataReader.GetString(0));
                Assert.False(await reader.ReadAsync());
            }
        }

        [Fact]
        public async Task GetTableColumnNameAsync_ReturnsColumnNames()
        {
            using var db = new Db();
            var names = await db.Context.Database.GetTableColumnNameAsync(db.Table);

            // Names come back in the order the fixture's create statement declares them.
            Assert.Equal(new[] { "id", "name", "born", "createtime", "createuser" }, names);
        }

        [Fact]
        public async Task GetTableColumnNameAsync_ChecksTableName()
        {
            using var db = new Db();
            // A second table with a quoted name containing a space checks that quoted identifiers
            // are accepted.
            db.Context.Database.ExecuteSqlRaw("create table \"" + db.Table + " Q\" (x int)");
            try
            {
                // A schema-qualified name is accepted and finds the fixture table's five columns.
                Assert.Equal(5, (await db.Context.Database.GetTableColumnNameAsync("public." + db.Table)).Length);
                Assert.Equal(new[] { "x" }, await db.Context.Database.GetTableColumnNameAsync("\"" + db.Table + " Q\""));
                // A statement separator, an empty name part, a blank name and a stray quote inside
                // a quoted name each throw ArgumentException.
                foreach (var bad in new[] { db.Table + "; drop table x", "a..b", " ", "\"a\"b\"" })
                {
                    await Assert.ThrowsAsync<ArgumentException>(() => db.Context.Database.GetTableColumnNameAsync(bad));
                }
            }
            finally
            {
                // Db.Dispose drops only its own table, so this extra one is dropped here, even
                // when an assert fails.
                db.Context.Database.ExecuteSqlRaw("drop table \"" + db.Table + " Q\"");
            }
        }
    }
}
