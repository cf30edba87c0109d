/*
 * Manages a survey's translations for authenticated callers, and each action uses a TranslationDAL
 * built from the survey code. Admins upload a file that the DAL imports. List-with-count applies
 * OData options and returns a PageResult with the next link and total count. Excel has the DAL
 * export the translations and returns the resulting file name as a plain string.
 */
using Aldabex.PollStudio.DAL;
using Aldabex.PollStudio.Models;
using log4net;
using MongoDB.Bson;
using MongoDB.Driver.Linq;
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
using Aldabex.PollStudio.Helpers;

namespace Aldabex.PollStudio.Controllers
{
	[RoutePrefix("translation")]
	[Authorize]
	public class TranslationController : ApiController
	{
		[Route("upload")]
		[HttpPost]
		public IHttpActionResult UploadData(FileToUpload file, string surveyCode)
		{
			User.CheckAdmin();

			var dal = new TranslationDAL(surveyCode);
			dal.Import(file);
			return Ok("Data Uploaded successfully");
		}


		[Route("list-with-count")]
		[HttpGet]
		public PageResult<Translation> GetQueryable(string surveyCode, ODataQueryOptions<Translation> options)
		{
			// Uses the same cast as the external-data list, so a $select that changes the element
			// type leaves the results null.
			IQueryable results = options.ApplyTo(new TranslationDAL(surveyCode).GetQueryable());
			var presult = new PageResult<Translation>(
				results as IEnumerable<Translation>,
				Request.ODataProperties().NextLink,
				Request.ODataProperties().TotalCount);

			return presult;
		}

		[Route("excel")]
		[HttpGet]
		public string GetExcel(string surveyCode)
		{
			var dal = new TranslationDAL(surveyCode);
			var fileName = dal.ExportToExcel();
			return fileName;
		}

	}
}
