// Stand-in (stubs/) for the OData v3 query pieces of Microsoft.AspNet.WebApi.OData: only the members PollStudio calls.
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Text.RegularExpressions;
using System.Web.Http.Controllers;
using System.Web.Http.Filters;
using System.Web.Http.ModelBinding;
using System.Web.Http.OData.Extensions;
using System.Web.Http.OData.Query;
using MongoDB.Bson;
using Node = System.Func<object, object>;

namespace System.Web.Http.OData
{
    // Applies the request's query options to an IQueryable result, giving a List<T>.
    public class EnableQueryAttribute : ActionFilterAttribute
    {
        public override void OnActionExecuted(HttpActionExecutedContext context)
        {
            var content = context.Response?.Content as ObjectContent;
            if (!(content?.Value is IQueryable query)) return;
            var list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(query.ElementType));
            foreach (var item in ODataQueryEngine.Apply(query, query.ElementType, context.Request)) list.Add(item);
            context.Response.Content = new ObjectContent(list.GetType(), list, content.Formatter, content.Headers.ContentType);
        }
    }

    // JSON: {"Items": [...], "NextPageLink": ..., "Count": n}
    public class PageResult<T>
    {
        public PageResult(IEnumerable<T> items, Uri nextPageLink, long? count)
        {
            Items = items; NextPageLink = nextPageLink; Count = count;
        }

        public IEnumerable<T> Items { get; }
        public Uri NextPageLink { get; }
        public long? Count { get; }
    }
}

namespace System.Web.Http.OData.Extensions
{
    public class ODataRequestProperties
    {
        public Uri NextLink { get; set; }
        public long? TotalCount { get; set; } // set by $inlinecount=allpages
    }
}

// in System.Web.Http.OData, so that a controller importing only that namespace finds it too
namespace System.Web.Http.OData
{
    using System.Web.Http.OData.Extensions;

    public static class ODataHttpRequestMessageExtensions
    {
        public static ODataRequestProperties ODataProperties(this HttpRequestMessage request)
        {
            if (!request.Properties.TryGetValue("OData.Properties", out object value))
                request.Properties["OData.Properties"] = value = new ODataRequestProperties();
            return (ODataRequestProperties)value;
        }
    }
}

namespace System.Web.Http.OData.Query
{
    // An action parameter made from the request ($filter, $orderby, $skip, $top, $inlinecount).
    [ModelBinder(typeof(ODataQueryOptionsBinder))]
    public class ODataQueryOptions<TEntity>
    {
        public ODataQueryOptions(HttpRequestMessage request) => Request = request;

        public HttpRequestMessage Request { get; }

        // Gives an IQueryable<TEntity>; bad or unsupported options throw an HttpResponseException (400).
        public virtual IQueryable ApplyTo(IQueryable query) =>
            ODataQueryEngine.Apply(query, typeof(TEntity), Request).Cast<TEntity>().ToList().AsQueryable();
    }

    internal class ODataQueryOptionsBinder : IModelBinder
    {
        public bool BindModel(HttpActionContext actionContext, ModelBindingContext bindingContext)
        {
            bindingContext.Model = Activator.CreateInstance(bindingContext.ModelType, actionContext.Request);
            return true;
        }
    }

    // Applies the options in memory; errors answer 400. Expressions become delegates over .NET values.
    internal class ODataQueryEngine
    {
        static readonly string[] Known = { "$filter", "$orderby", "$skip", "$top", "$inlinecount" },
            Ops = { "eq", "ne", "gt", "ge", "lt", "le" }, Fns = { "substringof", "startswith", "endswith", "tolower", "toupper" };
        static readonly Regex Lexer = new Regex(@"\G\s*('(?:[^']|'')*'|-?\d(?:[\w.]|(?<=[eE])[+-])*|\w+(?:'(?:[^']|'')*')?|[(),])");

        public static List<object> Apply(IEnumerable source, Type type, HttpRequestMessage request)
        {
            var q = new Dictionary<string, string>();
            foreach (var pair in request.GetQueryNameValuePairs().Where(p => p.Key.StartsWith("$")))
                q[Known.Contains(pair.Key) ? pair.Key : throw Bad("Unsupported option " + pair.Key)] = pair.Value;
            var items = source.Cast<object>().ToList();
            if (q.TryGetValue("$filter", out string v))
            {
                var p = new ODataQueryEngine(v, type);
                var filter = p.Or();
                p.End();
                items = items.Where(it => True(filter(it))).ToList();
            }
            if (q.TryGetValue("$inlinecount", out v) && v != "none")
                request.ODataProperties().TotalCount = v == "allpages" ? items.Count : throw Bad("Bad $inlinecount");
            if (q.TryGetValue("$orderby", out v))
            {
                var p = new ODataQueryEngine(v, type);
                IOrderedEnumerable<object> sorted = null;
                do
                {
                    var key = p.Or();
                    int dir = p.Accept("desc") ? -1 : 1;
                    if (dir > 0) p.Accept("asc");
                    var cmp = Comparer<object>.Create((x, y) => dir * OrderCmp(x, y));
                    sorted = sorted == null ? items.OrderBy(key, cmp) : sorted.ThenBy(key, cmp);
                } while (p.Accept(","));
                p.End();
                items = sorted.ToList();
            }
            if (q.TryGetValue("$skip", out v)) items = items.Skip(Int(v)).ToList();
            if (q.TryGetValue("$top", out v)) items = items.Take(Int(v)).ToList();
            return items;
        }

        static HttpResponseException Bad(string message) => new HttpResponseException(new HttpResponseMessage(
            HttpStatusCode.BadRequest) { Content = new ObjectContent<HttpError>(new HttpError(message), new JsonMediaTypeFormatter()) });
        static int Int(string v) => int.TryParse(v, NumberStyles.None, null, out int n) ? n : throw Bad("Bad number " + v);
        static bool True(object o) => o as bool? == true;
        static bool IsNum(object o) { var c = Type.GetTypeCode(o.GetType()); return c >= TypeCode.SByte && c <= TypeCode.Decimal; }

        // Numbers compare as double, strings ordinal, others of one type by IComparable; null equals only null.
        static int? Cmp(object a, object b)
        {
            if (a == null || b == null) return a == b ? 0 : (int?)null;
            if (IsNum(a) && IsNum(b)) return Convert.ToDouble(a).CompareTo(Convert.ToDouble(b));
            if (a is string && b is string) return string.CompareOrdinal((string)a, (string)b);
            return a.GetType() == b.GetType() && a is IComparable ? ((IComparable)a).CompareTo(b) : (int?)null;
        }

        static bool Compare(int? c, string op) =>
            op == "eq" ? c == 0 : op == "ne" ? c != 0 : op == "gt" ? c > 0 : op == "ge" ? c >= 0 : op == "lt" ? c < 0 : c <= 0;

        static int OrderCmp(object a, object b) => a == null || b == null ? (a == null ? 0 : 1) - (b == null ? 0 : 1)
            : Cmp(a, b) ?? string.CompareOrdinal(a.GetType().FullName, b.GetType().FullName);

        static object Fn(string f, string s, string t)
        {
            if (f == "tolower") return s?.ToLowerInvariant();
            if (f == "toupper") return s?.ToUpperInvariant();
            if (s == null || t == null) return false;
            if (f == "substringof") return t.Contains(s);
            return f == "startswith" ? s.StartsWith(t, StringComparison.Ordinal) : s.EndsWith(t, StringComparison.Ordinal);
        }

        static object FromBson(BsonValue b)
        {
            if (b.IsNumeric) return b.ToDouble();
            if (b.IsObjectId) return b.ToString();
            try { return BsonTypeMapper.MapToDotNetValue(b); } catch (ArgumentException) { return b; }
        }

        // Recursive-descent parser over the Lexer's tokens.
        readonly Type type;
        readonly List<string> toks;
        int i;

        ODataQueryEngine(string text, Type t)
        {
            type = t;
            var matches = Lexer.Matches(text).Cast<Match>().ToList();
            toks = matches.Select(m => m.Groups[1].Value).ToList();
            if (text.Substring(matches.Sum(m => m.Length)).Trim() != "") throw Bad("Syntax error in " + text);
        }

        string Tok => i < toks.Count ? toks[i] : "";
        bool Accept(string t) => Tok == t && ++i > 0;
        void End() { if (Tok != "") throw Bad("Unexpected '" + Tok + "'"); }

        Node Or()
        {
            var a = And();
            while (Accept("or")) { Node l = a, r = And(); a = o => True(l(o)) || True(r(o)); }
            return a;
        }

        Node And()
        {
            var a = Unary();
            while (Accept("and")) { Node l = a, r = Unary(); a = o => True(l(o)) && True(r(o)); }
            return a;
        }

        Node Unary() // not, or a comparison
        {
            if (Accept("not")) { var e = Unary(); return o => !True(e(o)); }
            var a = Primary();
            var op = Tok;
            if (!Ops.Contains(op)) return a;
            i++;
            var b = Primary();
            return o => Compare(Cmp(a(o), b(o)), op);
        }

        Node Primary()
        {
            string t = Tok;
            if (t == "" || t == ")" || t == ",") throw Bad("Unexpected '" + t + "'");
            i++;
            if (t == "(" || char.IsLetter(t[0]) && Accept("(")) // parentheses or a function call
            {
                var args = new List<Node> { Or() };
                while (Accept(",")) args.Add(Or());
                if (!Accept(")")) throw Bad("Expected )");
                if (t == "(" && args.Count == 1) return args[0];
                if (!Fns.Contains(t) || args.Count != (Array.IndexOf(Fns, t) < 3 ? 2 : 1))
                    throw Bad("Unsupported function or arguments: " + t);
                Node a = args[0], b = args[args.Count - 1];
                return o => Fn(t, a(o) as string, b(o) as string);
            }
            object c = t.EndsWith("'") || char.IsDigit(t[0]) || t[0] == '-' ? Literal(t)
                : t == "true" ? true : t == "false" ? false : t == "null" ? null : (object)Member(t);
            return c as Node ?? (o => c);
        }

        Node Member(string name)
        {
            if (typeof(BsonDocument).IsAssignableFrom(type))
                return o => ((BsonDocument)o).TryGetValue(name, out BsonValue v) ? FromBson(v) : null;
            var pi = type.GetProperty(name) ?? throw Bad("Unknown property " + name);
            return o => pi.GetValue(o);
        }

        // number (a suffix L, M, D or F is ignored), 'string' ('' is a quote), datetime'...' (UTC unless an offset)
        static object Literal(string t)
        {
            int q = t.IndexOf('\'');
            string v = q < 0 ? t.TrimEnd('L', 'M', 'D', 'F', 'l', 'm', 'd', 'f') : t.Substring(q + 1, t.Length - q - 2).Replace("''", "'");
            var ci = CultureInfo.InvariantCulture;
            var utc = DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal;
            if (q == 0) return v;
            if (q < 0 && double.TryParse(v, NumberStyles.Float, ci, out double d)) return d;
            if (t.StartsWith("datetime'") && DateTime.TryParse(v, ci, utc, out DateTime dt)) return dt;
            throw Bad("Bad literal " + t);
        }
    }
}
