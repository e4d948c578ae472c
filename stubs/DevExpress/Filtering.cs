// Stand-in for DevExpress.Data.Filtering (not served here): criteria strings become a SQL WHERE on the mapped columns.
using System.Globalization;
using System.Text.RegularExpressions;
using DevExpress.Xpo;
using DevExpress.Xpo.DB;

namespace DevExpress.Data.Filtering;

public class CriteriaOperator
{
    private static readonly Regex Token = new(@"'(?:[^']|'')*'|\[(?<member>[^\]]+)\]|#(?<date>[^#]+)#", RegexOptions.Compiled);
    private readonly string _criteria;

    private CriteriaOperator(string criteria) => _criteria = criteria;

    public static CriteriaOperator Parse(string criteria) => new(criteria);

    /// <summary>[Member] becomes its column, #date# a date literal; comparisons, And, Or, Not, In, Like and Is Null stay as they are.</summary>
    public string ToSql(XPClassInfo classInfo) => Token.Replace(_criteria, m =>
        m.Groups["member"].Success ? $"\"{classInfo.FindMember(m.Groups["member"].Value)?.MappingField ?? m.Groups["member"].Value}\""
        : m.Groups["date"].Success ? $"'{DateTime.Parse(m.Groups["date"].Value, CultureInfo.InvariantCulture).ToString(SqliteStore.DateFormat, CultureInfo.InvariantCulture)}'"
        : m.Value);
}
