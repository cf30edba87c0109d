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
    public class SurveyDAL
    {
        private readonly IMongoCollection<Survey> collection = MongoContext.Collection<Survey>();

        // every survey for an admin, else the user's own
        public List<Survey> GetList(AuthUser user)
        {
            if (user.Role != null && user.Role.Name == "Admin")
                return collection.Find(x => true).ToList();
            var codes = user.Surveys ?? new List<string>();
            return collection.Find(x => codes.Contains(x.Code)).ToList();
        }

        public Survey GetDetails(string code, AuthUser user = null)
        {
            return collection.Find(x => x.Code == code).FirstOrDefault();
        }

        // the files under Files/{code}/{dir} with that extension written after lastAccessTimeUtc
        public List<FileInfo> GetFilesInfo(string code, string dir, string extension, DateTime? lastAccessTimeUtc)
        {
            var folder = new DirectoryInfo(FileUtil.JoinPaths(FileUtil.FilesDir, code, dir));
            if (!folder.Exists)
                return new List<FileInfo>();
            var pattern = string.IsNullOrEmpty(extension) ? "*" : "*." + extension.TrimStart('.');
            return folder.GetFiles(pattern, SearchOption.AllDirectories)
                .Where(x => lastAccessTimeUtc == null || x.LastWriteTimeUtc > lastAccessTimeUtc.Value.ToUniversalTime())
                .ToList();
        }
    }

    public class QuestionDAL
    {
        private readonly IMongoCollection<Quest> collection;

        public QuestionDAL(string surveyCode)
        {
            collection = MongoContext.Collection<Quest>(surveyCode);
        }

        public IQueryable<Quest> GetQueryable()
        {
            return collection.AsQueryable();
        }

        // sheet Questions: Code, Text, Type; a question imported again is replaced
        public void Import(string path, string dirName)
        {
            using (var wb = new Workbook(path))
            {
                var quests = ExcelUtil.ReadRows(wb.Worksheets["Questions"])
                    .Select(x => new Quest() { Code = x.GetValue("Code", "").ToString(), Text = x.GetValue("Text", "").ToString(), Type = x.GetValue("Type", "").ToString() })
                    .ToList();
                var codes = quests.Select(x => x.Code).ToList();
                collection.DeleteMany(x => codes.Contains(x.Code));
                if (quests.Count > 0)
                    collection.InsertMany(quests);
                Logger.Log(quests.Count + " questions imported from " + Path.GetFileName(path), 1, null, dirName);
            }
        }

        public static void FormatQuestionnaire(Questionnaire questionnaire)
        {
            questionnaire.Questions = (questionnaire.Questions ?? new List<Question>()).Where(x => x != null && x.Code != null).ToList();
            foreach (var q in questionnaire.Questions)
            {
                q.Code = q.Code.Trim();
                q.Options = q.Options ?? new List<Option>();
                q.Rows = q.Rows ?? new List<Option>();
            }
        }
    }

    public class VariableLabelDAL
    {
        public static readonly string[] SysVars = { "sys_resp_id", "sys_uid", "sys_survey_status", "sys_start_device", "sys_end_device", "sys_last_quest", "sys_version" };

        private readonly IMongoCollection<VariableLabel> collection;

        public VariableLabelDAL(string surveyCode)
        {
            collection = MongoContext.Collection<VariableLabel>(surveyCode);
        }

        public IQueryable<VariableLabel> GetQueryable()
        {
            return collection.AsQueryable();
        }

        // sheet Variables: Name, Label, QuestCode, Type
        public void Import(string path, string dirName)
        {
            using (var wb = new Workbook(path))
            {
                var rows = ExcelUtil.ReadRows(wb.Worksheets["Variables"]);
                foreach (var row in rows)
                {
                    var name = row.GetValue("Name", "").ToString();
                    var update = Builders<VariableLabel>.Update
                        .Set(x => x.Label, row.GetValue("Label", "").ToString())
                        .Set(x => x.QuestCode, row.GetValue("QuestCode", "").ToString())
                        .Set(x => x.Type, row.GetValue("Type", "").ToString());
                    collection.UpdateOne(x => x.Name == name, update, new UpdateOptions { IsUpsert = true });
                }
                Logger.Log(rows.Count + " variables imported from " + Path.GetFileName(path), 1, null, dirName);
            }
        }

        // sheet ValueLabels: Name, Value, Label
        public void ImportValueLabels(string path, string dirName)
        {
            using (var wb = new Workbook(path))
            {
                var groups = ExcelUtil.ReadRows(wb.Worksheets["ValueLabels"]).GroupBy(x => x.GetValue("Name", "").ToString()).ToList();
                foreach (var g in groups)
                {
                    var values = g.Select(x => new ValueLabel() { Value = x.GetValue("Value", "").ToString(), Label = x.GetValue("Label", "").ToString() }).ToList();
                    collection.UpdateOne(x => x.Name == g.Key, Builders<VariableLabel>.Update.Set(x => x.Values, values));
                }
                Logger.Log(groups.Count + " value label sets imported from " + Path.GetFileName(path), 1, null, dirName);
            }
        }

        // a variable per SingleSelect, OpenEnd or other question, per option of a MultiSelect (Code_Option, 1 = chosen),
        // per row of a Grid (Code_Row); the questionnaire's variables replace those stored before
        public void UpdateSchema(Questionnaire questionnaire)
        {
            var vars = new List<VariableLabel>();
            foreach (var q in questionnaire.Questions)
            {
                var options = (q.Options ?? new List<Option>()).Select(o => new ValueLabel() { Value = o.Code, Label = o.Text }).ToList();
                if (q.Type == "MultiSelect")
                    vars.AddRange(q.Options.Select(o => NewVar(q.Code + "_" + o.Code, q.Text + " - " + o.Text, q,
                        new List<ValueLabel> { new ValueLabel() { Value = "1", Label = o.Text } })));
                else if (q.Type == "Grid")
                    vars.AddRange(q.Rows.Select(r => NewVar(q.Code + "_" + r.Code, q.Text + " - " + r.Text, q, options)));
                else
                    vars.Add(NewVar(q.Code, q.Text, q, q.Type == "OpenEnd" ? new List<ValueLabel>() : options));
            }
            var codes = questionnaire.Questions.Select(x => x.Code).ToList();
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
            foreach (var name in SysVars)
                if (!collection.Find(x => x.Name == name && x.Version == version).Any())
                    collection.InsertOne(new VariableLabel() { Name = name, Label = name, QuestCode = name, Type = "System", Values = new List<ValueLabel>(), Version = version });
        }
    }

    public class TranslationDAL
    {
        private readonly string surveyCode;
        private readonly IMongoCollection<Translation> collection;

        public TranslationDAL(string surveyCode)
        {
            this.surveyCode = surveyCode;
            collection = MongoContext.Collection<Translation>(surveyCode);
        }

        public IQueryable<Translation> GetQueryable()
        {
            return collection.AsQueryable();
        }

        // a workbook of Code, Language, Text; a text imported again replaces the stored one
        public void Import(FileToUpload file)
        {
            using (var wb = new Workbook(new MemoryStream(Convert.FromBase64String(file.FileAsBase64))))
            {
                foreach (var row in ExcelUtil.ReadRows(wb.Worksheets[0]))
                {
                    var t = new Translation() { Code = row.GetValue("Code", "").ToString(), Language = row.GetValue("Language", "").ToString(), Text = row.GetValue("Text", "").ToString() };
                    collection.DeleteMany(x => x.Code == t.Code && x.Language == t.Language);
                    collection.InsertOne(t);
                }
            }
        }

        public string ExportToExcel()
        {
            var fileName = ExcelUtil.TempFile("Translation_" + surveyCode, null, ".xlsx");
            using (var wb = new Workbook())
            {
                var rows = collection.Find(x => true).ToList().Select(x => (IList<object>)new object[] { x.Code, x.Language, x.Text });
                ExcelUtil.WriteRows(wb.Worksheets[0], new[] { "Code", "Language", "Text" }, rows);
                wb.Save(ExcelUtil.TempPath(fileName));
            }
            return fileName;
        }
    }

    public class ExternalDataDAL
    {
        private readonly IMongoCollection<BsonDocument> collection;

        public ExternalDataDAL(string surveyCode)
        {
            collection = MongoContext.Collection<BsonDocument>(surveyCode, "ExternalData");
        }

        public IQueryable<BsonDocument> GetQueryable()
        {
            return collection.AsQueryable();
        }

        // by the first column
        public BsonDocument GetDetails(string id)
        {
            var key = GetFields().FirstOrDefault();
            if (key == null)
                return null;
            var ids = new BsonArray { id };
            double number;
            if (double.TryParse(id, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out number))
                ids.Add(ExcelUtil.ToBson(number));
            return collection.Find(new BsonDocument(key, new BsonDocument("$in", ids))).Project("{ _id: 0 }").FirstOrDefault();
        }

        public List<string> GetFields()
        {
            var doc = collection.Find(new BsonDocument()).FirstOrDefault();
            return doc == null ? new List<string>() : doc.Names.Where(x => x != "_id").ToList();
        }

        // a header row of field names, then a row a record; a record whose first column is stored already replaces it
        public void Import(FileToUpload file, string dirName)
        {
            using (var wb = new Workbook(new MemoryStream(Convert.FromBase64String(file.FileAsBase64))))
            {
                var rows = ExcelUtil.ReadRows(wb.Worksheets[0]);
                foreach (var row in rows)
                {
                    var key = row.GetElement(0);
                    collection.DeleteMany(new BsonDocument(key.Name, key.Value));
                    collection.InsertOne(row);
                }
                Logger.Log(rows.Count + " external records imported from " + file.FileName, 1, null, dirName);
            }
        }
    }
}
