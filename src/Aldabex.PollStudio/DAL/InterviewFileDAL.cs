using Aldabex.PollStudio.Common;
using Aldabex.PollStudio.Helpers;
using Aldabex.PollStudio.Models;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Driver;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Aldabex.PollStudio.DAL
{
	// the files uploaded during interviews (Files/{code}/InterviewFiles), recorded in InterviewFile_<surveyCode>
	public class InterviewFileDAL : SurveyCollectionDAL<InterviewFile>
	{
		public InterviewFileDAL(string surveyCode) : base(surveyCode) { }

		private string RenamedDir => FileUtil.JoinPaths(FileUtil.FilesDir, surveyCode, "MediaFiles", "RenamedFiles");

		public void Save(InterviewFile file)
		{
			collection.DeleteMany(x => x.Name == file.Name);
			collection.InsertOne(file);
		}

		// the responses, filtered by a MongoDB filter document when one is given
		public List<BsonDocument> GetFileData(string surveyCode, string filtersMongoDb = null)
		{
			var filter = filtersMongoDb == null ? new BsonDocument() : BsonSerializer.Deserialize<BsonDocument>(filtersMongoDb);
			return new DataDAL(surveyCode).Collection.Find(filter).ToList();
		}

		// the files of each response: the recorded ones, and those kept under its sys_uid, named with sys_resp_id
		private IEnumerable<InterviewFile> FilesOf(List<BsonDocument> list)
		{
			var dir = FileUtil.GetInterviewFilesDir(surveyCode);
			var names = Directory.GetFiles(dir).Select(Path.GetFileName).ToList();
			var recorded = collection.Find(x => true).ToList().ToLookup(x => x.RespId);
			foreach (var doc in list)
			{
				var uId = doc.GetString("sys_uid");
				var respId = doc.GetIntOrNull("sys_resp_id") ?? 0;
				foreach (var file in recorded[respId])
					yield return file;
				if (!string.IsNullOrEmpty(uId))
					foreach (var name in names.Where(x => x.Contains(uId)))
						yield return new InterviewFile() { Name = name, UId = uId, RespId = respId };
			}
		}

		// copies the files of each response into MediaFiles/RenamedFiles, sys_uid replaced by sys_resp_id
		public void RenameMediaFiles(List<BsonDocument> list)
		{
			var dir = FileUtil.GetInterviewFilesDir(surveyCode);
			Directory.CreateDirectory(RenamedDir);
			foreach (var file in FilesOf(list))
				if (File.Exists(Path.Combine(dir, file.Name)))
					File.Copy(Path.Combine(dir, file.Name), Path.Combine(RenamedDir, file.Name.Replace(file.UId, file.RespId.ToString())), true);
		}

		// the renamed files of the listed responses; filters, when given, keeps those whose name, question or type holds it
		public List<InterviewFile> GetMediaFiles(List<BsonDocument> list, string filters)
		{
			Directory.CreateDirectory(RenamedDir);
			return FilesOf(list)
				.Select(x => { x.Name = x.Name.Replace(x.UId, x.RespId.ToString()); return x; })
				.Where(x => File.Exists(Path.Combine(RenamedDir, x.Name)))
				.Where(x => string.IsNullOrEmpty(filters) || new[] { x.Name, x.QuestCode, x.Type }.Any(v => v != null && v.Contains(filters)))
				.GroupBy(x => x.Name).Select(x => x.First())
				.ToList();
		}
	}
}
