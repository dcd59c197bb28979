/*
 * Provides the test fixture. ItemContext is a context with no entity sets, and Item is the target
 * for mapping columns to properties. Db owns a provider, a scope and a table that exists only for
 * that instance, and tests reach them through RawSql, Context and Rows.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using System;

namespace Evrerel.Core.Tests
{
    public class ItemContext : DbContext
    {
        public ItemContext(DbContextOptions<ItemContext> options) : base(options) { }
    }

    public class Item
    {
        public string Id { get; set; }
        public string Name { get; set; }
    }

    /// <summary>
    /// Joins the library as a caller does: AddDbContext with Npgsql, AddRawSqlService, IRawSql
    /// resolved in a fresh scope before the context is used. Each instance makes its own table
    /// with rows ('1','a',...) and ('2', all NULL), and drops it on Dispose.
    /// </summary>
    public sealed class Db : IDisposable
    {
        /// <summary>
        /// This reads the same variable as the example program, so one setting points both at a
        /// server.
        /// </summary>
        public static readonly string ConnectionString = Environment.GetEnvironmentVariable("RAWSQL_CONNECTION")
            ?? "Host=127.0.0.1;Username=postgres;Password=postgres;Database=postgres";

        /// <summary>
        /// The "N" format gives 32 hex digits with no hyphens, so the name is a plain identifier
        /// that is unique to each instance, and tests never share rows.
        /// </summary>
        public readonly string Table = "item_" + Guid.NewGuid().ToString("N");
        public readonly ServiceProvider Provider;
        public readonly IServiceScope Scope;
        public readonly IRawSql RawSql;
        public readonly ItemContext Context;

        public Db()
        {
            var services = new ServiceCollection();
            services.AddDbContext<ItemContext>(o => o.UseNpgsql(ConnectionString));
            services.AddRawSqlService<ItemContext>();
            Provider = services.BuildServiceProvider();
            Scope = Provider.CreateScope();
            RawSql = Scope.ServiceProvider.GetRequiredService<IRawSql>();
            Context = Scope.ServiceProvider.GetRequiredService<ItemContext>();
            Context.Database.ExecuteSqlRaw("create table " + Table + " (id text primary key, name text, born date, createtime timestamp, createuser text)");
            // Row '2' is NULL in every column except id, and tests use it to check how nulls are
            // handled.
            Context.Database.ExecuteSqlRaw("insert into " + Table + " values ('1', 'a', '2020-01-02', '2020-01-01', 'root'), ('2', null, null, null, null)");
        }

        /// <summary>
        /// Blocks on the task, and sorts by id so that index 0 is row '1' and index 1 is row '2'.
        /// </summary>
        public JArray Rows() => Context.Database.SqlQueryAsJsonArrayAsync("select * from " + Table + " order by id").Result;

        public void Dispose()
        {
            // The table is dropped while the scope, which owns Context, is still alive.
            Context.Database.ExecuteSqlRaw("drop table if exists " + Table);
            Scope.Dispose();
            Provider.Dispose();
        }
    }
}
