/*
 * Reads BSON values as nullable ints or as text, and writes BSON values as JSON through Json.NET.
 * The text helpers give every stored value a single string form, which the exports and the lookup
 * code compare against.
 */
using MongoDB.Bson;
using Newtonsoft.Json;
using System;

namespace Aldabex.PollStudio.Common
{
	public static class BsonExtensions
	{
		public static int? GetIntOrNull(this BsonDocument doc, string name)
		{
			BsonValue value;
			if (!doc.TryGetValue(name, out value) || value.IsBsonNull)
				return null;
			// Numeric values are converted directly, so a stored 2.0 gives 2.
			if (value.IsNumeric)
				return value.ToInt32();
			int result;
			// Other values are parsed from their text, so "12" gives 12 and "abc" gives null.
			return int.TryParse(value.ToString(), out result) ? result : (int?)null;
		}

		public static string GetString(this BsonDocument doc, string name)
		{
			BsonValue value;
			return doc.TryGetValue(name, out value) ? value.Text() : null;
		}

		// null for BsonNull, dates in ISO 8601
		public static string Text(this BsonValue value)
		{
			if (value.IsBsonNull)
				return null;
			// Dates are written in round-trip form in UTC, so a date's text does not depend on the
			// server's time zone.
			return value.IsValidDateTime ? value.ToUniversalTime().ToString("o") : value.ToString();
		}
	}

	// writes MongoDB documents as plain JSON (Json.NET cannot walk a BsonDocument itself)
	public class BsonJsonConverter : JsonConverter
	{
		/// <summary>
		/// Claims every BsonValue subtype, so nested documents, arrays and scalars all reach
		/// WriteJson.
		/// </summary>
		public override bool CanConvert(Type objectType) => typeof(BsonValue).IsAssignableFrom(objectType);

		/// <summary>
		/// The converter only writes; reading JSON back into BSON is not supported.
		/// </summary>
		public override bool CanRead => false;

		public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// Recurses through documents and arrays, writes an ObjectId as its string form, and hands
		/// every other scalar to the serializer as a .NET value.
		/// </summary>
		public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
		{
			var bson = (BsonValue)value;
			if (bson.IsBsonDocument)
			{
				writer.WriteStartObject();
				foreach (var element in bson.AsBsonDocument)
				{
					writer.WritePropertyName(element.Name);
					WriteJson(writer, element.Value, serializer);
				}
				writer.WriteEndObject();
			}
			else if (bson.IsBsonArray)
			{
				writer.WriteStartArray();
				foreach (var item in bson.AsBsonArray)
					WriteJson(writer, item, serializer);
				writer.WriteEndArray();
			}
			else if (bson.IsObjectId)
				writer.WriteValue(bson.ToString());
			else
				serializer.Serialize(writer, BsonTypeMapper.MapToDotNetValue(bson));
		}
	}
}
