/*
 * Tests survey endpoints: listing by role, details with translations, file listing by extension
 * and time, building variables from the questionnaire, versioned system variables, Excel import of
 * a data map and data waves, and translation and external-data uploads. Questionnaire and
 * SeedSurvey are also used by ResponseTests. SeedSurvey inserts straight into the Survey
 * collection and returns the new code.
 */
using MongoDB.Bson;
using MongoDB.Driver;
using System;
using System.IO;
using System.Linq;
using System.Net;
using Xunit;
using static PollStudio.Tests.Api;

namespace PollStudio.Tests
{
	public class SurveyTests
	{
		/// <summary>
		/// Each question type appears once. Q2 has three options and Q3 has two rows and two
		/// options, which yields the variables Q2_1 to Q2_3 and Q3_r1 to Q3_r2.
		/// </summary>
		public static BsonDocument Questionnaire()
		{
			return BsonDocument.Parse(@"{ Questions: [
				{ Code: 'Q1', Text: 'Gender', Type: 'SingleSelect', Options: [ { Code: '1', Text: 'Male' }, { Code: '2', Text: 'Female' } ] },
				{ Code: 'Q2', Text: 'Brands', Type: 'MultiSelect', Options: [ { Code: '1', Text: 'A' }, { Code: '2', Text: 'B' }, { Code: '3', Text: 'C' } ] },
				{ Code: 'Q3', Text: 'Rate', Type: 'Grid', Rows: [ { Code: 'r1', Text: 'Taste' }, { Code: 'r2', Text: 'Price' } ], Options: [ { Code: '1', Text: 'Bad' }, { Code: '2', Text: 'Good' } ] },
				{ Code: 'Q4', Text: 'Comment', Type: 'OpenEnd' } ],
				Config: { Title: 'T' }, Lists: [] }");
		}

		/// <summary>
		/// The prefix lets a test make a code starting with "anubhavonline".
		/// </summary>
		public static string SeedSurvey(string prefix = "")
		{
			var code = prefix + NewCode();
			Db.GetCollection<BsonDocument>("Survey").InsertOne(new BsonDocument { { "Code", code }, { "Name", "Survey " + code }, { "Questionnaire", Questionnaire() } });
			return code;
		}

		[Fact]
		public void List_AdminSeesAllUserOwn()
		{
			string mine = SeedSurvey(), other = SeedSurvey();
			// A Surveyor token tied to one code lists only that survey, while the admin token
			// lists both.
			var own = Json(Get("survey/list?code=", Token("Surveyor", mine))).Select(x => (string)x["Code"]).ToList();
			Assert.Equal(new[] { mine }, own);
			var all = Json(Get("survey/list?code=", Token())).Select(x => (string)x["Code"]).ToList();
			Assert.Contains(mine, all);
			Assert.Contains(other, all);
		}

		[Fact]
		public void Details_HoldQuestionnaireAndTranslations()
		{
			var code = SeedSurvey();
			// The translation row goes straight into the survey's Translation_ collection, and
			// details return it next to the questionnaire.
			Db.GetCollection<BsonDocument>("Translation_" + code).InsertOne(new BsonDocument { { "Code", "Q1" }, { "Language", "hi" }, { "Text", "Ling" } });
			var survey = Json(Get("survey/details?code=" + code));
			Assert.Equal("Gender", (string)survey["Questionnaire"]["Questions"][0]["Text"]);
			Assert.Equal("T", (string)survey["Questionnaire"]["Config"]["Title"]);
			Assert.Equal("Ling", (string)survey["Translations"].Single()["Text"]);

			// An unknown code gives 400 with a message naming the code.
			var missing = Get("survey/details?code=nosuch");
			Assert.Equal(HttpStatusCode.BadRequest, missing.StatusCode);
			Assert.Contains("Survey Code nosuch does not exist", missing.Content.ReadAsStringAsync().Result);
		}

		[Fact]
		public void SurveyFiles_ByExtensionAndTime()
		{
			var code = NewCode();
			var dir = Path.Combine(WebRoot, "Files", code, "Media");
			Directory.CreateDirectory(dir);
			File.WriteAllText(Path.Combine(dir, "old.jpg"), "x");
			// old.jpg is last written in 2020, before the 2021 cutoff, and new.txt has the wrong
			// extension, so only new.jpg remains.
			File.SetLastWriteTimeUtc(Path.Combine(dir, "old.jpg"), new DateTime(2020, 1, 1));
			File.WriteAllText(Path.Combine(dir, "new.jpg"), "x");
			File.WriteAllText(Path.Combine(dir, "new.txt"), "x");
			var files = Json(Get("survey/survey-files?surveyCode=" + code + "&dir=Media&extension=jpg&lastAccessTimeUtc=2021-01-01T00:00:00Z", Token()));
			Assert.EndsWith("new.jpg", (string)files.Single()["FullName"]);
		}

		[Fact]
		public void UpdateQuestionnaire_BuildsVariablesOnce()
		{
			var code = SeedSurvey();
			// The questionnaire is built by GET, then posted again unchanged, and still gives each
			// variable once.
			Json(Get("survey/update-questionnaire?surveyCode=" + code, Token()));
			Json(Post("survey/updateQuestionnaire?surveyCode=" + code, Json(Get("survey/details?code=" + code))["Questionnaire"], Token()));
			// a MultiSelect without options and a Grid without rows give no variables
			Json(Post("survey/updateQuestionnaire?surveyCode=" + code, new { Questions = new[] { new { Code = "Q5", Type = "MultiSelect" }, new { Code = "Q6", Type = "Grid" } } }, Token()));

			var vars = Json(Get("variable-label/list?surveyCode=" + code + "&$orderby=Name"));
			Assert.Equal(new[] { "Q1", "Q2_1", "Q2_2", "Q2_3", "Q3_r1", "Q3_r2", "Q4" }, vars.Select(x => (string)x["Name"]));
			// vars[0] is Q1, whose second value is option 2. vars[4] is grid row Q3_r1, which
			// takes the grid options as its labels.
			Assert.Equal("Female", (string)vars[0]["Values"][1]["Label"]);
			Assert.Equal("Good", (string)vars[4]["Values"][1]["Label"]);
		}

		[Fact]
		public void VersionedSysVars_AddedOncePerVersion()
		{
			var code = NewCode();
			var token = Token();
			Get("variable-label/add-versioned-sys-vars?surveyCode=" + code + "&version=2", token);
			Get("variable-label/add-versioned-sys-vars?surveyCode=" + code + "&version=2", token);
			// The same version is added twice, yet seven variables carry Version 2, so the second
			// call adds none.
			Assert.Equal(7, Json(Get("variable-label/list?surveyCode=" + code + "&$filter=Version eq 2")).Count());
		}

		[Fact]
		public void ImportDataMapAndData()
		{
			var code = NewCode();
			var dir = Path.Combine(WebRoot, "Files", code, "Data");
			Directory.CreateDirectory(dir);
			// Each array is one sheet: a name, a comma-separated header, then rows. Three sheets
			// give questions, variables and value labels.
			File.WriteAllBytes(Path.Combine(dir, "map.xlsx"), Xlsx(new[] { "Questions", "Code,Text,Type", "Q1,Gender,SingleSelect" },
				new[] { "Variables", "Name,Label,QuestCode,Type", "Q1,Gender,Q1,SingleSelect" }, new[] { "ValueLabels", "Name,Value,Label", "Q1,1,Male", "Q1,2,Female" }));
			var token = Token();
			// Without a token the import is refused with 403.
			Assert.Equal(HttpStatusCode.Forbidden, Get("import/data-map?surveyCode=" + code + "&fileName=map.xlsx").StatusCode);
			// The reply is an import id that the written Log entries carry as Reference.
			var importId = (string)Json(Get("import/data-map?surveyCode=" + code + "&fileName=map.xlsx", token));
			Assert.Equal("Gender", (string)Json(Get("question/list?surveyCode=" + code + "&$filter=Code eq 'Q1'")).Single()["Text"]);
			Assert.Equal("Female", (string)Json(Get("variable-label/list?surveyCode=" + code)).Single()["Values"][1]["Label"]);
			Assert.True(Db.GetCollection<BsonDocument>("Log").Find(new BsonDocument("Reference", importId)).Any());

			File.WriteAllBytes(Path.Combine(dir, "w1.xlsx"), Xlsx(new[] { "Data", "Id,Q1", "A,1", "B,2" }));
			// Row B is in both waves, and C appears only in wave 2.
			File.WriteAllBytes(Path.Combine(dir, "w2.xlsx"), Xlsx(new[] { "Data", "Id,Q1", "B,1", "C,2" }));
			Json(Get("import/data?surveyCode=" + code + "&fileName=w1.xlsx&wave=1&pkCol=Id", token));
			Json(Get("import/data?surveyCode=" + code + "&fileName=w2.xlsx&wave=2&pkCol=Id", token));
			var data = Db.GetCollection<BsonDocument>("Data_" + code).Find(new BsonDocument()).ToList().ToDictionary(x => x["Id"].AsString);
			// B keeps interview number 2 from wave 1 but takes Q1 and sys_wave from wave 2, and
			// the new C is numbered 3.
			Assert.Equal(new BsonValue[] { 2, 1, 2 }, new[] { "sys_resp_id", "Q1", "sys_wave" }.Select(x => data["B"][x]));
			Assert.Equal(3, data["C"]["sys_resp_id"].ToInt32());
		}

		[Fact]
		public void Translations_UploadListExport()
		{
			var code = NewCode();
			var file = Upload("T", "Code,Language,Text", "Q1,hi,Ling", "Q2,hi,Brand");
			var token = Token();
			Json(Post("translation/upload?surveyCode=" + code, file, token));
			// Uploading the same file twice still leaves two translations, as Count shows.
			Json(Post("translation/upload?surveyCode=" + code, file, token));

			// Sorting by Code descending with top 1 returns Q2, and Count still covers both rows.
			var page = Json(Get("translation/list-with-count?surveyCode=" + code + "&$inlinecount=allpages&$orderby=Code desc&$top=1", token));
			Assert.Equal(2, (long)page["Count"]);
			Assert.Equal("Brand", (string)page["Items"].Single()["Text"]);

			// The export returns a file name that download-excel then serves.
			var fileName = (string)Json(Get("translation/excel?surveyCode=" + code, token));
			Assert.Equal("Ling", Rows(Get("download-excel?fileName=" + fileName)).First(x => (string)x["Code"] == "Q1")["Text"]);
		}

		[Fact]
		public void ExternalData_UploadListDetailsFields()
		{
			var code = NewCode();
			// Rows are found by the first column's value, so details with id 98765 return Asha.
			var file = Upload("E", "Mobile,Name", "98765,Asha", "12345,Ravi");
			var token = Token();
			Json(Post("external-data/upload?surveyCode=" + code, file, token));

			var page = Json(Get("external-data/list-with-count?surveyCode=" + code + "&$filter=Name eq 'Ravi'&$inlinecount=allpages", token));
			Assert.Equal(1, (long)page["Count"]);
			Assert.Equal("Asha", (string)Json(Get("external-data/details?surveyCode=" + code + "&id=98765"))["Name"]);
			Assert.Equal(new[] { "Mobile", "Name" }, Json(Get("external-data/fields?surveyCode=" + code, token)).Select(x => (string)x));
			// a row without the first column replaces nothing
			Json(Post("external-data/upload?surveyCode=" + code, Upload("E", "Mobile,Name", ",Asha"), token));
			// The name read back is still Asha after that upload.
			Assert.Equal("Asha", (string)Json(Get("external-data/details?surveyCode=" + code + "&id=98765"))["Name"]);
		}
	}
}
