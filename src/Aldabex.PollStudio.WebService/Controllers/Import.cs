/*
 * Imports data files already placed under the base directory at Files/surveyCode/Data, after
 * CheckAdmin. The data-map action feeds one file to the question, variable-label and value-label
 * importers. The data action loads a given wave keyed by a primary-key column. Both actions return
 * the fresh GUID name they handed to the importers.
 */
using System;
using System.Web.Http;
using System.Net.Http;
using Aldabex.PollStudio.Helpers;
using Aldabex.PollStudio.DAL;
using Aldabex.PollStudio.Models;
using Newtonsoft.Json;
using MongoDB.Bson;
using System.Security.Claims;


namespace Aldabex.PollStudio.Controllers
{
	[RoutePrefix("import")]
	[AllowAnonymous]
	public class ImportController : ApiController
	{
		[Route("data-map")]
		[HttpGet]
		public IHttpActionResult ImportDataMap(string surveyCode, string fileName)
		{
			User.CheckAdmin();

			var filePath = FileUtil.JoinPaths(
				FileUtil.BaseDir, "Files", surveyCode, "Data", fileName);
			var dirName = Guid.NewGuid().ToString();
			var varlabelDAL = new VariableLabelDAL(surveyCode);

			var qdal = new QuestionDAL(surveyCode);

			// Questions are imported first, then variable labels, then value labels, and all three
			// share the same file and dirName.
			qdal.Import(filePath, dirName);
			varlabelDAL.Import(filePath, dirName);
			varlabelDAL.ImportValueLabels(filePath, dirName);

			return Ok(dirName);
		}

		[Route("data")]
		[HttpGet]
		public IHttpActionResult ImportData(string surveyCode, string fileName, int wave, string pkCol)
		{
			User.CheckAdmin();

			var filePath = FileUtil.JoinPaths(
				FileUtil.BaseDir, "Files", surveyCode, "Data", fileName);
			var dirName = Guid.NewGuid().ToString();
			var ddal = new DataDAL(surveyCode);

			ddal.Import(filePath, wave, pkCol, dirName);

			return Ok(dirName);
		}
	}
}
