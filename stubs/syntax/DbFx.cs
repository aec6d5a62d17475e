// Stand-in for the database part of the maker's utility library syntax (syntax.DbFx, syntax.DbFx.Dapper), which can't be had:
// a registry over the data source that a caller hands in, and queries through Dapper.
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;
using Dapper;

namespace syntax.DbFx
{
    public interface IDataSourceRegistry<TDataSource> where TDataSource : DbDataSource
    {
        /// <summary>The schema that holds the application's tables.</summary>
        string GetDbSchema();

        /// <summary>The data source of a name; null names the default one.</summary>
        TDataSource GetDataSource(string name);
    }

    /// <summary>A registry of one data source, which serves every name.</summary>
    public class DataSourceRegistry : IDataSourceRegistry<DbDataSource>
    {
        private readonly DbDataSource dataSource;
        private readonly string dbSchema;

        public DataSourceRegistry(DbDataSource dataSource, string dbSchema)
        {
            this.dataSource = dataSource;
            this.dbSchema = dbSchema;
        }

        public string GetDbSchema()
        {
            return dbSchema;
        }

        public DbDataSource GetDataSource(string name)
        {
            return dataSource;
        }
    }
}

namespace syntax.DbFx.Dapper
{
    public static class SqlCmd
    {
        /// <summary>Runs a query and gives each row as a dictionary of its columns.</summary>
        public static async Task<IList<Dictionary<TKey, TValue>>> QueryAsDictionaryListAsync<TKey, TValue>(IDataSourceRegistry<DbDataSource> dataSourceRegistry, string dataSourceName, string sql, object parameters)
        {
            await using DbConnection connection = await dataSourceRegistry.GetDataSource(dataSourceName).OpenConnectionAsync();
            var rows = await connection.QueryAsync(sql, parameters);
            return rows.Cast<IDictionary<string, object>>()
                       .Select(row => row.ToDictionary(column => (TKey)Convert.ChangeType(column.Key, typeof(TKey)),
                                                       column => column.Value == null ? default : (TValue)Convert.ChangeType(column.Value, typeof(TValue))))
                       .ToList();
        }
    }
}
