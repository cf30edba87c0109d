/*
 * Reads and loads per-survey external data held as BsonDocuments, and each action builds an
 * ExternalDataDAL scoped to the survey code. Listing applies OData options to the DAL queryable
 * and returns a PageResult. Details returns one document as JSON, and fields returns the DAL's
 * field list. Upload runs CheckAdmin first and then imports the posted file under a fresh GUID
 * name.
 */
using Aldabex.PollStudio.DAL;
using Aldabex.PollStudio.Helpers;
using Aldabex.PollStudio.Models;
using log4net;
using MongoDB.Bson;
using MongoDB.Driver.Linq;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web.Http;
using System.Web.Http.Results;
using System.Web.Http.OData;
using System.Web.Http.OData.Extensions;
using System.Web.Http.OData.Query;
using Aspose.Cells;

namespace Aldabex.PollStudio.Controllers
{
	[RoutePrefix("external-data")]
	public class ExternalDataController : RootApiController
	{
		[Route("list-with-count")]
		[HttpGet]
		public PageResult<BsonDocument> GetQueryable(string surveyCode, ODataQueryOptions<BsonDocument> options)
		{
			IQueryable results = options.ApplyTo(new ExternalDataDAL(surveyCode).GetQueryable());
			// ApplyTo returns a non-generic IQueryable; the "as" cast yields the BsonDocument
			// sequence, or null when $select or $expand changes the element type.
			var presult = new PageResult<BsonDocument>(
				results as IEnumerable<BsonDocument>,
				Request.ODataProperties().NextLink,
				Request.ODataProperties().TotalCount);

			return presult;
		}

		[Route("details")]
		[AllowAnonymous]
		[HttpGet]
		public IHttpActionResult GetDetails(string surveyCode, string id)
		{
			var dal = new ExternalDataDAL(surveyCode);
			BsonDocument doc = dal.GetDetails(id);

			// Null members are left out of the output, and Bson values pass through
			// Common.BsonJsonConverter during serialization.
			JsonSerializerSettings settings = new JsonSerializerSettings();
			settings.NullValueHandling = NullValueHandling.Ignore;
			settings.Converters.Add(new Common.BsonJsonConverter());

			return Json(doc, settings);
		}

		[Route("fields")]
		[HttpGet]
		public IHttpActionResult GetFields(string surveyCode)
		{
			var dal = new ExternalDataDAL(surveyCode);
			var fields = dal.GetFields();
			return Ok(fields);
		}
		

		[Route("upload")]
		[HttpPost]
		public IHttpActionResult UploadData(FileToUpload file, string surveyCode)
		{
			User.CheckAdmin();

			var dal = new ExternalDataDAL(surveyCode);

			// A new GUID string per upload gives the import a name of its own, so two uploads
			// never share one.
			var dirName = Guid.NewGuid().ToString();
			dal.Import(file, dirName);
			return Ok("Data Uploaded successfully");
		}
	}
}
