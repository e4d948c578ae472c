// Stand-in for DevExpress.Data.Filtering (not served here): criteria strings become a SQL WHERE on the mapped columns.
using System.Globalization;
using System.Text.RegularExpressions;
using DevExpress.Xpo;
using DevExpress.Xpo.DB;

namespace DevExpress.Data.Filtering;

public class CriteriaOperator
{
    private static readonly Regex Token = new(@"'(?:[^']|'')*'|(?<function>Contains|StartsWith|EndsWith)\(\s*\[(?<column>[^\]]+)\]\s*,\s*'(?<text>(?:[^']|'')*)'\s*\)"
                                              + @"|\[(?<member>[^\]]+)\]|#(?<date>[^#]+)#|&&|\|\|", RegexOptions.Compiled | RegexOptions.IgnoreCase);
    private readonly string _criteria;

    private CriteriaOperator(string criteria) => _criteria = criteria;

    public static CriteriaOperator Parse(string criteria) => new(criteria);

    /// <summary>[Member] becomes its column, #date# a date literal, Contains/StartsWith/EndsWith([Member], 'text') a LIKE,
    /// &amp;&amp; and || And and Or; comparisons, And, Or, Not, In, Like and Is Null stay as they are.</summary>
    public string ToSql(XPClassInfo classInfo) => Token.Replace(_criteria, m =>
        m.Groups["function"].Success ? $"{Column(classInfo, m.Groups["column"].Value)} LIKE '{Pattern(m.Groups["function"].Value, m.Groups["text"].Value)}' ESCAPE '\\'"
        : m.Groups["member"].Success ? Column(classInfo, m.Groups["member"].Value)
        : m.Groups["date"].Success ? $"'{DateTime.Parse(m.Groups["date"].Value, CultureInfo.InvariantCulture).ToString(SqliteStore.DateFormat, CultureInfo.InvariantCulture)}'"
        : m.Value switch { "&&" => "AND", "||" => "OR", _ => m.Value });

    private static string Column(XPClassInfo classInfo, string member) => $"\"{classInfo.FindMember(member)?.MappingField ?? member}\"";

    private static string Pattern(string function, string text)
    {
        text = Regex.Replace(text, @"[\\%_]", @"\$0");
        return function.Equals("StartsWith", StringComparison.OrdinalIgnoreCase) ? text + "%"
            : function.Equals("EndsWith", StringComparison.OrdinalIgnoreCase) ? "%" + text : "%" + text + "%";
    }
}
