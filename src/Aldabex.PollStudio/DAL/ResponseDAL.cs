/*
 * Saves and reads the responses of one survey for a user, working through a DataDAL bound to that
 * survey's data collection. ToBson turns answer text into typed BSON values and is used both when
 * storing answers and when building lookup filters, so queries match whether a value was stored as
 * text or as a number. Save flattens a question map into one document and either inserts it under
 * a new sys_resp_id or updates the response with the same sys_uid. The read methods find a
 * response by key values and fill a questionnaire with its answers.
 */
using Aldabex.PollStudio.Common;
using Aldabex.PollStudio.Helpers;
using Aldabex.PollStudio.Models;
using MongoDB.Bson;
using MongoDB.Driver;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Aldabex.PollStudio.DAL
{
	public class ResponseDAL
	{
		private readonly string surveyCode;
		private readonly AuthUser user;
		private readonly DataDAL dataDAL;

		public ResponseDAL(string surveyCode, AuthUser user)
		{
			this.surveyCode = surveyCode;
			this.user = user;
			dataDAL = new DataDAL(surveyCode);
		}

		// the completed interviews so far
		public int CheckQuota(string surveyCode, Dictionary<string, Question> qMap)
		{
			// Counts the responses whose sys_survey_status is 1.
			return (int)dataDAL.Collection.CountDocuments(new BsonDocument("sys_survey_status", 1));
		}

		// numbers as numbers (where they write back as the same text), ISO date-times as dates, other answers as text
		public static BsonValue ToBson(string answer)
		{
			int i;
			double d;
			DateTime t;
			if (answer == null)
				return BsonNull.Value;
			// The round-trip check keeps text such as "007" as a string: it parses to 7, which
			// prints as "7", so the leading zeros would otherwise be lost.
			if (int.TryParse(answer, NumberStyles.Integer, CultureInfo.InvariantCulture, out i) && i.ToString(CultureInfo.InvariantCulture) == answer)
				return i;
			// The same check applies to doubles: "2.50" stays text because 2.5 prints as "2.5",
			// while "2.5" becomes a number.
			if (double.TryParse(answer, NumberStyles.Float, CultureInfo.InvariantCulture, out d) && d.ToString(CultureInfo.InvariantCulture) == answer)
				return d;
			// Only strings with a T at index 10, as in the ISO yyyy-MM-ddTHH:mm:ss form, are tried
			// as dates, so a date without a time stays text.
			if (answer.Length > 10 && answer[10] == 'T' && DateTime.TryParse(answer, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out t))
				return t;
			return answer;
		}

		// each answer under its code; a MultiSelect also as Code_Option (1 = chosen, 0 = not), a Grid as Code_Row;
		// a new sys_uid gets the next sys_resp_id, a known one is updated
		public object Save(Dictionary<string, Question> qMap, bool isSync, bool prev)
		{
			var doc = new BsonDocument();
			foreach (var pair in qMap)
			{
				var q = pair.Value ?? new Question();
				doc[pair.Key] = ToBson(q.Answer);
				// Splits the answer on commas, trimming each piece and dropping empty ones, for
				// the MultiSelect and Grid expansions below.
				var parts = (q.Answer ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).ToList();
				if (q.Type == "MultiSelect")
					foreach (var code in (q.Options ?? new List<Option>()).Select(x => x.Code).Union(parts))
						doc[pair.Key + "_" + code] = parts.Contains(code) ? 1 : 0;
				else if (q.Type == "Grid")
					foreach (var cell in parts.Select(x => x.Split(':')).Where(x => x.Length == 2))
						doc[pair.Key + "_" + cell[0]] = ToBson(cell[1]);
			}

			var uId = doc.GetString("sys_uid");
			var filter = new BsonDocument("sys_uid", doc.GetValue("sys_uid", BsonNull.Value));
			// Without a sys_uid there is no lookup, and the response is always inserted as new.
			var respId = uId == null ? null : dataDAL.Collection.Find(filter).FirstOrDefault()?.GetIntOrNull("sys_resp_id");
			if (respId == null)
			{
				respId = dataDAL.NextRespId();
				doc["sys_resp_id"] = respId.Value;
				dataDAL.Collection.InsertOne(doc);
			}
			else
				dataDAL.Collection.UpdateOne(filter, new BsonDocument("$set", doc));
			return respId;
		}

		public void Sync(List<Dictionary<string, Question>> interviews)
		{
			foreach (var interview in interviews)
				Save(interview, true, false);
		}

		public int? GetRespIdByUId(string uId)
		{
			// Matching either the raw text or its ToBson form finds a uid stored as a number as
			// well as one stored as text.
			var doc = dataDAL.Collection.Find(new BsonDocument("sys_uid", new BsonDocument("$in", new BsonArray { uId, ToBson(uId) }))).FirstOrDefault();
			return doc == null ? null : doc.GetIntOrNull("sys_resp_id");
		}

		// the survey's questionnaire with each answer of the response that has these key values filled in,
		// its sys_ answers added as questions; null when no response matches
		public Questionnaire GetFilledResponses(Dictionary<string, string> keyValues)
		{
			// Every key must match, each against either its text or its typed value, so {"id":"5"}
			// finds an id stored as 5 or as "5".
			var filter = new BsonDocument(keyValues.Select(x => new BsonElement(x.Key, new BsonDocument("$in", new BsonArray { x.Value, ToBson(x.Value) }))));
			var doc = dataDAL.Collection.Find(filter).FirstOrDefault();
			var survey = new SurveyDAL().GetDetails(surveyCode, user);
			if (doc == null || survey == null || survey.Questionnaire == null)
				return null;

			var questionnaire = survey.Questionnaire;
			// A questionnaire without questions gets an empty list, so the sys_ questions can
			// still be added.
			questionnaire.Questions = questionnaire.Questions ?? new List<Question>();
			foreach (var q in questionnaire.Questions)
				q.Answer = doc.GetString(q.Code);
			// The sys_ fields are added as extra questions, so callers see the response's system
			// values alongside its answers.
			questionnaire.Questions.AddRange(doc.Names.Where(x => x.StartsWith("sys_"))
				.Select(x => new Question() { Code = x, Answer = doc.GetString(x) }));
			return questionnaire;
		}

		public Questionnaire GetFilledResponses(string key, string value, List<string> questions)
		{
			var questionnaire = GetFilledResponses(new Dictionary<string, string> { { key, value } });
			if (questionnaire != null)
				questionnaire.Questions = questionnaire.Questions.Where(x => questions.Contains(x.Code)).ToList();
			return questionnaire;
		}

		public long SaveOrders(string questCode, int respId, string ordering)
		{
			// Stores the ordering under Code_ConList. ModifiedCount is 0 when no response has that
			// id or when the ordering is unchanged.
			return dataDAL.Collection.UpdateOne(new BsonDocument("sys_resp_id", respId),
				new BsonDocument("$set", new BsonDocument(questCode + "_ConList", ordering))).ModifiedCount;
		}

		public List<RespImage> ConvertJpgToBase64(string dir)
		{
			// Only the top folder is searched for .jpg files, and each file is read whole into
			// memory to make its base64 text.
			return Directory.GetFiles(dir, "*.jpg")
				.Select(x => new RespImage() { Name = Path.GetFileName(x), Base64 = Convert.ToBase64String(File.ReadAllBytes(x)) })
				.ToList();
		}
	}
}
