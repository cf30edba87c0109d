/*
 * Survey definitions, their questionnaires and per-response records, as the MongoDB driver maps
 * them. A Survey embeds its Questionnaire, whose questions list Options and Rows. Most other
 * questionnaire parts are typed object, so whatever nested value arrives is stored as it is.
 * Translations is left out of the stored document when it is null. The remaining classes hold
 * variable labels, uploaded interview files, OTP sends and tabulation results.
 */
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;
using System;
using System.Collections.Generic;

namespace Aldabex.PollStudio.Models
{
	public class Survey
	{
		[BsonId, BsonRepresentation(BsonType.ObjectId)]
		public string Id { get; set; }
		public string Code { get; set; }
		public string Name { get; set; }
		/// <summary>
		/// Embedded inside the survey document rather than stored on its own.
		/// </summary>
		public Questionnaire Questionnaire { get; set; }
		[BsonIgnoreIfNull]
		public List<Translation> Translations { get; set; }
	}

	public class Questionnaire
	{
		public List<Question> Questions { get; set; }
		/// <summary>
		/// Typed object, so these parts keep whatever structure the client sends, with no checking
		/// here.
		/// </summary>
		public object Config { get; set; }
		public object Lists { get; set; }
		public object Languages { get; set; }
		public object Includes { get; set; }
		public object Loops { get; set; }
		public object Sessions { get; set; }
		public object Dispositions { get; set; }
		public object CssRules { get; set; }
	}

	public class Question
	{
		public string Code { get; set; }
		public string Text { get; set; }
		public string Type { get; set; }
		public string Answer { get; set; }
		public List<Option> Options { get; set; }
		public List<Option> Rows { get; set; }
	}

	public class Option
	{
		public string Code { get; set; }
		public string Text { get; set; }
	}

	public class Quest
	{
		[BsonId, BsonRepresentation(BsonType.ObjectId)]
		public string Id { get; set; }
		public string Code { get; set; }
		public string Text { get; set; }
		public string Type { get; set; }
	}

	public class VariableLabel
	{
		[BsonId, BsonRepresentation(BsonType.ObjectId)]
		public string Id { get; set; }
		public string Name { get; set; }
		public string Label { get; set; }
		public string QuestCode { get; set; }
		public string Type { get; set; }
		public List<ValueLabel> Values { get; set; }
		/// <summary>
		/// Nullable, so a label stored without a version reads back as null.
		/// </summary>
		public int? Version { get; set; }
	}

	public class ValueLabel
	{
		public string Value { get; set; }
		public string Label { get; set; }
	}

	public class Translation
	{
		[BsonId, BsonRepresentation(BsonType.ObjectId)]
		public string Id { get; set; }
		public string Code { get; set; }
		public string Language { get; set; }
		public string Text { get; set; }
	}

	public class InterviewFile
	{
		[BsonId, BsonRepresentation(BsonType.ObjectId)]
		public string Id { get; set; }
		public string Name { get; set; }
		public string UId { get; set; }
		public int RespId { get; set; }
		public string QuestCode { get; set; }
		public string Type { get; set; }
	}

	public class RespImage
	{
		public string Name { get; set; }
		/// <summary>
		/// The image content as base64 text, paired with its file name.
		/// </summary>
		public string Base64 { get; set; }
	}

	public class OtpLog
	{
		[BsonId, BsonRepresentation(BsonType.ObjectId)]
		public string Id { get; set; }
		public string MobileNo { get; set; }
		/// <summary>
		/// The code that was sent; OtpUtil stores it together with the gateway's raw Response text.
		/// </summary>
		public int Otp { get; set; }
		public string Message { get; set; }
		public string Response { get; set; }
		public DateTime CreatedOn { get; set; }
	}

	public class Table
	{
		public string QuestText { get; set; }
		public string Type { get; set; }
		/// <summary>
		/// The driver and the JSON serializer use these lower-case property names as they stand.
		/// </summary>
		public bool bannerActive { get; set; }
		public bool stubActive { get; set; }
		public List<string> Stubs { get; set; }
		public List<Banner> Banners { get; set; }
	}

	public class Banner
	{
		public string Id { get; set; }
		public string Name { get; set; }
		public int Base { get; set; }
		public List<double> Values { get; set; }
	}
}
