/*
 * Gives data access to the platform-wide collections: settings, roles, users, refresh tokens, logs
 * and email logs, plus a per-survey OTP log. Each class reaches its collection through
 * MongoContext, which names the collection after the model type; only OtpLogDAL is bound to a
 * survey.
 */
using Aldabex.PollStudio.Helpers;
using Aldabex.PollStudio.Models;
using MongoDB.Driver;
using MongoDB.Driver.Linq;
using System.Collections.Generic;
using System.Linq;

namespace Aldabex.PollStudio.DAL
{
	public static class AppSettingDAL
	{
		private static IMongoCollection<AppSetting> Collection => MongoContext.Collection<AppSetting>();

		public static string BaseDir => FileUtil.BaseDir;

		public static void Save(AppSetting appSetting)
		{
			// Upserts by name, so saving a new name inserts the setting and saving a known name
			// replaces the whole document.
			Collection.ReplaceOne(x => x.Name == appSetting.Name, appSetting, new ReplaceOptions { IsUpsert = true });
		}

		public static IQueryable<AppSetting> GetQueryable() => Collection.AsQueryable();

		public static AppSetting GetDetails(string name) => Collection.Find(x => x.Name == name).FirstOrDefault();

		public static List<AppSetting> GetList() => Collection.Find(x => true).ToList();

		public static string GetString(string name)
		{
			var setting = GetDetails(name);
			// Returns null both when the setting is absent and when its stored Value is null.
			return setting == null ? null : setting.Value;
		}
	}

	public static class AuthRoleDAL
	{
		public static IQueryable<AuthRole> GetQueryable() => MongoContext.Collection<AuthRole>().AsQueryable();

		public static AuthRole GetDetails(string id) => MongoContext.Collection<AuthRole>().Find(x => x.Id == id).FirstOrDefault();
	}

	public static class AuthUserDAL
	{
		public static List<AuthUser> GetList() => MongoContext.Collection<AuthUser>().Find(x => true).ToList();
	}

	public static class AuthRefreshTokenDAL
	{
		private static IMongoCollection<AuthRefreshToken> Collection => MongoContext.Collection<AuthRefreshToken>();

		/// <summary>
		/// Returns the first token stored for the user, or null when there is none.
		/// </summary>
		public static AuthRefreshToken FindByUserId(string userId) => Collection.Find(x => x.UserId == userId).FirstOrDefault();

		public static void Insert(AuthRefreshToken token)
		{
			Collection.InsertOne(token);
		}

		public static void Update(AuthRefreshToken token)
		{
			// Replaces by Id without upsert, so a token that is not stored yet is not inserted.
			Collection.ReplaceOne(x => x.Id == token.Id, token);
		}
	}

	public class LogDAL
	{
		/// <summary>
		/// The collection is resolved once per LogDAL instance, whereas the static classes look
		/// theirs up on every call.
		/// </summary>
		private readonly IMongoCollection<Log> collection = MongoContext.Collection<Log>();

		public IQueryable<Log> GetQueryable() => collection.AsQueryable();

		public void Save(List<Log> logs)
		{
			// The driver's InsertMany rejects an empty batch, so an empty list is skipped.
			if (logs.Count > 0)
				collection.InsertMany(logs);
		}
	}

	public static class EmailLogDAL
	{
		public static IQueryable<EmailLog> GetQueryable() => MongoContext.Collection<EmailLog>().AsQueryable();

		public static void Insert(EmailLog emailLog)
		{
			MongoContext.Collection<EmailLog>().InsertOne(emailLog);
		}
	}

	public class OtpLogDAL : SurveyCollectionDAL<OtpLog>
	{
		public OtpLogDAL(string surveyCode) : base(surveyCode) { }

		public void Save(OtpLog otpLog)
		{
			collection.InsertOne(otpLog);
		}
	}
}
