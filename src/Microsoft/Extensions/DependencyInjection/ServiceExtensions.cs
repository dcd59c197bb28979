/*
 * Registers IRawSql as a transient service implemented by RawSql closed over TContext via
 * MakeGenericType, which throws ArgumentException when TContext is not a DbContext.
 */
using Microsoft.Extensions.DependencyInjection;
using System;
using Evrerel.Core.RawSql.PostgreSQL;

namespace Microsoft.Extensions.DependencyInjection
{
    public static class ServiceExtensions
    {
        public static IServiceCollection AddRawSqlService<TContext>(this IServiceCollection services)
        {
            Type serviceType = typeof(Evrerel.Core.IRawSql);
            Type implType = typeof(RawSql<>).MakeGenericType(typeof(TContext));
            return services.AddTransient(serviceType, implType);
        }
    }
}
