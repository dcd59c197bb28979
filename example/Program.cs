/*
 * Builds a service container with an Npgsql-backed context and the raw SQL service, then runs a
 * short round trip against a scratch table: recreate it, insert two rows, rename one, print them,
 * check that one exists, delete it and print what is left. The connection string is read from
 * RAWSQL_CONNECTION and falls back to a local PostgreSQL server.
 */
using Evrerel.Core;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;

var connectionString = Environment.GetEnvironmentVariable("RAWSQL_CONNECTION")
    ?? "Host=127.0.0.1;Username=postgres;Password=postgres;Database=postgres";

var services = new ServiceCollection();
services.AddDbContext<ExampleContext>(o => o.UseNpgsql(connectionString));
// Registers IRawSql for ExampleContext, so the service works against the same database as the
// context.
services.AddRawSqlService<ExampleContext>();
using var provider = services.BuildServiceProvider();
// AddDbContext registers the context as scoped, so both services are resolved from a scope rather
// than from the root provider.
using var scope = provider.CreateScope();
var rawSql = scope.ServiceProvider.GetRequiredService<IRawSql>();
var db = scope.ServiceProvider.GetRequiredService<ExampleContext>().Database;

// Dropping first lets the program be rerun without a primary-key clash on ids '1' and '2'.
db.ExecuteSqlRaw("drop table if exists example_item");
db.ExecuteSqlRaw("create table example_item (id text primary key, name text, createtime timestamp default now())");

await rawSql.InsertAsync("example_item", new Dictionary<string, object> { ["id"] = "1", ["name"] = "apple" });
await rawSql.InsertAsync("example_item", new Dictionary<string, object> { ["id"] = "2", ["name"] = "pear" });
// The second dictionary is the filter, so only the row with id '1' gets the new name.
await rawSql.UpdateAsync("example_item", new Dictionary<string, object> { ["name"] = "green apple" }, new Dictionary<string, object> { ["id"] = "1" });
Console.WriteLine(await rawSql.SqlQueryAsync("select id, name from example_item order by id", null));
Console.WriteLine("Row 2 exists: " + await rawSql.ExistsRowAsync("example_item", "2"));
await rawSql.DeleteAsync("example_item", new Dictionary<string, object> { ["id"] = "2" });
// This DatabaseFacade extension returns an object holding a column header and the rows, and it now
// shows only row '1'.
Console.WriteLine(await db.SqlQueryAsync("select id, name from example_item"));

class ExampleContext : DbContext
{
    public ExampleContext(DbContextOptions<ExampleContext> options) : base(options) { }
}
