// Stand-in for the SQLite.Net library, which no package registry here serves: a small working
// replacement with only the members that MetroPlayOutServer calls. The SQL is handed on to Mono's
// own Mono.Data.Sqlite, which loads the system's libsqlite3.
using Mono.Data.Sqlite;
using SQLite.Net.Attributes;
using SQLite.Net.Platform.Win32;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace SQLite.Net.Attributes
{
    [AttributeUsage(AttributeTargets.Property)]
    public class PrimaryKeyAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Property)]
    public class UniqueAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Property)]
    public class IgnoreAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Property)]
    public class ColumnAttribute : Attribute
    {
        public ColumnAttribute(string name) { Name = name; }
        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class MaxLengthAttribute : Attribute
    {
        public MaxLengthAttribute(int value) { Value = value; }
        public int Value { get; }
    }
}

namespace SQLite.Net.Platform.Win32
{
    /// <summary>The platform object the connection is opened with; SQLite itself comes from Mono.</summary>
    public class SQLitePlatformWin32 { }
}

namespace SQLite.Net
{
    /// <summary>
    /// A table per class: its public instance properties with a getter and any setter and no
    /// [Ignore] are the columns, named by [Column] or else by the property. DateTime and TimeSpan
    /// are stored as ticks, enums and bools as integers.
    /// </summary>
    internal class TableMapping
    {
        private static readonly ConcurrentDictionary<Type, TableMapping> mappings = new ConcurrentDictionary<Type, TableMapping>();

        private TableMapping(Type type)
        {
            Name = type.Name;
            Columns = type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0 && !p.IsDefined(typeof(IgnoreAttribute)))
                .ToArray();
            Names = Columns.Select(c => c.GetCustomAttribute<ColumnAttribute>()?.Name ?? c.Name).ToArray();
            PrimaryKey = Columns.FirstOrDefault(p => p.IsDefined(typeof(PrimaryKeyAttribute)));
        }

        public static TableMapping Get(Type type) => mappings.GetOrAdd(type, t => new TableMapping(t));

        public string Name { get; }
        public PropertyInfo[] Columns { get; }
        /// <summary>The column names, in the order of Columns.</summary>
        public string[] Names { get; }
        public PropertyInfo PrimaryKey { get; }

        public static object ToDb(object value)
        {
            switch (value)
            {
                case DateTime dateTime: return dateTime.Ticks;
                case TimeSpan timeSpan: return timeSpan.Ticks;
                case bool flag: return flag ? 1L : 0L;
                case Enum enumValue: return Convert.ToInt64(enumValue);
                default: return value;
            }
        }

        public static object FromDb(object value, Type type)
        {
            if (value is DBNull)
                return type.IsValueType ? Activator.CreateInstance(type) : null;
            if (type == typeof(DateTime))
                return new DateTime(Convert.ToInt64(value));
            if (type == typeof(TimeSpan))
                return new TimeSpan(Convert.ToInt64(value));
            if (type.IsEnum)
                return Enum.ToObject(type, Convert.ToInt64(value));
            return Convert.ChangeType(value, type);
        }
    }

    public class SQLiteConnection : IDisposable
    {
        private readonly SqliteConnection connection;
        private SqliteTransaction transaction;

        public SQLiteConnection(SQLitePlatformWin32 platform, string databasePath)
        {
            connection = new SqliteConnection("Data Source=" + databasePath);
            connection.Open();
        }

        /// <summary>
        /// This stub only stores the value; SQLite.Net passes it to SQLite as its busy timeout, but
        /// here it does not change how long a locked database is waited for.
        /// </summary>
        public TimeSpan BusyTimeout { get; set; }

        public bool IsInTransaction => transaction != null;

        /// <summary>
        /// Columns get only text or integer types, and [Unique] and [MaxLength] are ignored in this
        /// stub. SQLite.Net creates a unique index for each [Unique] column, so duplicates are not
        /// rejected here.
        /// </summary>
        public int CreateTable<T>()
        {
            var table = TableMapping.Get(typeof(T));
            var columns = table.Columns.Select((c, i) => $"\"{table.Names[i]}\" " +
                (c.PropertyType == typeof(string) ? "text" : "integer") + (c == table.PrimaryKey ? " primary key" : ""));
            return Execute($"create table if not exists \"{table.Name}\" ({string.Join(", ", columns)})");
        }

        public int Execute(string sql, params object[] args)
        {
            using (var command = Command(sql, args))
                return command.ExecuteNonQuery();
        }

        public void BeginTransaction()
        {
            // A second call while a transaction is open replaces the field in this stub;
            // SQLite.Net throws InvalidOperationException instead.
            transaction = connection.BeginTransaction();
        }

        public void Commit()
        {
            transaction?.Commit();
            transaction = null;
        }

        public void RunInTransaction(Action action)
        {
            BeginTransaction();
            try
            {
                action();
                Commit();
            }
            catch
            {
                transaction?.Rollback();
                transaction = null;
                throw;
            }
        }

        /// <summary>The table's rows as objects.</summary>
        public IEnumerable<T> Table<T>() where T : new()
        {
            // Reads all rows at once into a list; SQLite.Net returns a TableQuery<T> that runs
            // only when enumerated and can be filtered in SQL.
            var table = TableMapping.Get(typeof(T));
            var rows = new List<T>();
            using (var command = Command($"select * from \"{table.Name}\""))
            using (var reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    var row = new T();
                    for (var i = 0; i < table.Columns.Length; i++)
                        table.Columns[i].SetValue(row, TableMapping.FromDb(reader[table.Names[i]], table.Columns[i].PropertyType));
                    rows.Add(row);
                }
            }
            return rows;
        }

        public int InsertOrReplace(object obj)
        {
            var table = TableMapping.Get(obj.GetType());
            var names = string.Join(", ", table.Names.Select(name => $"\"{name}\""));
            var values = string.Join(", ", table.Columns.Select((c, i) => "@p" + i));
            return Execute($"insert or replace into \"{table.Name}\" ({names}) values ({values})",
                table.Columns.Select(c => c.GetValue(obj)).ToArray());
        }

        /// <summary>Deletes the row with the object's primary key.</summary>
        public int Delete(object obj)
        {
            var table = TableMapping.Get(obj.GetType());
            return Execute($"delete from \"{table.Name}\" where \"{table.Names[Array.IndexOf(table.Columns, table.PrimaryKey)]}\" = @p0", table.PrimaryKey.GetValue(obj));
        }

        private SqliteCommand Command(string sql, params object[] args)
        {
            var command = new SqliteCommand(sql, connection, transaction);
            for (var i = 0; i < args.Length; i++)
                command.Parameters.AddWithValue("@p" + i, TableMapping.ToDb(args[i]));
            return command;
        }

        public void Dispose()
        {
            connection.Dispose();
        }
    }
}
