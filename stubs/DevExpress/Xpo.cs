// Stand-in for DevExpress XPO (not served by any registry here): persistent objects, sessions, units of work,
// queries and collections over one SQLite file that stands for the SQL Server instance. Only what the project calls.
using System.Collections;
using System.Collections.Concurrent;
using System.Reflection;
using DevExpress.Data.Filtering;
using DevExpress.Xpo.DB;

namespace DevExpress.Xpo;

/// <summary>Names the table of a class or the column of a property.</summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Property)]
public sealed class PersistentAttribute(string mapTo) : Attribute
{
    public string MapTo { get; } = mapTo;
}

/// <summary>Marks the key property (without it the key is "Oid").</summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class KeyAttribute : Attribute;

/// <summary>A persistent object: its public settable properties are the columns of its table.</summary>
public abstract class XPBaseObject
{
    protected XPBaseObject(Session session)
    {
        Session = session;
        session.Register(this);
    }

    public Session Session { get; }

    public object? GetMemberValue(string propertyName) =>
        (GetType().GetProperty(propertyName) ?? throw new InvalidOperationException($"{GetType().Name} has no member {propertyName}")).GetValue(this);
}

public sealed class XPMemberInfo(PropertyInfo property)
{
    public PropertyInfo Property { get; } = property;
    public string Name => Property.Name;
    public string MappingField { get; } = property.GetCustomAttribute<PersistentAttribute>()?.MapTo ?? property.Name;
    public bool IsReference => typeof(XPBaseObject).IsAssignableFrom(Property.PropertyType);
}

public sealed class XPClassInfo
{
    internal XPClassInfo(Type type)
    {
        ClassType = type;
        TableName = type.GetCustomAttribute<PersistentAttribute>(false)?.MapTo ?? type.Name;
        Members = type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(p => p.CanRead && p.SetMethod?.IsPublic == true && p.GetIndexParameters().Length == 0 && SqliteStore.IsStorable(p.PropertyType))
            .Select(p => new XPMemberInfo(p)).ToList();
        KeyProperty = Members.FirstOrDefault(m => m.Property.IsDefined(typeof(KeyAttribute))) ?? Members.First(m => m.Name == "Oid");
    }

    public Type ClassType { get; }
    public string TableName { get; }
    public IReadOnlyList<XPMemberInfo> Members { get; }
    public XPMemberInfo KeyProperty { get; }

    public XPMemberInfo? FindMember(string name) =>
        Members.FirstOrDefault(m => string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase));
}

public sealed class XPDictionary
{
    private static readonly ConcurrentDictionary<Type, XPClassInfo> ClassInfos = new();

    public XPClassInfo GetClassInfo(Type type) => ClassInfos.GetOrAdd(type, t => new XPClassInfo(t));
}

public interface IDataLayer
{
    XPDictionary Dictionary { get; }
    SqliteStore Store { get; }
    /// <summary>The company (mesocomp) whose rows the sessions of this data layer load; null: all rows.</summary>
    string? Company { get; }
}

public sealed class SimpleDataLayer(SqliteStore store, string? company = null) : IDataLayer
{
    public XPDictionary Dictionary { get; } = new();
    public SqliteStore Store { get; } = store;
    public string? Company { get; } = company;
}

public static class XpoDefault
{
    private static readonly ConcurrentDictionary<string, IDataLayer> DataLayers = new();

    /// <summary>Opens the SQLite file named by the connection string's Data Source and creates the missing tables,
    /// once per connection string: later calls get the same data layer.</summary>
    public static IDataLayer GetDataLayer(string connectionString, AutoCreateOption autoCreateOption) =>
        DataLayers.GetOrAdd(connectionString, _ =>
        {
            var layer = new SimpleDataLayer(new SqliteStore(connectionString));
            layer.Store.UpdateSchema(layer.Dictionary);
            return layer;
        });
}

public class Session(IDataLayer dataLayer) : IDisposable
{
    private readonly Dictionary<(Type, object), XPBaseObject> _loaded = new();
    private readonly List<XPBaseObject> _new = new();
    private bool _materializing;

    public IDataLayer DataLayer { get; } = dataLayer;

    internal void Register(XPBaseObject obj)
    {
        if (!_materializing) _new.Add(obj);
    }

    public IQueryable<T> Query<T>() => new XPQuery<T>(this).AsQueryable();

    public object? GetObjectByKey(Type type, object key)
    {
        if (_loaded.TryGetValue((type, key), out var loaded)) return loaded;
        var info = DataLayer.Dictionary.GetClassInfo(type);
        return Load(info, $"\"{info.KeyProperty.MappingField}\" = @p", SqliteStore.ToDb(key)).FirstOrDefault();
    }

    public Task<T> GetObjectByKeyAsync<T>(object key) => Task.FromResult((T)GetObjectByKey(typeof(T), key)!);

    /// <summary>Runs the (T-SQL) query and returns the objects of the keys in its first column, in their order
    /// (objects the session already holds are returned as they are, whatever <paramref name="reload"/> says).</summary>
    public ICollection GetObjectsByKeyFromQuery(XPClassInfo classInfo, bool reload, string queryString)
    {
        var keyType = classInfo.KeyProperty.Property.PropertyType;
        return DataLayer.Store.Select(queryString, null)
            .Select(row => GetObjectByKey(classInfo.ClassType, SqliteStore.FromDb(row.Values.First(), keyType)!))
            .Where(o => o != null).ToList();
    }

    public object? ExecuteScalar(string sql) => DataLayer.Store.Select(sql, null).FirstOrDefault()?.Values.FirstOrDefault();

    /// <summary>Loads the rows that match <paramref name="where"/>; with a company data layer only those of its company.</summary>
    internal List<XPBaseObject> Load(XPClassInfo info, string? where, object? parameter = null)
    {
        if (DataLayer.Company != null && info.FindMember("Mesocomp") is { } company)
            where = $"\"{company.MappingField}\" = '{DataLayer.Company.Replace("'", "''")}'" + (where == null ? "" : $" AND ({where})");
        var rows = DataLayer.Store.Select($"SELECT * FROM \"{info.TableName}\"" + (where == null ? "" : " WHERE " + where), parameter);
        return rows.Select(row => Materialize(info, row)).ToList();
    }

    private XPBaseObject Materialize(XPClassInfo info, IReadOnlyDictionary<string, object?> row)
    {
        var key = SqliteStore.FromDb(row[info.KeyProperty.MappingField], info.KeyProperty.Property.PropertyType)!;
        if (_loaded.TryGetValue((info.ClassType, key), out var existing)) return existing;
        _materializing = true;
        XPBaseObject obj;
        try { obj = (XPBaseObject)Activator.CreateInstance(info.ClassType, this)!; }
        finally { _materializing = false; }
        _loaded[(info.ClassType, key)] = obj;
        foreach (var member in info.Members)
        {
            var raw = row.GetValueOrDefault(member.MappingField);
            if (!member.IsReference)
                member.Property.SetValue(obj, SqliteStore.FromDb(raw, member.Property.PropertyType));
            else if (raw != null)
            {
                var refKey = SqliteStore.FromDb(raw, DataLayer.Dictionary.GetClassInfo(member.Property.PropertyType).KeyProperty.Property.PropertyType)!;
                member.Property.SetValue(obj, GetObjectByKey(member.Property.PropertyType, refKey));
            }
        }
        return obj;
    }

    protected void SaveChanges()
    {
        foreach (var obj in _new)
        {
            var info = DataLayer.Dictionary.GetClassInfo(obj.GetType());
            DataLayer.Store.Insert(info, obj);
            _loaded[(info.ClassType, info.KeyProperty.Property.GetValue(obj)!)] = obj;
        }
        _new.Clear();
    }

    /// <summary>Nothing to release: a connection is opened for each statement.</summary>
    public void Dispose()
    {
    }
}

public class UnitOfWork(IDataLayer dataLayer) : Session(dataLayer)
{
    public void CommitChanges() => SaveChanges();

    public Task CommitChangesAsync(CancellationToken cancellationToken = default)
    {
        SaveChanges();
        return Task.CompletedTask;
    }
}

/// <summary>LINQ over the objects of a table.</summary>
public class XPQuery<T>(Session session) : IEnumerable<T>
{
    private readonly List<T> _items = session.Load(session.DataLayer.Dictionary.GetClassInfo(typeof(T)), null).Cast<T>().ToList();
    public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

/// <summary>The objects of a table that match <see cref="Criteria"/>.</summary>
public class XPCollection<T>(Session session) : IEnumerable<T>
{
    private CriteriaOperator? _criteria;
    private List<T>? _items;

    public CriteriaOperator? Criteria
    {
        get => _criteria;
        set { _criteria = value; _items = null; }
    }

    private List<T> Items
    {
        get
        {
            var info = session.DataLayer.Dictionary.GetClassInfo(typeof(T));
            return _items ??= session.Load(info, _criteria?.ToSql(info)).Cast<T>().ToList();
        }
    }

    public IEnumerator<T> GetEnumerator() => Items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
