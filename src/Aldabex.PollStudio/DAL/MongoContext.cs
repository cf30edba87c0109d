using MongoDB.Bson.Serialization.Conventions;
using MongoDB.Driver;
using System;
using System.Configuration;

namespace Aldabex.PollStudio.DAL
{
	// one database from the PollStudio connection string; a global collection is named after its model,
	// a per-survey one <Model>_<surveyCode>
	public static class MongoContext
	{
		private static readonly Lazy<IMongoDatabase> database = new Lazy<IMongoDatabase>(() =>
		{
			ConventionRegistry.Register("PollStudio", new ConventionPack { new IgnoreExtraElementsConvention(true) }, t => true);
			var url = new MongoUrl(ConfigurationManager.ConnectionStrings["PollStudio"].ConnectionString);
			return new MongoClient(url).GetDatabase(url.DatabaseName);
		});

		public static IMongoDatabase Database => database.Value;

		public static IMongoCollection<T> Collection<T>(string surveyCode = null, string model = null)
		{
			var name = model ?? typeof(T).Name;
			return Database.GetCollection<T>(surveyCode == null ? name : name + "_" + surveyCode);
		}
	}
}
