/*
 * Seeds three interviews, builds their variables with update-questionnaire, and then checks every
 * report output against those known answers. The outputs are Excel exports with codes or labels, a
 * filtered CSV, an SPSS file read back by pspp-convert, one labelled response, cross tabs and
 * frequencies (including the empty-survey case), and the topline of completes. Each test seeds its
 * own survey code. Expected figures follow from the seed, for example Q1 Female for u1 and Male
 * for u2 and u3.
 */
using MongoDB.Bson;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;
using static PollStudio.Tests.Api;

namespace PollStudio.Tests
{
	public class ReportTests
	{
		// the seeded interviews with their variables (Q1 Gender: u1 Female, u2 and u3 Male)
		static string Seed()
		{
			var code = ResponseTests.SeedResponses();
			// Responses only become reportable once the questionnaire update has written the
			// survey's variable labels.
			Json(Get("survey/update-questionnaire?surveyCode=" + code, Token()));
			return code;
		}

		static string Download(string fileName)
		{
			return Text(Get("download-file?fileName=" + fileName + "&dirName=Temp"));
		}

		static List<IDictionary<string, object>> Workbook(string fileName) => Rows(Get("download-excel?fileName=" + fileName));

		[Fact]
		public void Exports_ExcelCsvAndLabels()
		{
			var code = Seed();
			var token = Token();
			var plain = Workbook((string)Json(Get("response/excel?surveyCode=" + code + "&type=all", token)));
			// The plain export keeps the codes (Female 2, Male 1) in the order u1, u2, u3.
			Assert.Equal(new object[] { 2.0, 1.0, 1.0 }, plain.Select(x => x["Q1"]));

			var labelled = Workbook((string)Json(Get("response/excelwithlabel?surveyCode=" + code, token)));
			Assert.Equal(new object[] { "Female", "Male", "Male" }, labelled.Select(x => x["Q1"]));

			// Filtering on Q1 eq 1 keeps the two Male rows, so the header makes three lines. A
			// byte order mark is trimmed before the header is checked.
			var csv = Download((string)Json(Get("response/excelcsv?surveyCode=" + code + "&$filter=Q1 eq 1", token))).Trim().Split('\n');
			Assert.Equal(3, csv.Length);
			Assert.StartsWith("sys_uid,sys_survey_status", csv[0].TrimStart('\uFEFF'));
		}

		[Fact]
		public void Spss_ReadBackByPspp()
		{
			var code = Seed();
			var path = Path.Combine(WebRoot, "Temp", (string)Json(Get("response/spss?surveyCode=" + code, Token())));
			// pspp-convert has to be on the PATH. --labels writes value labels instead of codes,
			// so the first data line shows u1's answers as text.
			var pspp = Process.Start(new ProcessStartInfo("pspp-convert", "--labels \"" + path + "\" " + path + ".csv") { UseShellExecute = false });
			pspp.WaitForExit();
			var lines = File.ReadAllLines(path + ".csv");
			Assert.Equal("Q1,Q2_1,Q2_2,Q2_3,Q3_r1,Q3_r2,Q4", lines[0]);
			Assert.Equal("Female,A,0,C,Good,Bad,fine", lines[1]);
		}

		[Fact]
		public void FilteredData_LabelsOneResponse()
		{
			var code = Seed();
			// respid=2 is u2, so Q1 is code 1, labelled Male.
			var vars = Json(Get("response/filtered-data?surveyCode=" + code + "&respid=2", Token()));
			var q1 = vars.First(x => (string)x["Name"] == "Q1");
			Assert.Equal(new[] { "Gender", "1", "Male" }, new[] { "Label", "Value", "ValueLabel" }.Select(x => (string)q1[x]));
		}

		[Fact]
		public void CrossTab_BannerByStubAndFrequencies()
		{
			var code = Seed();
			var cross = Json(Get("crosstab?surveyCode=" + code + "&bannerQuest=Q1&stubQuest=Q4"));
			var banners = cross.Single()["Banners"];
			// Banner Q1 gives one banner per value: Male with base 2, then Female with base 1.
			// Every stub percentage is within its group, so 100 means everyone in the group
			// answered "fine".
			Assert.Equal(new[] { 2, 1 }, banners.Select(x => (int)x["Base"]));
			Assert.Equal(100.0, (double)banners[0]["Values"][0]);

			var freq = Json(Get("crosstab?surveyCode=" + code + "&stubQuest=Q1")).Single();
			Assert.Equal(new[] { "Male", "Female" }, freq["Stubs"].Select(x => (string)x));
			Assert.Equal(3, (int)freq["Banners"][0]["Base"]);
			// Of 3 responses, 2 are Male: 100*2/3 rounds to 66.67, and 1/3 gives 33.33.
			Assert.Equal(new[] { 66.67, 33.33 }, freq["Banners"][0]["Values"].Select(x => (double)x));

			// no responses: bases and percentages are 0
			var empty = SurveyTests.SeedSurvey();
			Json(Get("survey/update-questionnaire?surveyCode=" + empty, Token()));
			var none = Json(Get("crosstab?surveyCode=" + empty + "&stubQuest=Q1")).Single()["Banners"][0];
			// With no responses, Perc returns 0 for a zero total. The two stubs still come from
			// Q1's value labels.
			Assert.Equal(0, (int)none["Base"]);
			Assert.Equal(new[] { 0.0, 0.0 }, none["Values"].Select(x => (double)x));

			var csv = Download((string)Json(Get("response/crossexcel?surveyCode=" + code + "&bannerQuest=Q1&stubQuest=Q4", Token())));
			// In the CSV, the base row is followed by one row per stub value with each banner
			// group's percentage.
			Assert.Contains("Base,2,1\nfine,100,100", csv);
		}

		[Fact]
		public void Topline_TablePerQuestionOfCompletes()
		{
			var code = Seed();
			var tables = Json(Get("topline-report?surveyCode=" + code));
			// The topline has one table per question, in questionnaire order.
			Assert.Equal(new[] { "SingleSelect", "MultiSelect", "Grid", "OpenEnd" }, tables.Select(x => (string)x["Type"]));
			// Only completes count, so the base is 2 of the 3 interviews, one Female and one Male.
			Assert.Equal(2, (int)tables[0]["Banners"][0]["Base"]);
			Assert.Equal(new[] { 50.0, 50.0 }, tables[0]["Banners"][0]["Values"].Select(x => (double)x));
			// For each Q2 option, the percentage of the 2 completes whose option variable holds
			// "1".
			Assert.Equal(new[] { 100.0, 0, 100.0 }, tables[1]["Banners"][0]["Values"].Select(x => (double)x));
			Assert.Equal(new[] { "Bad", "Good" }, tables[2]["Stubs"].Select(x => (string)x));
			// Grid stubs are the row's value labels, and the first banner is row r1: none answered
			// Bad, all answered Good.
			Assert.Equal(new[] { 0, 100.0 }, tables[2]["Banners"][0]["Values"].Select(x => (double)x));
			// options of the same text
			Db.GetCollection<BsonDocument>("VariableLabel_" + code).UpdateMany(new BsonDocument("QuestCode", "Q2"), new BsonDocument("$set", new BsonDocument("Label", "A")));
			// Once all Q2 options share the label "A", PercMultiResp keys them by variable name,
			// so the three percentages stay separate.
			Assert.Equal(new[] { 100.0, 0, 100.0 }, Json(Get("topline-report?surveyCode=" + code))[1]["Banners"][0]["Values"].Select(x => (double)x));
		}
	}
}
