/*
 * Lists a survey's questions to any caller, anonymous included. The QuestionDAL for the survey
 * code supplies an IQueryable, and EnableQuery applies the request's OData options, such as
 * $filter or $top, before the results are written.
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
	[RoutePrefix("question")]
	[AllowAnonymous]
	public class QuestionController : ApiController
	{
		[Route("list")]
		[HttpGet]
		[EnableQuery]
		public IQueryable<Quest> GetQueryable(string surveyCode)
		{
			var dal = new QuestionDAL(surveyCode);
			return dal.GetQueryable();
		}
	}
}
