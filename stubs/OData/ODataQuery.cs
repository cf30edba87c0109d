// Stand-in (stubs/) for the OData v3 query pieces of Microsoft.AspNet.WebApi.OData: only the members PollStudio calls.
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
using MongoDB.Bson;
using Node = System.Func<object, object>;

namespace System.Web.Http.OData
{
	public class EnableQueryAttribute : ActionFilterAttribute
	{
		public override void OnActionExecuted(HttpActionExecutedContext context)
		{
			try { if (context.Response?.Content is ObjectContent c && c.Value is IQueryable q) c.Value = ODataQuery.Apply(q, q.ElementType, context.Request); }
			catch (HttpResponseException e) { context.Response = e.Response; }
		}
	}

	public class PageResult<T> // JSON: {Items, NextPageLink, Count}
	{
		public PageResult(IEnumerable<T> items, Uri nextPageLink, long? count) { Items = items; NextPageLink = nextPageLink; Count = count; }
		public IEnumerable<T> Items { get; }
		public Uri NextPageLink { get; }
		public long? Count { get; }
	}

	public static class ODataHttpRequestMessageExtensions // here so that importing System.Web.Http.OData finds it
	{
		public static ODataRequestProperties ODataProperties(this HttpRequestMessage request) => (ODataRequestProperties)
			(request.Properties.TryGetValue("OData", out var v) ? v : request.Properties["OData"] = new ODataRequestProperties());
	}

	// Applies the query options in memory (400 on errors), expressions as delegates; also ODataQueryOptions' binder.
	internal class ODataQuery : IModelBinder
	{
		/// <summary>
		/// Only these five options are accepted; $select, $expand and any other option give 400
		/// here, though the OData library supports them.
		/// </summary>
		static readonly string[] Known = { "$filter", "$orderby", "$skip", "$top", "$inlinecount" },
			Ops = { "eq", "ne", "gt", "ge", "lt", "le" }, Fns = { "substringof", "startswith", "endswith", "tolower", "toupper" };
		// tokens: 'string', number, name, name'literal', ( ) ,
		static readonly Regex Lexer = new Regex(@"^(?:\s*((?>'(?:[^']|'')*'|-?\d[\w.]*|\w+(?:'(?:[^']|'')*')?|[(),])))*\s*$");

		public bool BindModel(HttpActionContext action, ModelBindingContext binding) =>
			(binding.Model = Activator.CreateInstance(binding.ModelType, action.Request)) != null;

		public static IEnumerable<object> Apply(IQueryable source, Type type, HttpRequestMessage request)
		{
			var q = new Dictionary<string, string>();
			foreach (var kv in request.GetQueryNameValuePairs().Where(kv => kv.Key.StartsWith("$")))
				q[Known.Contains(kv.Key) ? kv.Key : throw Bad("Unsupported " + kv.Key)] = kv.Value;
			IEnumerable<object> items = Enumerable.Cast<object>(source).ToList(); // MongoDB can't do Queryable.Cast
			if (q.TryGetValue("$filter", out var v)) { var f = Parse(v, type, p => p.Or()); items = items.Where(x => True(f(x))).ToList(); }
			if (q.TryGetValue("$inlinecount", out v) && v != "none")
				request.ODataProperties().TotalCount = v == "allpages" ? items.Count() : throw Bad("Bad $inlinecount");
			if (q.TryGetValue("$orderby", out v))
			{
				var keys = Parse(v, type, p => { var l = new List<(Node key, int dir)>();
					do l.Add((p.Or(), p.Accept("asc") || !p.Accept("desc") ? 1 : -1)); while (p.Accept(",")); return l; });
				items = items.OrderBy(x => x, Comparer<object>.Create((x, y) =>
					keys.Select(k => k.dir * Order(k.key(x), k.key(y))).FirstOrDefault(c => c != 0)));
			}
			if (q.TryGetValue("$skip", out v)) items = items.Skip(Int(v));
			if (q.TryGetValue("$top", out v)) items = items.Take(Int(v));
			return items;
		}

		static HttpResponseException Bad(string message) => new HttpResponseException(new HttpResponseMessage(HttpStatusCode.BadRequest)
			{ Content = new ObjectContent<HttpError>(new HttpError(message), new JsonMediaTypeFormatter()) });
		static int Int(string v) => int.TryParse(v, NumberStyles.None, null, out int n) ? n : throw Bad("Bad number " + v);
		static bool True(object o) => o as bool? == true;
		static bool IsNum(object o) => Type.GetTypeCode(o.GetType()) is TypeCode c && c >= TypeCode.SByte && c <= TypeCode.Decimal;

		// numbers as double, strings ordinal, else same type by IComparable; null equals only null
		static int? Cmp(object a, object b) => a == null || b == null ? (a == b ? 0 : (int?)null)
			: IsNum(a) && IsNum(b) ? Convert.ToDouble(a).CompareTo(Convert.ToDouble(b))
			: a is string s && b is string t ? string.CompareOrdinal(s, t)
			: a.GetType() == b.GetType() && a is IComparable c ? c.CompareTo(b) : (int?)null;
		// $orderby: nulls first, mixed types by type name
		static int Order(object a, object b) => Cmp(a, b) ?? (a == null ? -1 : b == null ? 1 : string.CompareOrdinal(a.GetType().Name, b.GetType().Name));

		static object Fn(string f, string s, string t) => f == "tolower" ? s?.ToLowerInvariant() : f == "toupper" ? s?.ToUpperInvariant()
			: (object)(s != null && t != null && (f == "substringof" ? t.Contains(s)
			: f == "startswith" ? s.StartsWith(t, StringComparison.Ordinal) : s.EndsWith(t, StringComparison.Ordinal)));

		Type type;
		CaptureCollection toks;
		int i;

		static T Parse<T>(string text, Type type, Func<ODataQuery, T> rule) // rule must use all tokens
		{
			var m = Lexer.Match(text);
			// No token covers '/', and arithmetic words such as add end the parse, so property
			// paths like Role/Name and arithmetic both give 400 here, while the library supports
			// both.
			var p = new ODataQuery { type = type, toks = m.Success ? m.Groups[1].Captures : throw Bad("Syntax error in " + text) };
			var r = rule(p);
			return p.Tok == "" ? r : throw Bad("Unexpected " + p.Tok);
		}

		string Tok => i < toks.Count ? toks[i].Value : "";
		bool Accept(string t) => Tok == t && ++i > 0;

		Node Or() { var l = And(); if (!Accept("or")) return l; var r = Or(); return o => True(l(o)) || True(r(o)); }
		Node And() { var l = Unary(); if (!Accept("and")) return l; var r = And(); return o => True(l(o)) && True(r(o)); }

		Node Unary() // not, or a comparison
		{
			if (Accept("not")) { var e = Unary(); return o => !True(e(o)); }
			var a = Primary();
			int op = Array.IndexOf(Ops, Tok);
			if (op < 0) return a;
			i++;
			var b = Primary();
			return o => Cmp(a(o), b(o)) is int c ? new[] { c == 0, c != 0, c > 0, c >= 0, c < 0, c <= 0 }[op] : op == 1;
		}

		Node Primary()
		{
			string t = Tok;
			if ("),".Contains(t)) throw Bad("Unexpected '" + t + "'"); // also at the end ("")
			i++;
			if (t == "(" || char.IsLetter(t[0]) && Accept("(")) // parentheses or a function call
			{
				var args = new List<Node> { Or() };
				while (Accept(",")) args.Add(Or());
				if (!Accept(")")) throw Bad("Expected )");
				if (t == "(" && args.Count == 1) return args[0];
				// Only the five functions in Fns exist here; the library has more, such as length,
				// substring and year.
				if (!Fns.Contains(t) || args.Count != (Array.IndexOf(Fns, t) < 3 ? 2 : 1)) throw Bad("Unsupported function " + t);
				Node a = args[0], b = args.Last();
				return o => Fn(t, a(o) as string, b(o) as string);
			}
			// 'string', number, datetime'...' (UTC by default), true, false, null, or (names start above '9') a member
			int q = t.IndexOf('\'');
			string s = q < 0 ? t : t.Substring(q + 1, t.Length - q - 2).Replace("''", "'");
			object v = q == 0 ? s : t == "true" ? true : t == "false" ? false : t == "null" ? null
				: q < 0 && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double d) ? d
				: t.StartsWith("datetime'") && DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out var dt) ? dt
				: q < 0 && t[0] > '9' ? (object)Member(t) : throw Bad("Bad literal " + t);
			return v as Node ?? (o => v);
		}

		// T's property or BsonDocument's field (numbers as double, ObjectId as string)
		Node Member(string name)
		{
			if (type == typeof(BsonDocument))
				return o => !((BsonDocument)o).TryGetValue(name, out var b) ? null : b.IsNumeric ? b.ToDouble()
					: b.IsObjectId ? b.ToString() : b.IsBsonBinaryData ? b : BsonTypeMapper.MapToDotNetValue(b);
			var pi = type.GetProperty(name) ?? throw Bad("Unknown property " + name);
			return o => pi.GetValue(o);
		}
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

namespace System.Web.Http.OData.Query
{
	// ApplyTo gives an IQueryable<TEntity> or throws an HttpResponseException (400).
	[ModelBinder(typeof(ODataQuery))]
	public class ODataQueryOptions<TEntity>
	{
		public ODataQueryOptions(HttpRequestMessage request) => Request = request;
		public HttpRequestMessage Request { get; }
		/// <summary>
		/// Returns an in-memory queryable over the already filtered list, not one composed against
		/// the source's provider as the library does.
		/// </summary>
		public virtual IQueryable ApplyTo(IQueryable query) => ODataQuery.Apply(query, typeof(TEntity), Request).Cast<TEntity>().AsQueryable();
	}
}
