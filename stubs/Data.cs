// Stand-in for the host platform's data layer (Nop.Data): one SQLite database reached through linq2db, and
// the plug-in migrations run by FluentMigrator. Table names come from every INameCompatibility, else the class
// name; only properties of a column type are columns.
using System.Globalization;
using System.Reflection;
using FluentMigrator;
using FluentMigrator.Builders.Create;
using FluentMigrator.Builders.Create.Table;
using LinqToDB;
using LinqToDB.Async;
using LinqToDB.Data;
using LinqToDB.DataProvider.SQLite;
using LinqToDB.Mapping;
using Nop.Core;
using Nop.Data.Mapping;

namespace Nop.Data
{
    public interface IRepository<TEntity> where TEntity : BaseEntity
    {
        IQueryable<TEntity> Table { get; }
        Task<TEntity> GetByIdAsync(int? id);
        Task<IPagedList<TEntity>> GetAllPagedAsync(Func<IQueryable<TEntity>, IQueryable<TEntity>> func = null, int pageIndex = 0, int pageSize = int.MaxValue);
        Task InsertAsync(TEntity entity);
        Task UpdateAsync(TEntity entity);
        Task DeleteAsync(TEntity entity);
    }

    public class EntityRepository<TEntity>(NopDataConnection dataConnection) : IRepository<TEntity> where TEntity : BaseEntity
    {
        public IQueryable<TEntity> Table => dataConnection.GetTable<TEntity>();

        public async Task<TEntity> GetByIdAsync(int? id) => id is null ? null : await Table.FirstOrDefaultAsync(e => e.Id == id);

        public async Task<IPagedList<TEntity>> GetAllPagedAsync(Func<IQueryable<TEntity>, IQueryable<TEntity>> func = null, int pageIndex = 0, int pageSize = int.MaxValue)
        {
            var query = func?.Invoke(Table) ?? Table;
            var count = await query.CountAsync();
            var items = await query.Skip(pageIndex * pageSize).Take(pageSize).ToListAsync();
            return new PagedList<TEntity>(items, pageIndex, pageSize, count);
        }

        /// <summary>
        /// Insert, update and delete publish no entity events here. The platform's repository
        /// publishes inserted, updated and deleted events by default.
        /// </summary>
        public async Task InsertAsync(TEntity entity) => entity.Id = await dataConnection.InsertWithInt32IdentityAsync(entity);

        public Task UpdateAsync(TEntity entity) => dataConnection.UpdateAsync(entity);

        public Task DeleteAsync(TEntity entity) => dataConnection.DeleteAsync(entity);
    }

    public class DataSettings(string connectionString)
    {
        public string ConnectionString { get; } = connectionString;
    }

    public class NopDataConnection(DataSettings settings) : DataConnection(new DataOptions()
        .UseSQLite(settings.ConnectionString, SQLiteProvider.Microsoft).UseMappingSchema(NopMappingSchema.Current))
    {
    }

    public static class NopMappingSchema
    {
        private static readonly Type[] _columnTypes = [typeof(int), typeof(string), typeof(bool), typeof(decimal), typeof(DateTime)];

        public static MappingSchema Current { get; private set; }

        public static IEnumerable<PropertyInfo> ColumnProperties(Type type) => type.GetProperties()
            .Where(p => p.CanRead && p.CanWrite && _columnTypes.Contains(Nullable.GetUnderlyingType(p.PropertyType) ?? p.PropertyType));

        public static void Initialize(IEnumerable<Type> entityTypes)
        {
            var schema = new MappingSchema();
            var builder = new FluentMappingBuilder(schema);
            foreach (var type in entityTypes)
            {
                builder.HasAttribute(type, new TableAttribute(NameCompatibilityManager.GetTableName(type)) { IsColumnAttributeRequired = true });
                foreach (var property in ColumnProperties(type))
                    builder.HasAttribute(type.GetProperty(property.Name), new ColumnAttribute
                    {
                        IsPrimaryKey = property.Name == nameof(BaseEntity.Id),
                        IsIdentity = property.Name == nameof(BaseEntity.Id)
                    });
            }
            builder.Build();
            Current = schema;
        }
    }

    public static class QueryableExtensions
    {
        public static Task<List<T>> ToListAsync<T>(this IQueryable<T> source) => LinqToDB.Async.AsyncExtensions.ToListAsync(source);
    }
}

namespace Nop.Data.Mapping
{
    public interface INameCompatibility
    {
        Dictionary<Type, string> TableNames { get; }
        Dictionary<(Type, string), string> ColumnName { get; }
    }

    public static class NameCompatibilityManager
    {
        private static readonly Lazy<Dictionary<Type, string>> _tableNames = new(() => AppDomain.CurrentDomain.GetAssemblies()
            .SelectMany(TypesOf).Where(t => typeof(INameCompatibility).IsAssignableFrom(t) && t.IsClass && !t.IsAbstract)
            .SelectMany(t => ((INameCompatibility)Activator.CreateInstance(t)).TableNames)
            .ToDictionary(p => p.Key, p => p.Value));

        public static IEnumerable<Type> TypesOf(Assembly assembly)
        {
            try { return assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); }
        }

        /// <summary>
        /// Only TableNames is read, so the ColumnName maps of INameCompatibility are never applied,
        /// while the platform renames columns with them too.
        /// </summary>
        public static string GetTableName(Type type) => _tableNames.Value.GetValueOrDefault(type, type.Name);
    }
}

namespace Nop.Data.Mapping.Builders
{
    public abstract class NopEntityBuilder<TEntity> where TEntity : BaseEntity
    {
        public abstract void MapEntity(CreateTableExpressionBuilder table);
    }
}

namespace Nop.Data.Extensions
{
    using FluentMigrator.Builders.Create.Column;
    using Nop.Data.Mapping.Builders;

    public static class FluentMigratorExtensions
    {
        /// <summary>Creates the entity's table: an Id key, the builder's columns, then a column per other mapped property.</summary>
        public static void TableFor<TEntity>(this ICreateExpressionRoot expressionRoot) where TEntity : BaseEntity
        {
            var type = typeof(TEntity);
            var table = (CreateTableExpressionBuilder)expressionRoot.Table(NameCompatibilityManager.GetTableName(type));
            table.WithColumn(nameof(BaseEntity.Id)).AsInt32().PrimaryKey().Identity();

            var builderType = type.Assembly.GetTypes().FirstOrDefault(t => typeof(NopEntityBuilder<TEntity>).IsAssignableFrom(t) && !t.IsAbstract);
            if (builderType != null)
                ((NopEntityBuilder<TEntity>)Activator.CreateInstance(builderType)).MapEntity(table);

            foreach (var property in NopMappingSchema.ColumnProperties(type).Where(p => table.Expression.Columns.All(c => c.Name != p.Name)))
            {
                var propertyType = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
                var column = table.WithColumn(property.Name);
                var typed = propertyType == typeof(int) ? column.AsInt32()
                    : propertyType == typeof(bool) ? column.AsBoolean()
                    : propertyType == typeof(decimal) ? column.AsDecimal(18, 4)
                    : propertyType == typeof(DateTime) ? column.AsDateTime2()
                    : column.AsString(int.MaxValue);
                if (property.PropertyType == typeof(string) || propertyType != property.PropertyType)
                    typed.Nullable();
                else
                    typed.NotNullable();
            }
        }

        public static ICreateTableColumnOptionOrWithColumnSyntax ForeignKey<TPrimary>(this ICreateTableColumnOptionOrWithColumnSyntax column,
            string primaryTableName = null, string primaryColumnName = null, System.Data.Rule onDelete = System.Data.Rule.Cascade) where TPrimary : BaseEntity =>
            column.ForeignKey(primaryTableName ?? NameCompatibilityManager.GetTableName(typeof(TPrimary)), primaryColumnName ?? nameof(BaseEntity.Id)).OnDelete(onDelete);
    }
}

namespace Nop.Data.Migrations
{
    public enum MigrationProcessType { NoMatter, Installation, Update }

    public class NopMigrationAttribute(string dateTime, string description, MigrationProcessType targetMigrationProcess = MigrationProcessType.NoMatter)
        : MigrationAttribute(DateTime.ParseExact(dateTime, "yyyy/MM/dd HH:mm:ss:fffffff", CultureInfo.InvariantCulture).Ticks, description)
    {
        public MigrationProcessType TargetMigrationProcess { get; } = targetMigrationProcess;
    }
}
