/*
 * Holds the data access for surveys and for each survey's questions, variable labels, translations
 * and external lookup data. SurveyCollectionDAL gives each per-survey class its own collection,
 * named by model and survey code through MongoContext. The Excel imports replace stored records
 * that share a key rather than adding duplicates. VariableLabelDAL builds variables from a
 * questionnaire using the same Code_Option and Code_Row naming that ResponseDAL.Save uses for
 * stored answers, so each stored field has a matching label for the exports.
 */
using Aldabex.PollStudio.Common;
using Aldabex.PollStudio.Helpers;
using Aldabex.PollStudio.Models;
using Aspose.Cells;
using MongoDB.Bson;
using MongoDB.Driver;
using MongoDB.Driver.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Aldabex.PollStudio.DAL
{
	// a survey's own collection, <Model>_<surveyCode>
	public abstract class SurveyCollectionDAL<T>
	{
		protected readonly string surveyCode;
		/// <summary>
		/// Resolved once, at construction, from surveyCode and model; when model is null,
		/// MongoContext uses the type name.
		/// </summary>
		protected readonly IMongoCollection<T> collection;

		protected SurveyCollectionDAL(string surveyCode, string model = null)
		{
			this.surveyCode = surveyCode;
			collection = MongoContext.Collection<T>(surveyCode, model);
		}

		public IQueryable<T> GetQueryable() => collection.AsQueryable();
	}

	public class SurveyDAL
	{
		private readonly IMongoCollection<Survey> collection = MongoContext.Collection<Survey>();

		// every survey for an admin, else the user's own
		public List<Survey> GetList(AuthUser user)
		{
			var codes = user.Surveys ?? new List<string>();
			var admin = user.IsAdmin();
			// The admin flag is evaluated before the query, so the filter matches either every
			// survey or only those whose Code is in the user's list. A non-admin user with no list
			// sees none.
			return collection.Find(x => admin || codes.Contains(x.Code)).ToList();
		}

		public Survey GetDetails(string code, AuthUser user = null)
		{
			return collection.Find(x => x.Code == code).FirstOrDefault();
		}

		// the files under Files/{code}/{dir} with that extension written after lastAccessTimeUtc
		public List<FileInfo> GetFilesInfo(string code, string dir, string extension, DateTime? lastAccessTimeUtc)
		{
			var folder = new DirectoryInfo(FileUtil.JoinPaths(FileUtil.FilesDir, code, dir));
			// A missing folder gives an empty list. Subfolders are searched too, a null extension
			// matches every file, and both ".csv" and "csv" become *.csv.
			return !folder.Exists ? new List<FileInfo>() : folder.GetFiles("*" + (extension == null ? "" : "." + extension.TrimStart('.')), SearchOption.AllDirectories)
				.Where(x => lastAccessTimeUtc == null || x.LastWriteTimeUtc > lastAccessTimeUtc.Value.ToUniversalTime()).ToList();
		}
	}

	public class QuestionDAL : SurveyCollectionDAL<Quest>
	{
		public QuestionDAL(string surveyCode) : base(surveyCode) { }

		// sheet Questions: Code, Text, Type; a question imported again is replaced
		public void Import(string path, string dirName)
		{
			using (var wb = new Workbook(path))
			{
				var quests = ExcelUtil.ReadRows(wb.Worksheets["Questions"])
					.Select(x => new Quest() { Code = x.GetString("Code"), Text = x.GetString("Text"), Type = x.GetString("Type") }).ToList();
				var codes = quests.Select(x => x.Code).ToList();
				// Deleting the imported codes before inserting replaces those questions and leaves
				// every other question stored.
				collection.DeleteMany(x => codes.Contains(x.Code));
				// InsertMany rejects an empty batch, so an empty sheet changes nothing.
				if (quests.Count > 0)
					collection.InsertMany(quests);
				Logger.Log(quests.Count + " questions imported from " + path, 1, null, dirName);
			}
		}

		public static void FormatQuestionnaire(Questionnaire questionnaire)
		{
			// Drops null entries and questions without a code, so the Trim below cannot hit a
			// null.
			questionnaire.Questions = (questionnaire.Questions ?? new List<Question>()).Where(x => x != null && x.Code != null).ToList();
			foreach (var q in questionnaire.Questions)
			{
				q.Code = q.Code.Trim();
				// Null option and row lists become empty lists, so callers can enumerate them
				// without checks.
				q.Options = q.Options ?? new List<Option>();
				q.Rows = q.Rows ?? new List<Option>();
			}
		}
	}

	public class VariableLabelDAL : SurveyCollectionDAL<VariableLabel>
	{
		/// <summary>
		/// AddVersionedSysVars gives each of these system fields a label entry for a version.
		/// </summary>
		public static readonly string[] SysVars = { "sys_resp_id", "sys_uid", "sys_survey_status", "sys_start_device", "sys_end_device", "sys_last_quest", "sys_version" };

		public VariableLabelDAL(string surveyCode) : base(surveyCode) { }

		// sheet Variables: Name, Label, QuestCode, Type
		public void Import(string path, string dirName)
		{
			using (var wb = new Workbook(path))
			{
				var rows = ExcelUtil.ReadRows(wb.Worksheets["Variables"]);
				foreach (var row in rows)
					collection.UpdateOne(x => x.Name == row.GetString("Name"), Builders<VariableLabel>.Update.Set(x => x.Label, row.GetString("Label"))
						.Set(x => x.QuestCode, row.GetString("QuestCode")).Set(x => x.Type, row.GetString("Type")), new UpdateOptions { IsUpsert = true });
				Logger.Log(rows.Count + " variables imported from " + path, 1, null, dirName);
			}
		}

		// sheet ValueLabels: Name, Value, Label
		public void ImportValueLabels(string path, string dirName)
		{
			using (var wb = new Workbook(path))
			{
				// Rows are grouped by variable name so that each variable's value labels are
				// written as one list.
				var groups = ExcelUtil.ReadRows(wb.Worksheets["ValueLabels"]).GroupBy(x => x.GetString("Name")).ToList();
				foreach (var g in groups)
					collection.UpdateOne(x => x.Name == g.Key, Builders<VariableLabel>.Update.Set(x => x.Values,
						g.Select(x => new ValueLabel() { Value = x.GetString("Value"), Label = x.GetString("Label") }).ToList()));
				Logger.Log(groups.Count + " value label sets imported from " + path, 1, null, dirName);
			}
		}

		// a variable per SingleSelect, OpenEnd or other question, per option of a MultiSelect (Code_Option, 1 = chosen),
		// per row of a Grid (Code_Row); the questionnaire's variables replace those stored before
		public void UpdateSchema(Questionnaire questionnaire)
		{
			var vars = new List<VariableLabel>();
			foreach (var q in questionnaire.Questions)
			{
				// The options become value labels, reused by each Grid row and by single-choice
				// questions.
				var options = (q.Options ?? new List<Option>()).Select(o => new ValueLabel() { Value = o.Code, Label = o.Text }).ToList();
				if (q.Type == "MultiSelect")
					vars.AddRange((q.Options ?? new List<Option>()).Select(o => NewVar(q.Code + "_" + o.Code, q.Text + " - " + o.Text, q, new List<ValueLabel> { new ValueLabel() { Value = "1", Label = o.Text } })));
				else if (q.Type == "Grid")
					vars.AddRange((q.Rows ?? new List<Option>()).Select(r => NewVar(q.Code + "_" + r.Code, q.Text + " - " + r.Text, q, options)));
				else
					vars.Add(NewVar(q.Code, q.Text, q, q.Type == "OpenEnd" ? new List<ValueLabel>() : options));
			}
			var codes = questionnaire.Questions.Select(x => x.Code).ToList();
			// Removes every variable whose QuestCode belongs to these questions before inserting,
			// so options dropped from the questionnaire lose their variables. Variables of other
			// questions remain.
			collection.DeleteMany(x => codes.Contains(x.QuestCode));
			if (vars.Count > 0)
				collection.InsertMany(vars);
		}

		private static VariableLabel NewVar(string name, string label, Question q, List<ValueLabel> values)
		{
			return new VariableLabel() { Name = name, Label = label, QuestCode = q.Code, Type = q.Type, Values = values };
		}

		// the sys_ variables, tagged with that version
		public void AddVersionedSysVars(int version)
		{
			// Inserts only the names that lack an entry for this version. Calling twice with the
			// same version adds nothing, while a different version gets its own set.
			foreach (var name in SysVars.Where(n => !collection.Find(x => x.Name == n && x.Version == version).Any()))
				collection.InsertOne(new VariableLabel() { Name = name, Label = name, QuestCode = name, Type = "System", Values = new List<ValueLabel>(), Version = version });
		}
	}

	public class TranslationDAL : SurveyCollectionDAL<Translation>
	{
		public TranslationDAL(string surveyCode) : base(surveyCode) { }

		// a workbook of Code, Language, Text; a text imported again replaces the stored one
		public void Import(FileToUpload file)
		{
			foreach (var row in ExcelUtil.ReadRows(file))
			{
				var t = new Translation() { Code = row.GetString("Code"), Language = row.GetString("Language"), Text = row.GetString("Text") };
				// Deleting by Code and Language first keeps one text for each pair.
				collection.DeleteMany(x => x.Code == t.Code && x.Language == t.Language);
				collection.InsertOne(t);
			}
		}

		public string ExportToExcel()
		{
			// The document's field order fixes the columns as Code, Language, Text.
			var rows = collection.Find(x => true).ToList().Select(x => new BsonDocument { { "Code", x.Code }, { "Language", x.Language }, { "Text", x.Text } });
			return DataDAL.WriteWorkbook(ExcelUtil.TempFile("Translation_" + surveyCode, null, ".xlsx"), rows.ToList());
		}
	}

	public class ExternalDataDAL : SurveyCollectionDAL<BsonDocument>
	{
		public ExternalDataDAL(string surveyCode) : base(surveyCode, "ExternalData") { }

		// by the first column
		public BsonDocument GetDetails(string id)
		{
			// The key is the first field of whichever document the collection returns first. With
			// an empty collection, it falls back to _id.
			var key = GetFields().FirstOrDefault() ?? "_id";
			// Matching either the text or the typed value finds a key stored as a number or as
			// text. _id is left out of the result.
			return collection.Find(new BsonDocument(key, new BsonDocument("$in", new BsonArray { id, ResponseDAL.ToBson(id) }))).Project("{ _id: 0 }").FirstOrDefault();
		}

		public List<string> GetFields()
		{
			var doc = collection.Find(new BsonDocument()).FirstOrDefault();
			return doc == null ? new List<string>() : doc.Names.Where(x => x != "_id").ToList();
		}

		// a header row of field names, then a row a record; a record whose first column is stored already replaces it
		public void Import(FileToUpload file, string dirName)
		{
			List<BsonDocument> rows;
			string key;
			using (var wb = ExcelUtil.Open(file))
			{
				rows = ExcelUtil.ReadRows(wb.Worksheets[0]);
				// The first column's header names the key field that decides which stored records
				// are replaced.
				key = Convert.ToString(wb.Worksheets[0].Cells[0, 0].Value);
			}
			foreach (var row in rows)
			{
				// A row without a key value, or any row when the first header is empty, is
				// inserted without removing anything.
				if (!string.IsNullOrEmpty(key) && row.Contains(key))
					collection.DeleteMany(new BsonDocument(key, row[key]));
				collection.InsertOne(row);
			}
			Logger.Log(rows.Count + " external records imported from " + file.FileName, 1, null, dirName);
		}
	}
}
