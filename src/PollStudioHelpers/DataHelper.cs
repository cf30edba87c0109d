using Aldabex.PollStudio.Common;
using Aldabex.PollStudio.DAL;
using Aldabex.PollStudio.Models;
using MongoDB.Bson;
using MongoDB.Driver;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PollStudioHelpers.Helpers
{
	// counts and percentages over a survey's responses, for cross tabs and the topline report
	public class DataHelper
	{
		private readonly IMongoCollection<BsonDocument> collection;

		public DataHelper(string surveyCode)
		{
			collection = new DataDAL(surveyCode).Collection;
		}

		/// <summary>
		/// Keyed by the filter's JSON. The first read is kept for this helper's lifetime, so writes
		/// made after it are not seen.
		/// </summary>
		private readonly Dictionary<string, List<BsonDocument>> docs = new Dictionary<string, List<BsonDocument>>();

		// the (filtered) responses, read once for all the tables of a report
		private List<BsonDocument> Docs(BsonDocument filter)
		{
			// A null filter means all responses and shares its cache entry with an empty filter.
			filter = filter ?? new BsonDocument();
			if (!docs.ContainsKey(filter.ToJson()))
				docs[filter.ToJson()] = collection.Find(filter).ToList();
			return docs[filter.ToJson()];
		}

		public long CountAll(BsonDocument filter) => Docs(filter).Count;

		/// <summary>
		/// A zero total gives 0 rather than NaN. For example, 2 of 3 gives 66.67.
		/// </summary>
		private static double Perc(long count, long total) => total == 0 ? 0 : Math.Round(100.0 * count / total, 2);

		// value -> label: the variable's value labels, or the distinct answers where it has none
		private Dictionary<string, string> Values(VariableLabel vl, List<BsonDocument> docs, bool labelled = true)
		{
			// Grouped on the value because ToDictionary throws on a duplicate key; a repeated
			// value keeps its first label.
			if (labelled && vl.Values != null && vl.Values.Count > 0)
				return vl.Values.GroupBy(x => x.Value).ToDictionary(x => x.Key, x => x.First().Label);
			// Unlabelled answers: null or empty ones are dropped, and the rest are sorted and each
			// used as its own label.
			return docs.Select(x => x.GetString(vl.Name)).Where(x => !string.IsNullOrEmpty(x))
				.Distinct().OrderBy(x => x).ToDictionary(x => x, x => x);
		}

		/// <summary>
		/// The comparison is on strings, so a value label must match the stored answer's string
		/// form, such as "1".
		/// </summary>
		private static long Count(List<BsonDocument> docs, string name, string value) => docs.LongCount(x => x.GetString(name) == value);

		private Table FreqTable(VariableLabel vl, BsonDocument filter, bool showLabels, bool labelled)
		{
			var docs = Docs(filter);
			var values = Values(vl, docs, labelled);
			return new Table()
			{
				QuestText = vl.Label,
				Type = vl.Type,
				Stubs = values.Select(x => showLabels ? x.Value : x.Key).ToList(),
				Banners = new List<Banner> { new Banner() { Id = vl.Name, Name = vl.Label, Base = docs.Count,
					Values = values.Keys.Select(v => (double)Count(docs, vl.Name, v)).ToList() } }
			};
		}

		public Table FreqSingleRespTable(VariableLabel vl, BsonDocument filter, VariableLabel banner, bool showLabels)
		{
			return FreqTable(vl, filter, showLabels, true);
		}

		public Table FreqOpenEndRespTable(VariableLabel vl, BsonDocument filter, VariableLabel banner, bool showLabels)
		{
			return FreqTable(vl, filter, showLabels, false);
		}

		// a stub per variable (Code_Option = 1 when chosen); for a Grid, a stub per option and a banner per row, as each row's table has
		public Table FreqMultiRespTable(List<VariableLabel> vls, BsonDocument filter, VariableLabel banner, List<VariableLabel> banners, bool showLabels)
		{
			var docs = Docs(filter);
			// Taken from the first variable. An empty list gives a null type and an empty non-Grid
			// table.
			var type = vls.Select(x => x.Type).FirstOrDefault();
			return new Table()
			{
				QuestText = vls.Select(x => x.Label).FirstOrDefault(),
				Type = type,
				Stubs = type == "Grid" ? FreqTable(vls[0], filter, showLabels, true).Stubs : vls.Select(x => showLabels ? x.Label : x.Name).ToList(),
				Banners = type == "Grid" ? vls.Select(x => FreqTable(x, filter, showLabels, true).Banners[0]).ToList()
					: new List<Banner> { new Banner() { Base = docs.Count, Values = vls.Select(x => (double)Count(docs, x.Name, "1")).ToList() } }
			};
		}

		// keyed as the frequency table's stubs (a label that two values share by each value); percentages of all the (filtered) responses
		public Dictionary<string, double> PercSingleResp(VariableLabel vl, BsonDocument filter, bool showLabels)
		{
			var docs = Docs(filter);
			var values = Values(vl, docs, vl.Type != "OpenEnd");
			// Values are labelled unless the variable is OpenEnd, matching the frequency tables.
			// For example, 1 of 2 responses gives 50.
			return values.ToDictionary(x => showLabels && values.Count(y => y.Value == x.Value) == 1 ? x.Value : x.Key, x => Perc(Count(docs, vl.Name, x.Key), docs.Count));
		}

		public Dictionary<string, double> PercMultiResp(List<VariableLabel> vls, BsonDocument filter, VariableLabel banner, bool showLabels)
		{
			var docs = Docs(filter);
			// Keys fall back to the variable name when two variables share a label; otherwise
			// ToDictionary would throw.
			return vls.ToDictionary(x => showLabels && vls.Count(y => y.Label == x.Label) == 1 ? x.Label : x.Name, x => Perc(Count(docs, x.Name, "1"), docs.Count));
		}

		// a banner per value of each banner variable (Base = respondents with it), over the stub variable's values
		public Table CrossTabTable(VariableLabel stub, VariableLabel banner, List<VariableLabel> stubs, List<VariableLabel> banners, BsonDocument filter, object a, object b, bool showLabels)
		{
			var docs = Docs(filter);
			var stubValues = Values(stub, docs);
			var table = new Table() { QuestText = stub.Label, Type = stub.Type, bannerActive = true, stubActive = true, Banners = new List<Banner>(),
				Stubs = stubValues.Select(x => showLabels ? x.Value : x.Key).ToList() };
			foreach (var bv in banners)
				foreach (var value in Values(bv, docs))
				{
					// The respondents with this banner value. Their count is the Base, and the
					// percentages are taken within them, not over all responses.
					var group = docs.Where(x => x.GetString(bv.Name) == value.Key).ToList();
					// The Id joins the variable and the value, as in "Q1_2".
					table.Banners.Add(new Banner() { Id = bv.Name + "_" + value.Key, Name = showLabels ? value.Value : value.Key, Base = group.Count,
						Values = stubValues.Keys.Select(s => Perc(Count(group, stub.Name, s), group.Count)).ToList() });
				}
			return table;
		}
	}
}
