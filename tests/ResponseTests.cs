/*
 * Exercises the response endpoints over HTTP through the shared Api helpers and checks each reply,
 * or the stored document in the survey's Data_ collection. Interview builds one interview payload,
 * and SeedResponses uses it to fill a new survey through both save and sync. Most tests start from
 * that seeded survey, so interview numbers 1 to 3 map to u1, u2 and u3. Stored reads a stored
 * interview back by sys_uid. File tests also check what lands under
 * WebRoot/Files/<code>/InterviewFiles.
 */
using MongoDB.Bson;
using MongoDB.Driver;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using Xunit;
using static PollStudio.Tests.Api;

namespace PollStudio.Tests
{
	public class ResponseTests
	{
		/// <summary>
		/// Keys are question or system-variable codes, and each value carries Type, Answer and the
		/// same three options. Q2 is a MultiSelect whose "1,3" picks options 1 and 3. Q3 is a Grid
		/// whose "r1:2,r2:1" gives row:option pairs. Start fills both the start and end device
		/// times.
		/// </summary>
		public static object Interview(string uId, int status, string q1, string start = "2024-03-01T10:00:00Z", string q4 = "fine")
		{
			var answers = new Dictionary<string, string> { { "sys_uid", uId }, { "sys_survey_status", status.ToString() }, { "sys_start_device", start },
				{ "sys_end_device", start }, { "sys_last_quest", "Q4" }, { "sys_version", "1" }, { "Q1", q1 }, { "Q2", "1,3" }, { "Q3", "r1:2,r2:1" }, { "Q4", q4 } };
			var options = new[] { new { Code = "1" }, new { Code = "2" }, new { Code = "3" } };
			// Only Q2 and Q3 get a Type, and every other entry sends Type as null.
			return answers.ToDictionary(x => x.Key, x => new { Type = x.Key == "Q2" ? "MultiSelect" : x.Key == "Q3" ? "Grid" : null, Answer = x.Value, Options = options });
		}

		// a survey with three interviews: u1 (resp 1, completed, Q1 2), u2 (resp 2, open, Q1 1), u3 (resp 3, completed, Q1 1)
		public static string SeedResponses()
		{
			var code = SurveyTests.SeedSurvey();
			Json(Post("response/save?surveyCode=" + code + "&prev=false", Interview("u1", 1, "2")));
			// u2 starts in January and the others start on 2024-03-01, which the date filter in
			// the list test depends on.
			Json(Post("response/sync?surveyCode=" + code, new[] { Interview("u2", 0, "1", "2024-01-05T10:00:00Z"), Interview("u3", 1, "1") }));
			return code;
		}

		/// <summary>
		/// First throws when nothing matches, so a missing interview fails the test. The uid is a
		/// BsonValue so the lookup matches the stored type, an int for 111951014 and a string for
		/// "c".
		/// </summary>
		static BsonDocument Stored(string code, BsonValue uId)
		{
			return Db.GetCollection<BsonDocument>("Data_" + code).Find(new BsonDocument("sys_uid", uId)).First();
		}

		[Fact]
		public void Save_StoresAnswersAndNumbersInterviews()
		{
			var code = SurveyTests.SeedSurvey();
			// a number-like sys_uid is stored as a number and found again; leading zeros keep an answer text
			Assert.Equal(1, (int)Json(Post("response/save?surveyCode=" + code + "&prev=false", Interview("111951014", 0, "1"))));
			// Saving the same sys_uid again still returns 1, so it updates that interview instead
			// of numbering a new one.
			Assert.Equal(1, (int)Json(Post("response/save?surveyCode=" + code + "&prev=false", Interview("111951014", 1, "2", q4: "09876543210"))));
			// b and c come after the interview numbered 1, so c gets 3 as checked below.
			Json(Post("response/sync?surveyCode=" + code, new[] { Interview("b", 1, "1"), Interview("c", 0, "1") }));
			// The upload names the file by uid, but it is stored under the interview number,
			// giving 1_Q9.m4a.
			Json(Upload(code, "111951014", "111951014_Q9.m4a", "sound"));
			Assert.True(File.Exists(Path.Combine(WebRoot, "Files", code, "InterviewFiles", "1_Q9.m4a")));

			var doc = Stored(code, 111951014);
			// Q1 and status come from the second save. Q2 "1,3" splits into Q2_1=1, Q2_2=0 and
			// Q2_3=1, and Q3 row r1 holds 2.
			Assert.Equal(new BsonValue[] { 2, 1, "09876543210", 1, 0, 1, 2 }, new[] { "Q1", "sys_survey_status", "Q4", "Q2_1", "Q2_2", "Q2_3", "Q3_r1" }.Select(x => doc[x]));
			Assert.True(doc["sys_start_device"].IsValidDateTime);
			Assert.Equal(3, Stored(code, "c")["sys_resp_id"].AsInt32);
		}

		[Fact]
		public void Lists_PagesFiltersAndCounts()
		{
			var code = SeedResponses();
			// The filter text is URL-encoded and uses ISODate inside a string. Only u1 and u3
			// start after February, so Count is 2 even though the page size is 1.
			var filter = WebUtility.UrlEncode("{\"sys_start_device\": {\"$gte\": \"ISODate(2024-02-01T00:00:00.000Z)\"}}");
			var page = Json(Get("response/list?surveyCode=" + code + "&filtersMongoDb=" + filter + "&pageNo=0&pageSize=1", Token()));
			Assert.Equal(2, (int)page["Count"]);
			// The reply shows the start date as day/month/year, so 2024-03-01 reads 01/03/2024.
			Assert.Equal("01/03/2024", (string)page["Data"].Single(x => (int)x["sys_resp_id"] == 3)["sys_start_device"]);

			var status = Json(Get("response/getsurveystatusdata?surveyCode=" + code));
			// Statuses come back in interview order, u1 1, u2 0 and u3 1.
			Assert.Equal(new[] { "1", "0", "1" }, status["Data"].Select(x => (string)x["sys_survey_status"]));

			// Q4 is set to null straight in the database so the OData list has a null to render.
			Db.GetCollection<BsonDocument>("Data_" + code).UpdateOne(new BsonDocument("sys_uid", "u3"), new BsonDocument("$set", new BsonDocument("Q4", BsonNull.Value)));
			// Only interviews 1 and 3 are completed, and sorting descending puts u3 first, whose
			// null Q4 comes back as an empty string.
			var odata = Json(Get("response/list-with-count?surveyCode=" + code + "&$filter=sys_survey_status eq 1&$orderby=sys_resp_id desc&$inlinecount=allpages", Token()));
			Assert.Equal(2, (long)odata["Count"]);
			Assert.Equal("", (string)odata["Items"][0]["Q4"]);

			// Only u1 answered Q1 with 2.
			Assert.Equal(1, (int)Json(Get("response/getquotadata?surveyCode=" + code + "&questcode=Q1&answer=2"))["Count"]);
		}

		[Fact]
		public void InterviewDetails_FillQuestionnaire()
		{
			var code = SeedResponses();
			// The questionnaire comes back with each question's Answer filled from u1's stored
			// interview, and sys_resp_id is also one of the listed entries.
			var filled = Json(Post("response/interview-details?surveyCode=" + code, new { sys_uid = "u1" }));
			Assert.Equal("2", (string)filled["Questions"].First(x => (string)x["Code"] == "Q1")["Answer"]);
			Assert.Equal("1", (string)filled["Questions"].First(x => (string)x["Code"] == "sys_resp_id")["Answer"]);

			// The key and value pick interview 2 (u2), and the body limits the reply to Q1 and Q4,
			// keyed by code in that order.
			var map = Json(Post("response/interview-details?surveyCode=" + code + "&key=sys_resp_id&value=2", new[] { "Q1", "Q4" }));
			Assert.Equal(new[] { "1", "fine" }, map.Children<Newtonsoft.Json.Linq.JProperty>().Select(x => (string)x.Value["Answer"]));
		}

		[Fact]
		public void IncompleteInterview_OnlyWhileOpen()
		{
			var code = SeedResponses();
			// u2 is still open (status 0), so the call succeeds and its Config is null.
			Assert.Null(Json(Post("response/incomplete-interview?surveyCode=" + code, new { sys_uid = "u2" }))["Config"]);

			var done = Post("response/incomplete-interview?surveyCode=" + code, new { sys_uid = "u1" });
			// u1 is completed, so the call is refused with 400 and a message.
			Assert.Equal(HttpStatusCode.BadRequest, done.StatusCode);
			Assert.Contains("Survey already filled. Please close the survey.", Text(done));
			// anubhavonline surveys say when the interview is already filled
			var online = SurveyTests.SeedSurvey("anubhavonline");
			// This save leaves out the prev parameter.
			Json(Post("response/save?surveyCode=" + online, Interview("u1", 1, "2")));
			Assert.Equal("Already Filled Survey", (string)Json(Post("response/tokenidstatus?surveyCode=" + online, new { sys_uid = "u1" })));
		}

		[Fact]
		public void ChoicesOrder_SavedAndRead()
		{
			var code = SeedResponses();
			// The body is null and all inputs travel in the query string.
			Assert.Equal("Done", (string)Json(Post("response/savechoicesorder?surveyCode=" + code + "&uniqueid=2&questCode=Q2&ordering=3,1,2", null)));
			// Reading the order back needs a token, so without one the reply is 401.
			Assert.Equal(HttpStatusCode.Unauthorized, Get("response/getchoicesorder?surveyCode=" + code + "&uniqueid=2&questcode=Q2").StatusCode);
			var order = Json(Get("response/getchoicesorder?surveyCode=" + code + "&uniqueid=2&questcode=Q2", Token()));
			Assert.Equal("3,1,2", (string)order["Data"]["choices_ordering"]);
		}

		[Fact]
		public void Delete_UndeleteAndChangeStatus()
		{
			var code = SeedResponses();
			var token = Token();
			// Deleting interviews 1 and 2 leaves only u3 in the status data, and undelete brings
			// the count back to 3.
			Assert.NotNull((string)Json(Get("response/delete?surveyCode=" + code + "&respIds=1,2", token)));
			Assert.Equal(1, (int)Json(Get("response/getsurveystatusdata?surveyCode=" + code))["Count"]);
			Json(Get("response/undelete?surveyCode=" + code + "&respIds=1,2", token));
			Assert.Equal(3, (int)Json(Get("response/getsurveystatusdata?surveyCode=" + code))["Count"]);

			// The second delete of the same ids finds nothing, since both are already deleted.
			Assert.Equal("2 records deleted successfully", (string)Json(Get("abc/delete?ids=2,3&surveyCode=" + code, token)));
			Assert.Equal("No records found to delete", (string)Json(Get("abc/delete?ids=2,3&surveyCode=" + code, token)));
			// a deleted response keeps its number: the next interview gets a new one
			Assert.Equal(4, (int)Json(Post("response/save?surveyCode=" + code, Interview("u4", 0, "1"))));
			// Undelete still restores 2 and 3 after interview 4 was created.
			Assert.Equal("2 records undeleted successfully", (string)Json(Get("abc/undelete?ids=2,3&surveyCode=" + code, token)));
			// The new status is stored as an int, as the AsInt32 read shows.
			Json(Get("abc/change-status?ids=2&status=1&surveyCode=" + code, token));
			Assert.Equal(1, Stored(code, "u2")["sys_survey_status"].AsInt32);
		}

		/// <summary>
		/// The form has one part named "file", and the uploaded name starts with the uid. questCode
		/// Q9 and type audio are fixed whatever the file extension.
		/// </summary>
		static HttpResponseMessage Upload(string code, string uId, string fileName, string text)
		{
			var form = new MultipartFormDataContent();
			form.Add(new ByteArrayContent(System.Text.Encoding.UTF8.GetBytes(text)), "file", fileName);
			return Post("response/upload-file?surveyCode=" + code + "&uId=" + uId + "&questCode=Q9&type=audio", form);
		}

		[Fact]
		public void InterviewFiles_UploadListDownloadImages()
		{
			var code = SeedResponses();
			var dir = Path.Combine(WebRoot, "Files", code, "InterviewFiles");
			Json(Upload(code, "u3", "u3_Q9.m4a", "sound"));
			// u3 is interview 3, so the file is stored as 3_Q9.m4a with the sent text.
			Assert.Equal("sound", File.ReadAllText(Path.Combine(dir, "3_Q9.m4a")));

			// With an unknown uid the file keeps its sent name and a Log entry records that zz was
			// not found.
			Json(Upload(code, "zz", "zz_Q9.jpg", "image"));
			Assert.True(File.Exists(Path.Combine(dir, "zz_Q9.jpg")));
			Assert.True(Db.GetCollection<BsonDocument>("Log").Find(new BsonDocument("Message", new BsonRegularExpression("sys_uid zz not found"))).Any());
			// A form without a "file" part is refused with 400.
			Assert.Equal(HttpStatusCode.BadRequest, Post("response/upload-file?surveyCode=" + code + "&uId=u3&questCode=Q9&type=audio", new MultipartFormDataContent { { new StringContent("x"), "note" } }).StatusCode);
			// This file is written straight to disk and was never uploaded.
			File.WriteAllText(Path.Combine(dir, "u1_photo.jpg"), "photo");

			var images = Json(Get("response/interview-image?surveycode=" + code));
			Assert.Contains(images, x => (string)x["Name"] == "u1_photo.jpg" && (string)x["Base64"] == "cGhvdG8=");

			Assert.Equal(HttpStatusCode.OK, Get("interview-file/download?surveyCode=" + code).StatusCode);
			var page = Json(Get("interview-file/list-with-count?surveyCode=" + code, Token()));
			// The listing shows the u1 file as 1_photo.jpg, and the zz file is absent from it.
			Assert.Equal(new[] { "1_photo.jpg", "3_Q9.m4a" }, page["Data"].Select(x => (string)x["Name"]));
			// With filters=m4a the zip holds only the audio file.
			using (var zip = new ZipArchive(Get("interview-file/download?surveyCode=" + code + "&filters=m4a").Content.ReadAsStreamAsync().Result))
				Assert.Equal(new[] { "3_Q9.m4a" }, zip.Entries.Select(x => x.Name));
		}

		[Fact]
		public void MediaFiles_CheckedAgainstWorkbook()
		{
			var code = NewCode();
			var name = NewCode();
			Directory.CreateDirectory(Path.Combine(WebRoot, "Data"));
			// The sheet "S" has one header row and two interviews: one with the generated uid,
			// which has a file, and u2, which has none.
			File.WriteAllBytes(Path.Combine(WebRoot, "Data", name + ".xlsx"), Xlsx(new[] { "S", "RespId,UId,Q,Has,Size,Log", "1," + name + ",,,,", "2,u2,,,," }));
			Directory.CreateDirectory(Path.Combine(WebRoot, "Files", code, "InterviewFiles"));
			// The file content is five bytes, which the Size column reports as 5.
			File.WriteAllText(Path.Combine(WebRoot, "Files", code, "InterviewFiles", name + "_Q9.m4a"), "12345");
			// The second log entry has no Message.
			Json(Post("log", new { Level = 1, Message = "upload done for " + name }));
			Json(Post("log", new { Level = 1 }));

			// With false the rows are keyed by column letter. Row 1 gets Has 1, Size 5 and a log
			// text naming the uid, while u2 in row 2 gets no Has value.
			var rows = Rows(Get("log/media-files?surveyCode=" + code + "&fileName=" + name), false);
			Assert.Equal("1", rows[1]["D"]);
			Assert.Equal(5.0, rows[1]["E"]);
			Assert.Contains(name, (string)rows[1]["F"]);
			Assert.Null(rows[2]["D"]);
		}
	}
}
