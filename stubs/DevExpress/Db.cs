// Stand-in for DevExpress XPO's data store (not served here): one SQLite file stands for the SQL Server instance.
// DateTime is kept as text yyyyMMdd HH:mm:ss.fff, bool as 0/1, Guid as lower-case text, TimeSpan and Type as text.
using System.Data.Common;
using System.Globalization;
using System.Reflection;
using System.Text.RegularExpressions;
using DevExpress.Xpo.DB.Exceptions;
using Microsoft.Data.Sqlite;

namespace DevExpress.Xpo.DB
{
    /// <summary>
    /// Only DatabaseAndSchema exists in this stub; XPO's AutoCreateOption also has None, SchemaOnly
    /// and SchemaAlreadyExists.
    /// </summary>
    public enum AutoCreateOption
    {
        DatabaseAndSchema
    }

    public sealed class SqliteStore
    {
        public const string DateFormat = "yyyyMMdd HH:mm:ss.fff";
        private readonly string _connectionString;

        public SqliteStore(string connectionString)
        {
            var given = new DbConnectionStringBuilder { ConnectionString = connectionString };
            _connectionString = new SqliteConnectionStringBuilder { DataSource = (string)given["Data Source"] }.ToString();
        }

        public static bool IsStorable(Type type)
        {
            var t = Nullable.GetUnderlyingType(type) ?? type;
            return t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal) || t == typeof(DateTime) || t == typeof(Guid)
                   || t == typeof(TimeSpan) || t == typeof(Type) || t == typeof(byte[]) || typeof(XPBaseObject).IsAssignableFrom(t);
        }

        /// <summary>
        /// Decimals are written as double into REAL columns, so values beyond about 15 significant
        /// digits lose precision, unlike a SQL Server decimal column.
        /// </summary>
        public static object? ToDb(object? value) => value switch
        {
            null => null,
            XPBaseObject obj => ToDb(obj.Session.DataLayer.Dictionary.GetClassInfo(obj.GetType()).KeyProperty.Property.GetValue(obj)),
            bool b => b ? 1L : 0L,
            DateTime d => d.ToString(DateFormat, CultureInfo.InvariantCulture),
            Guid g => g.ToString(),
            TimeSpan t => t.ToString("c"),
            Type t => $"{t.FullName}, {t.Assembly.GetName().Name}",
            Enum e => Convert.ToInt64(e),
            decimal m => (double)m,
            _ => value
        };

        public static object? FromDb(object? value, Type type)
        {
            if (value == null || value is DBNull) return null;
            var t = Nullable.GetUnderlyingType(type) ?? type;
            if (t == typeof(DateTime)) return DateTime.ParseExact((string)value, DateFormat, CultureInfo.InvariantCulture);
            if (t == typeof(Guid)) return Guid.Parse((string)value);
            if (t == typeof(TimeSpan)) return TimeSpan.Parse((string)value, CultureInfo.InvariantCulture);
            if (t == typeof(Type)) return Type.GetType((string)value);
            if (t == typeof(bool)) return Convert.ToInt64(value) != 0;
            if (t.IsEnum) return Enum.ToObject(t, Convert.ToInt64(value));
            if (t == typeof(byte[])) return value;
            return Convert.ChangeType(value, t, CultureInfo.InvariantCulture);
        }

        private static string ColumnType(XPMemberInfo member, XPDictionary dictionary)
        {
            var type = member.IsReference
                ? dictionary.GetClassInfo(member.Property.PropertyType).KeyProperty.Property.PropertyType
                : member.Property.PropertyType;
            var t = Nullable.GetUnderlyingType(type) ?? type;
            if (t == typeof(bool) || t.IsEnum || (t.IsPrimitive && t != typeof(double) && t != typeof(float))) return "INTEGER";
            if (t == typeof(double) || t == typeof(float) || t == typeof(decimal)) return "REAL";
            return t == typeof(byte[]) ? "BLOB" : "TEXT";
        }

        /// <summary>Creates the missing tables and columns of every persistent class of the loaded assemblies.</summary>
        public void UpdateSchema(XPDictionary dictionary)
        {
            var persistent = AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => !a.IsDynamic && (a == typeof(XPBaseObject).Assembly || a.GetReferencedAssemblies().Any(r => r.Name == typeof(XPBaseObject).Assembly.GetName().Name)))
                .SelectMany(a => { try { return a.GetTypes(); } catch (ReflectionTypeLoadException e) { return e.Types.OfType<Type>(); } })
                .Where(t => t.IsClass && !t.IsAbstract && typeof(XPBaseObject).IsAssignableFrom(t));
            using var connection = Open();
            foreach (var info in persistent.Select(dictionary.GetClassInfo))
            {
                var key = info.KeyProperty;
                Execute(connection, $"CREATE TABLE IF NOT EXISTS \"{info.TableName}\" (\"{key.MappingField}\" {ColumnType(key, dictionary)} PRIMARY KEY)");
                var columns = Select(connection, $"PRAGMA table_info(\"{info.TableName}\")", null).Select(r => (string)r["name"]!).ToHashSet(StringComparer.OrdinalIgnoreCase);
                foreach (var member in info.Members.Where(m => !columns.Contains(m.MappingField)))
                    Execute(connection, $"ALTER TABLE \"{info.TableName}\" ADD COLUMN \"{member.MappingField}\" {ColumnType(member, dictionary)}");
            }
        }

        /// <summary>Runs a query, T-SQL as the project writes it: (NOLOCK) and the catalog.dbo. / dbo. prefixes are dropped.</summary>
        public List<IReadOnlyDictionary<string, object?>> Select(string sql, object? parameter)
        {
            using var connection = Open();
            return Select(connection, sql, parameter);
        }

        private static List<IReadOnlyDictionary<string, object?>> Select(SqliteConnection connection, string sql, object? parameter)
        {
            // Example: SELECT * FROM Db1.dbo.t170 (NOLOCK) runs here as SELECT * FROM t170,
            // whereas SQL Server would accept both parts as written.
            sql = Regex.Replace(sql, @"\(\s*NOLOCK\s*\)", "", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"\b(\w+\.)?dbo\.", "", RegexOptions.IgnoreCase);
            using var command = Command(connection, sql, parameter == null ? [] : [("@p", parameter)]);
            var rows = new List<IReadOnlyDictionary<string, object?>>();
            try
            {
                using var reader = command.ExecuteReader();
                while (reader.Read())
                {
                    var row = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
                    for (int i = 0; i < reader.FieldCount; i++)
                        row[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                    rows.Add(row);
                }
            }
            catch (SqliteException e)
            {
                throw new SqlExecutionErrorException(sql, e);
            }
            return rows;
        }

        public void Insert(XPClassInfo info, XPBaseObject obj)
        {
            var key = info.KeyProperty;
            if (key.Property.GetValue(obj) is null or "") key.Property.SetValue(obj, Guid.NewGuid().ToString("N"));
            using var connection = Open();
            Execute(connection, $"INSERT INTO \"{info.TableName}\" ({string.Join(",", info.Members.Select(m => $"\"{m.MappingField}\""))}) " +
                                $"VALUES ({string.Join(",", info.Members.Select((_, i) => "@p" + i))})",
                info.Members.Select((m, i) => ("@p" + i, ToDb(m.Property.GetValue(obj)))).ToArray());
        }

        private SqliteConnection Open()
        {
            var connection = new SqliteConnection(_connectionString);
            connection.Open();
            return connection;
        }

        private static SqliteCommand Command(SqliteConnection connection, string sql, (string Name, object? Value)[] parameters)
        {
            var command = connection.CreateCommand();
            command.CommandText = sql;
            foreach (var (name, value) in parameters) command.Parameters.AddWithValue(name, value ?? DBNull.Value);
            return command;
        }

        private static void Execute(SqliteConnection connection, string sql, params (string Name, object? Value)[] parameters)
        {
            using var command = Command(connection, sql, parameters);
            command.ExecuteNonQuery();
        }
    }
}

namespace DevExpress.Xpo.DB.Exceptions
{
    /// <summary>A query failed in the database.</summary>
    public class SqlExecutionErrorException(string sql, Exception inner) : Exception($"Executing SQL failed: {sql}", inner);
}
