/*
 * Stores a survey's responses as one document each and keeps removed ones in a side collection so
 * they can be restored. NextRespId numbers responses across both collections, and Import uses it
 * before inserting. Delete and Undelete move documents between the two collections by sys_resp_id,
 * adding or removing a deletion id as they go.
 */
using Aldabex.PollStudio.Common;
using Aldabex.PollStudio.Helpers;
using Aspose.Cells;
using MongoDB.Bson;
using MongoDB.Driver;
using System.IO;
using System.Linq;

namespace Aldabex.PollStudio.DAL
{
	// the responses of a survey, a document each, in Data_<surveyCode>; deleted ones wait in DataDeleted_<surveyCode>
	public partial class DataDAL : SurveyCollectionDAL<BsonDocument>
	{
		/// <summary>
		/// Holds the responses that Delete moves out, until Undelete brings them back.
		/// </summary>
		private readonly IMongoCollection<BsonDocument> deleted;

		public DataDAL(string surveyCode) : base(surveyCode, "Data")
		{
			deleted = MongoContext.Collection<BsonDocument>(surveyCode, "DataDeleted");
		}

		public IMongoCollection<BsonDocument> Collection => collection;

		public int NextRespId()
		{
			var sort = Builders<BsonDocument>.Sort.Descending("sys_resp_id");
			// Takes the highest sys_resp_id from each collection, so an id held by a deleted
			// response is not handed out again. With both collections empty the result is 1; with
			// highs of 7 and 12 it is 13.
			var last = new[] { Collection, deleted }
				.Select(c => c.Find(new BsonDocument()).Sort(sort).Limit(1).FirstOrDefault())
				.Where(x => x != null)
				.Select(x => x.GetIntOrNull("sys_resp_id") ?? 0);
			return last.DefaultIfEmpty(0).Max() + 1;
		}

		private static FilterDefinition<BsonDocument> ByRespIds(int[] ids) => Builders<BsonDocument>.Filter.In("sys_resp_id", ids);

		// a document per row with sys_wave; a row whose pkCol value is stored already replaces that document
		// and keeps its sys_resp_id, a new row gets the next one
		public void Import(string path, int wave, string pkCol, string dirName)
		{
			using (var wb = new Workbook(path))
			{
				var rows = ExcelUtil.ReadRows(wb.Worksheets[0]);
				int added = 0, replaced = 0;
				var nextId = NextRespId();
				foreach (var row in rows)
				{
					row["sys_wave"] = wave;
					BsonValue pk;
					// A row without the key column is always inserted as new. When the key is
					// present, only the first stored match is replaced.
					var old = row.TryGetValue(pkCol, out pk) ? Collection.Find(new BsonDocument(pkCol, pk)).FirstOrDefault() : null;
					if (old != null)
					{
						// Reusing the stored _id and sys_resp_id keeps the replaced response's
						// identity, so ids given out earlier still point at it.
						row["_id"] = old["_id"];
						row["sys_resp_id"] = old["sys_resp_id"];
						Collection.ReplaceOne(new BsonDocument("_id", old["_id"]), row);
						replaced++;
					}
					else
					{
						// NextRespId is read once before the loop and then incremented locally, so
						// the new rows in one file get consecutive ids.
						row["sys_resp_id"] = nextId++;
						Collection.InsertOne(row);
						added++;
					}
				}
				Logger.Log(added + " responses added, " + replaced + " replaced from " + Path.GetFileName(path), 1, null, dirName);
			}
		}

		// moves the responses to DataDeleted_<surveyCode>, marked with the deletion's id
		public int Delete(int[] ids, string guid)
		{
			var docs = Collection.Find(ByRespIds(ids)).ToList();
			if (docs.Count == 0)
				return 0;
			// The guid records which deletion moved each document; Undelete strips it again.
			docs.ForEach(x => x["sys_delete_id"] = guid);
			// The documents are copied into the deleted collection before they are removed from
			// the data collection, so a failure between the two steps leaves a copy in both places
			// rather than none.
			deleted.InsertMany(docs);
			Collection.DeleteMany(ByRespIds(ids));
			return docs.Count;
		}

		public int Undelete(int[] ids)
		{
			var docs = deleted.Find(ByRespIds(ids)).ToList();
			if (docs.Count == 0)
				return 0;
			docs.ForEach(x => x.Remove("sys_delete_id"));
			Collection.InsertMany(docs);
			deleted.DeleteMany(ByRespIds(ids));
			return docs.Count;
		}

		public long ChangeStatus(int[] ids, int status)
		{
			// Returns how many documents actually changed, so a response that already has this
			// status is not counted.
			return Collection.UpdateMany(ByRespIds(ids), Builders<BsonDocument>.Update.Set("sys_survey_status", status)).ModifiedCount;
		}
	}
}
