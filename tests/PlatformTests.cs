using MongoDB.Bson;
using MongoDB.Driver;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using Xunit;
using static PollStudio.Tests.Api;

namespace PollStudio.Tests
{
	/// <summary>
	/// Covers the platform around the survey features: token login and which actions need it, query
	/// options ($filter, $orderby, $top, $inlinecount) on list endpoints, log intake, encryption
	/// round trips, file download endpoints and how an action's exception is answered and logged.
	/// Each test seeds its own user through Token or SeedUser and uses NewCode names, so a test
	/// finds only its own records even though all tests share one database. Tests that touch files
	/// write them under WebRoot and read them back over HTTP.
	/// </summary>
	public class PlatformTests
	{
		[Fact]
		public void Abc_AnswersHo()
		{
			// A route that answers without a token.
			Assert.Equal("ho", (string)Json(Get("abc")));
		}

		[Fact]
		public void Token_GuardsAuthorizedActions()
		{
			var userName = SeedUser("Surveyor");
			// A wrong password answers 401, not an error.
			Assert.Equal(HttpStatusCode.Unauthorized, Post("auth/token", new { UserName = userName, Password = "wrong" }).StatusCode);
			var token = (string)Json(Post("auth/token", new { UserName = userName, Password = "secret" }));

			Assert.Equal(HttpStatusCode.Unauthorized, Get("appSetting/list").StatusCode);
			// A token with one extra character fails validation, and the JWT middleware then
			// leaves the request anonymous, so the answer is 401 rather than 500.
			Assert.Equal(HttpStatusCode.Unauthorized, Get("appSetting/list", token + "x").StatusCode);
			Assert.Equal(HttpStatusCode.OK, Get("appSetting/list", token).StatusCode);
			// CheckAdmin reads the role claim: a surveyor may not upload translations
			Assert.Equal(HttpStatusCode.Forbidden, Post("translation/upload?surveyCode=x", new { FileName = "a.xlsx" }, token).StatusCode);
			// what changes or lists survey data, or uses the server's key, takes a login
			foreach (var url in new[] { "response/list?surveyCode=x", "response/delete?surveyCode=x&respIds=1", "response/undelete?surveyCode=x&respIds=1", "abc/delete?ids=1&surveyCode=x",
				"survey/update-questionnaire?surveyCode=x", "variable-label/add-versioned-sys-vars?surveyCode=x&version=1", "interview-file/list-with-count?surveyCode=x", "email-log/list", "crypto/encrypt?plainText=x" })
				Assert.Equal(HttpStatusCode.Unauthorized, Get(url).StatusCode);
		}

		[Fact]
		public void AppSettings_SaveListDetails()
		{
			var token = Token();
			var name = NewCode();
			Json(Post("appSetting/save", new { Name = name, Value = "one" }, token));
			// Saving an existing name replaces its value, so details returns "two".
			Json(Post("appSetting/save", new { Name = name, Value = "two" }, token));
			Json(Post("appSetting/save", new { Name = name + "b", Value = "three" }, token));

			Assert.Equal("two", (string)Json(Get("appSetting/details?name=" + name, token))["Value"]);
			// Of the two names that start with the prefix, descending order puts name+"b" first,
			// and $top=1 keeps only that one.
			var list = Json(Get("appSetting/list?$filter=startswith(Name,'" + name + "')&$orderby=Name desc&$top=1", token));
			Assert.Equal(name + "b", (string)list.Single()["Name"]);
			// A filter on a property the model does not have answers 400.
			Assert.Equal(HttpStatusCode.BadRequest, Get("appSetting/list?$filter=Colour eq 'red'", token).StatusCode);
		}

		[Fact]
		public void Roles_ListCountDetails()
		{
			var token = Token();
			var roles = Json(Get("role/list?$orderby=Name", token));
			Assert.Contains(roles, r => (string)r["Name"] == "Admin");

			// $inlinecount=allpages reports the count of all matches in Count, while $top limits
			// Items to one.
			var page = Json(Get("role/list-with-count?$inlinecount=allpages&$top=1", token));
			Assert.Single(page["Items"]);
			Assert.Equal(roles.Count(), (long)page["Count"]);

			Assert.Equal((string)roles[0]["Name"], (string)Json(Get("role/details?id=" + roles[0]["Id"], token))["Name"]);
		}

		[Fact]
		public void Logs_PostListSync()
		{
			var token = Token();
			var reference = NewCode();
			// The first log is posted without a token, the second with one, and the third through
			// sync as an array carrying its own CreatedOn time.
			Json(Post("log", new { Level = 1, Message = "anonymous " + reference, Reference = reference }));
			Json(Post("log", new { Level = 1, Message = "signed " + reference, Reference = reference }, token));
			Json(Post("log/sync", new[] { new { Level = 2, Message = "device " + reference, Reference = reference, CreatedOn = "2020-01-02T03:04:05Z" } }));

			// Sorted by Message, the logs come as "anonymous", "device", "signed": index 0 has no
			// creator, index 1 keeps the device time as CreatedOnDevice, and index 2 has the
			// signed-in creator.
			var logs = Json(Get("log/list?surveyCode=x&$filter=Reference eq '" + reference + "'&$orderby=Message", token));
			Assert.Equal(3, logs.Count());
			Assert.Null((string)logs[0]["CreatedById"]);
			Assert.Equal("2020-01-02T03:04:05Z", ((System.DateTime)logs[1]["CreatedOnDevice"]).ToString("yyyy-MM-ddTHH:mm:ssZ"));
			Assert.NotNull((string)logs[2]["CreatedById"]);

			var page = Json(Get("log/list-with-count?$filter=Reference eq '" + reference + "'&$inlinecount=allpages&$top=2", token));
			// Count is 3 although $top=2 limits the page.
			Assert.Equal(3, (long)page["Count"]);
		}

		[Fact]
		public void Crypto_RoundTrips()
		{
			var token = Token();
			var encrypted = (string)Json(Get("crypto/encrypt?plainText=" + WebUtility.UrlEncode("pollstudio secret"), token));
			Assert.NotEqual("pollstudio secret", encrypted);
			// The encrypted text is URL-encoded because it can hold characters such as '+' or '/'.
			Assert.Equal("pollstudio secret", (string)Json(Post("crypto/decrypt?encryptedText=" + WebUtility.UrlEncode(encrypted), null, token)));
		}

		[Fact]
		public void Files_DownloadViewAndFtpCredentials()
		{
			var name = NewCode();
			// download-excel serves from Temp/ under the web root and takes no token.
			File.WriteAllText(Path.Combine(WebRoot, "Temp", name + ".xlsx"), "excel");
			Assert.Equal("excel", Text(Get("download-excel?fileName=" + name + ".xlsx")));

			File.WriteAllText(Path.Combine(WebRoot, "Temp", name + ".txt"), "zip me");
			// zipped=true wraps the file in a zip named after it with .zip, and the file is the
			// entry inside.
			var zipped = Get("download-file?fileName=" + name + ".txt&dirName=Temp&zipped=true");
			Assert.Equal(name + ".zip", zipped.Content.Headers.ContentDisposition.FileName);
			using (var zip = new ZipArchive(zipped.Content.ReadAsStreamAsync().Result))
				Assert.Equal("zip me", new StreamReader(zip.GetEntry(name + ".txt").Open()).ReadToEnd());

			Directory.CreateDirectory(Path.Combine(WebRoot, "Files"));
			File.WriteAllText(Path.Combine(WebRoot, "Files", name + ".jpg"), "jpeg");
			// view serves from Files/ under the web root.
			Assert.Equal("jpeg", Text(Get("view?fileName=" + name + ".jpg")));

			Assert.Equal(HttpStatusCode.Unauthorized, Get("ftp-creds").StatusCode);
			Assert.Equal("127.0.0.1", (string)Json(Get("ftp-creds", Token()))["Host"]);
		}

		[Fact]
		public void ActionError_Answers500AndIsLogged()
		{
			// The id is not a valid ObjectId, so the action throws. The 500 answer carries the
			// message, and a Level 3 log entry holds exactly the same text.
			var response = Get("role/details?id=not-an-object-id", Token());
			Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
			var message = response.Content.ReadAsStringAsync().Result;
			Assert.Contains("not-an-object-id", message);
			Assert.True(Db.GetCollection<BsonDocument>("Log").Find(new BsonDocument { { "Level", 3 }, { "Message", message } }).Any());
		}
	}
}
