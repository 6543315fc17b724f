/*
 * Base EF Core context that configures itself from DbContexts:{class name} when no options were
 * passed in. It adds every concrete BaseEntity class to the model and provides helpers for
 * tracking, key lookup, column-limited updates and creating missing tables. MySQL server versions
 * are detected once per connection string and kept in a dictionary shared by all instances.
 * CreateMissingTables compares the model with the tables already in the current schema and runs
 * create operations only for the absent ones.
 */
using System.Data.Common;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Operations;
using System.Linq.Expressions;
using TorveLix.Core.Extensions;
using TorveLix.Core.Configuration;
using TorveLix.Entity.SystemModels;

namespace TorveLix.Core.EFDbContext
{
    /// <summary>按 appsettings 中 DbContexts:{名称} 的 DbType 与 Connection 连接数据库的上下文</summary>
    public abstract class BaseDbContext : DbContext
    {
        /// <summary>
        /// Keyed by connection string and shared by all instances, so every access holds a lock.
        /// </summary>
        private static readonly Dictionary<string, ServerVersion> MySqlVersions = new();

        /// <summary>
        /// Runs before any instance is created, so the switch is set before these contexts first
        /// use Npgsql.
        /// </summary>
        static BaseDbContext()
        {
            // DateTime.Now 写入 timestamp without time zone
            AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
        }

        protected BaseDbContext() { }

        protected BaseDbContext(DbContextOptions options) : base(options) { }

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            // Options passed through DI take precedence; the configuration lookup runs only for
            // contexts built without them.
            if (optionsBuilder.IsConfigured) return;
            // The class name picks the entry, e.g. SysDbContext reads
            // DbContexts:SysDbContext:DbType and DbContexts:SysDbContext:Connection.
            string name = GetType().Name;
            string connection = AppSetting.GetConnectionString(name);
            switch (AppSetting.GetDbType(name))
            {
                case "MySql":
                    ServerVersion version;
                    lock (MySqlVersions)
                    {
                        // AutoDetect connects to the server, so caching spares each new context
                        // that round trip; it runs inside the lock, so other threads wait during
                        // detection.
                        if (!MySqlVersions.TryGetValue(connection, out version))
                            MySqlVersions[connection] = version = ServerVersion.AutoDetect(connection);
                    }
                    optionsBuilder.UseMySql(connection, version);
                    break;
                case "PgSql":
                    optionsBuilder.UseNpgsql(connection);
                    break;
                case "MsSql":
                    optionsBuilder.UseSqlServer(connection);
                    break;
                // A missing or unknown DbType throws instead of leaving the context unconfigured.
                default:
                    throw new InvalidOperationException($"未配置 DbContexts:{name}:DbType");
            }
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            // Every non-abstract BaseEntity subclass in the entity assembly joins the model
            // without being registered one by one.
            foreach (Type type in typeof(BaseEntity).Assembly.GetTypes().Where(x => x.IsClass && !x.IsAbstract && typeof(BaseEntity).IsAssignableFrom(x)))
                modelBuilder.Entity(type);
            base.OnModelCreating(modelBuilder);
        }

        /// <summary>查询是否跟踪实体</summary>
        public bool QueryTracking
        {
            get => ChangeTracker.QueryTrackingBehavior == QueryTrackingBehavior.TrackAll;
            set => ChangeTracker.QueryTrackingBehavior = value ? QueryTrackingBehavior.TrackAll : QueryTrackingBehavior.NoTracking;
        }

        public IQueryable<T> SetDbSql<T>() where T : class => Set<T>();

        /// <summary>按主键查找，id 先转为主键类型</summary>
        public T FindById<T>(object id) where T : class
        {
            // T must have a [Key] property, because GetKeyProperty returns null otherwise.
            Type keyType = typeof(T).GetKeyProperty().PropertyType;
            // Converts the id only when its type differs: "5" becomes 5 for an int key, Guid keys
            // go through Guid.Parse, and a null id throws at GetType.
            return Find<T>(id.GetType() == keyType ? id : keyType == typeof(Guid) ? Guid.Parse(id.ToString()) : Convert.ChangeType(id, keyType));
        }

        /// <summary>只更新 fields 列：未跟踪的实体先附加（同主键的已跟踪实例被分离），其它列不写（保留当前值）</summary>
        public int Update<T>(T entity, string[] fields, bool saveChanges = false) where T : class
        {
            // A detached entity is attached as Unchanged so that only the listed columns get
            // marked. A different tracked instance with the same key is detached first, because EF
            // refuses two tracked instances of one key.
            if (Entry(entity).State == EntityState.Detached)
            {
                var key = typeof(T).GetKeyProperty();
                var tracked = ChangeTracker.Entries<T>().FirstOrDefault(x => x.Entity != entity && Equals(key.GetValue(x.Entity), key.GetValue(entity)));
                if (tracked != null) tracked.State = EntityState.Detached;
                Entry(entity).State = EntityState.Unchanged;
            }
            // Key columns are never marked as modified.
            foreach (var property in Entry(entity).Properties.Where(x => !x.Metadata.IsPrimaryKey()))
            {
                // Example: fields {"Name"} marks Name and clears every other modified flag, so
                // only Name is written.
                if (fields.Contains(property.Metadata.Name)) property.IsModified = true;
                else if (property.IsModified)
                {
                    // Copying the current value into the original keeps change detection from
                    // marking the column again.
                    property.OriginalValue = property.CurrentValue;
                    property.IsModified = false;
                }
            }
            // Returns the affected row count only when saving; otherwise it returns 0 and the
            // changes wait for a later SaveChanges.
            return saveChanges ? SaveChanges() : 0;
        }

        /// <summary>只更新 fields（x => new { x.A, x.B }）列出的列</summary>
        public void UpdateRange<T>(IEnumerable<T> entities, Expression<Func<T, object>> fields, bool saveChanges = false) where T : class
        {
            // The body must be an anonymous-object constructor such as x => new { x.A, x.B }; any
            // other shape fails the cast.
            string[] names = ((NewExpression)fields.Body).Members.Select(x => x.Name).ToArray();
            // Each entity is prepared without saving, so one SaveChanges writes the whole range.
            foreach (T entity in entities) Update(entity, names, false);
            if (saveChanges) SaveChanges();
        }

        public void Detached<T>(T entity) where T : class => Entry(entity).State = EntityState.Detached;

        /// <summary>创建模型中数据库还没有的表</summary>
        public void CreateMissingTables()
        {
            // Uses the context's own connection and closes it at the end only if it was opened
            // here.
            DbConnection connection = Database.GetDbConnection();
            bool opened = connection.State != System.Data.ConnectionState.Open;
            if (opened) connection.Open();
            try
            {
                var existing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                using (DbCommand command = connection.CreateCommand())
                {
                    // Only tables in the current schema or database count, matched
                    // case-insensitively; the last branch covers MySQL.
                    command.CommandText = Database.IsNpgsql()
                        ? "SELECT table_name FROM information_schema.tables WHERE table_schema = current_schema()"
                        : Database.IsSqlServer()
                        ? "SELECT table_name FROM information_schema.tables WHERE table_schema = SCHEMA_NAME()"
                        : "SELECT table_name FROM information_schema.tables WHERE table_schema = DATABASE()";
                    using DbDataReader reader = command.ExecuteReader();
                    while (reader.Read()) existing.Add(reader.GetString(0));
                }
#pragma warning disable EF1001
                // Diffing an empty source model against the design-time model yields operations
                // that create everything. The filter keeps table creates for absent tables and
                // index creates on absent tables, and drops every other operation type.
                var operations = this.GetService<IMigrationsModelDiffer>().GetDifferences(null, this.GetService<IDesignTimeModel>().Model.GetRelationalModel())
                    .Where(x => x is CreateTableOperation t ? !existing.Contains(t.Name) : x is CreateIndexOperation i && !existing.Contains(i.Table))
                    .ToList();
#pragma warning restore EF1001
                // When nothing is missing, the database is left untouched.
                if (operations.Count == 0) return;
                // Each generated command runs as a separate statement, with no transaction started
                // here.
                foreach (MigrationCommand command in this.GetService<IMigrationsSqlGenerator>().Generate(operations, this.GetService<IDesignTimeModel>().Model))
                    Database.ExecuteSqlRaw(command.CommandText);
            }
            finally
            {
                if (opened) connection.Close();
            }
        }
    }
}
