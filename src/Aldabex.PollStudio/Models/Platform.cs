/*
 * Data classes for accounts, settings, logs and uploads stored through the MongoDB driver, plus an
 * exception and an error body for API answers. Id fields marked with an ObjectId representation
 * are strings in C# but are stored as ObjectId, while AuthRefreshToken's Id is stored as a plain
 * string key. These types only carry values, and their behaviour lives in the helpers and
 * controllers that use them.
 */
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;
using System;
using System.Collections.Generic;

namespace Aldabex.PollStudio.Models
{
	public class AppSetting
	{
		public string Name { get; set; }
		public string Value { get; set; }
	}

	public class AuthRole
	{
		[BsonId, BsonRepresentation(BsonType.ObjectId)]
		public string Id { get; set; }
		public string Name { get; set; }
	}

	public class AuthUser
	{
		[BsonId, BsonRepresentation(BsonType.ObjectId)]
		public string Id { get; set; }
		public string Name { get; set; }
		public string UserName { get; set; }
		public string Password { get; set; }
		public string Email { get; set; }
		public AuthRole Role { get; set; }
		/// <summary>
		/// Carried inside the token as a JSON array in the Surveys claim, and read back by
		/// ToAuthUser.
		/// </summary>
		public List<string> Surveys { get; set; }
	}

	public class AuthRefreshToken
	{
		[BsonId]
		public string Id { get; set; }
		public string AudienceId { get; set; }
		public string UserId { get; set; }
		public DateTime IssuedOn { get; set; }
		public DateTime ExpiresOn { get; set; }
	}

	public class Log
	{
		[BsonId, BsonRepresentation(BsonType.ObjectId)]
		public string Id { get; set; }
		/// <summary>
		/// Logger writes level 3 or above to log4net as an error and anything lower as info;
		/// LogException always uses 3.
		/// </summary>
		public int Level { get; set; }
		public string Message { get; set; }
		public string Exception { get; set; }
		public string Reference { get; set; }
		public string SurveyCode { get; set; }
		public string UId { get; set; }
		public int? RespId { get; set; }
		public string CreatedById { get; set; }
		public DateTime CreatedOn { get; set; }
		public DateTime? CreatedOnDevice { get; set; }
	}

	public class EmailLog
	{
		[BsonId, BsonRepresentation(BsonType.ObjectId)]
		public string Id { get; set; }
		public string To { get; set; }
		public string Subject { get; set; }
		public string Body { get; set; }
		public string Status { get; set; }
		public DateTime CreatedOn { get; set; }
	}

	public class PageDataWithCount
	{
		/// <summary>
		/// One page of results, with Count held beside it as a separate number.
		/// </summary>
		public object Data { get; set; }
		public int Count { get; set; }
	}

	public class FtpCredential
	{
		public string Host { get; set; }
		public string UserName { get; set; }
		public string Password { get; set; }
	}

	public class FileToUpload
	{
		public string FileName { get; set; }
		/// <summary>
		/// The whole file as base64 text; ExcelUtil.Open decodes it into memory before the workbook
		/// is read.
		/// </summary>
		public string FileAsBase64 { get; set; }
	}

	public class CustomException : Exception
	{
		/// <summary>
		/// An optional tag kept next to the message and the inner exception.
		/// </summary>
		public string Reference { get; set; }

		public CustomException(string message, string reference = null, Exception inner = null) : base(message, inner)
		{
			Reference = reference;
		}
	}
}

namespace Aldabex.PollStudio.Dto
{
	public class ErrorMessage
	{
		public string Message { get; set; }

		public ErrorMessage(string message)
		{
			Message = message;
		}
	}
}
