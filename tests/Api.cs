/*
 * Gives the test classes their shared tools: an HTTP client for the running program and a MongoDB
 * handle for seeding data straight into its database. Send builds every request, adding a bearer
 * token and a JSON or ready-made body, and Json turns a 200 answer into a JToken but throws on any
 * other status, so a failed call fails its test. SeedUser writes a role and a user directly to the
 * database, and Token logs that user in through auth/token, so a test gets a token for any role
 * without using an admin endpoint. Xlsx and Upload build workbooks in memory for upload endpoints,
 * and Rows reads downloaded workbooks back.
 */
using MongoDB.Bson;
using MongoDB.Driver;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;

namespace PollStudio.Tests
{
	// calls the started program over HTTP on loopback, as its clients do, and seeds MongoDB through the driver
	public static class Api
	{
		public static readonly HttpClient Client = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:8080/") };
		public static readonly IMongoDatabase Db = new MongoClient("mongodb://127.0.0.1:27017").GetDatabase("PollStudio");

		/// <summary>
		/// Two folders above the test output, then src. Tests write files here that the server then
		/// serves from its Temp/ and Files/ folders, so the server's web root has to be this same
		/// folder.
		/// </summary>
		public static readonly string WebRoot = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "src"));

		public static string NewCode()
		{
			// "t" plus 10 hex digits of a new GUID gives an 11-character name that starts with a
			// letter, so tests sharing one database don't collide.
			return "t" + Guid.NewGuid().ToString("n").Substring(0, 10);
		}

		public static HttpResponseMessage Send(HttpMethod method, string url, object body = null, string token = null)
		{
			var request = new HttpRequestMessage(method, url);
			if (token != null)
				request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
			// An HttpContent is sent as it is, for bodies that are not JSON. Any other object is
			// serialized to JSON, and a null body sends no content.
			if (body is HttpContent)
				request.Content = (HttpContent)body;
			else if (body != null)
				request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
			return Client.SendAsync(request).Result;
		}

		public static HttpResponseMessage Get(string url, string token = null)
		{
			return Send(HttpMethod.Get, url, null, token);
		}

		public static HttpResponseMessage Post(string url, object body, string token = null)
		{
			return Send(HttpMethod.Post, url, body, token);
		}

		public static string Text(HttpResponseMessage response)
		{
			var body = response.Content.ReadAsStreamAsync().Result;
			// This client is built without automatic decompression, so a gzip-encoded answer is
			// unzipped here before it is read as text.
			if (response.Content.Headers.ContentEncoding.Contains("gzip"))
				body = new System.IO.Compression.GZipStream(body, System.IO.Compression.CompressionMode.Decompress);
			return new StreamReader(body).ReadToEnd();
		}

		// the body of a 200 answer, parsed
		public static JToken Json(HttpResponseMessage response)
		{
			var text = Text(response);
			if (response.StatusCode != HttpStatusCode.OK)
				throw new Exception((int)response.StatusCode + " " + text);
			// An empty 200 body yields null, so a test can wrap a call to an action that returns
			// nothing in Json just to assert that it succeeded.
			return text == "" ? null : JToken.Parse(text);
		}

		// an .xlsx of sheets, each its name, a header row, then data rows ("a,b,1": numbers as numbers)
		public static byte[] Xlsx(params string[][] sheets)
		{
			// Each sheet array is its name, a comma-separated header, then rows. For example
			// {"Data", "a,b", "1,x", ",y"} gives rows {a: 1.0, b: "x"} and {a: null, b: "y"}. Zip
			// stops at the shorter of header and row, and ToDictionary throws on a repeated sheet
			// name or header.
			var book = sheets.ToDictionary(x => x[0], x => (object)x.Skip(2).Select(row => x[1].Split(',').Zip(row.Split(','), (h, v) =>
				new { h, v = v == "" ? null : double.TryParse(v, out var d) ? d : (object)v }).ToDictionary(c => c.h, c => c.v)).ToList());
			var stream = new MemoryStream();
			MiniExcelLibs.MiniExcel.SaveAs(stream, book);
			return stream.ToArray();
		}

		/// <summary>
		/// The object has the FileName and FileAsBase64 shape that ExcelUtil.Open decodes. Only one
		/// sheet is passed because ExcelUtil.ReadRows reads just the first sheet of an upload.
		/// </summary>
		public static object Upload(params string[] sheet) => new { FileName = "u.xlsx", FileAsBase64 = Convert.ToBase64String(Xlsx(sheet)) };

		public static System.Collections.Generic.List<System.Collections.Generic.IDictionary<string, object>> Rows(HttpResponseMessage response, bool header = true)
		{
			return MiniExcelLibs.MiniExcel.Query(response.Content.ReadAsStreamAsync().Result, header).Cast<System.Collections.Generic.IDictionary<string, object>>().ToList();
		}

		public static string SeedUser(string role, params string[] surveys)
		{
			var userName = NewCode() + "@example.test";
			// Every call inserts a new role document, even for a role name already seeded. The
			// user embeds that document and has the password "secret", which Token then sends.
			var roleDoc = new BsonDocument { { "_id", ObjectId.GenerateNewId() }, { "Name", role } };
			Db.GetCollection<BsonDocument>("AuthRole").InsertOne(roleDoc);
			Db.GetCollection<BsonDocument>("AuthUser").InsertOne(new BsonDocument
			{
				{ "Name", "Tester" }, { "UserName", userName }, { "Password", "secret" },
				{ "Role", roleDoc }, { "Surveys", new BsonArray(surveys) }
			});
			return userName;
		}

		public static string Token(string role = "Admin", params string[] surveys)
		{
			// The login answer is the token as a JSON string. Json throws if the login is refused.
			return (string)Json(Post("auth/token", new { UserName = SeedUser(role, surveys), Password = "secret" }));
		}
	}
}
