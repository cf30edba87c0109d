/*
 * Exposes a survey's variable labels. An anonymous list returns VariableLabelDAL's queryable for
 * EnableQuery to apply OData options to. A second action asks the DAL to add versioned system
 * variables for a given version number. That action returns void, so success arrives as an empty
 * 204 response.
 */
using System.Linq;
using System.Web.Http;
using System.Net.Http;
using Aldabex.PollStudio.DAL;
using Aldabex.PollStudio.Models;
using System.Web.Http.Results;
using System.Web;
using Aldabex.PollStudio.Helpers;
using System.Security.Claims;
using Newtonsoft.Json;
using MongoDB.Bson;
using MongoDB.Driver.Linq;
using System.Web.Http.OData;
using System.Web.Http.OData.Query;
using MongoDB.Driver;

namespace Aldabex.PollStudio.Controllers
{
	[RoutePrefix("variable-label")]
	public class VariableLabelController : ApiController
	{
		[Route("list")]
		[HttpGet]
		[AllowAnonymous]
		[EnableQuery]
		public IQueryable<VariableLabel> GetQueryable(string surveyCode)
		{
			var dal = new VariableLabelDAL(surveyCode);
			return dal.GetQueryable();
		}


		[Route("add-versioned-sys-vars")]
		[HttpGet]
		public void AddVersionedSysVars(string surveyCode, int version)
		{
			var vlbdal = new VariableLabelDAL(surveyCode);
			vlbdal.AddVersionedSysVars(version);
		}
	}
}
