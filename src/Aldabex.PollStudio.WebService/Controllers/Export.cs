/*
 * Reserves the "export" route prefix for anonymous access; the controller defines no actions, so
 * no request under it is handled here.
 */
using Aldabex.PollStudio.DAL;
using Aldabex.PollStudio.Models;
using System.Web.Http;
using System.Net.Http;
using System.Security.Claims;
using Newtonsoft.Json;
using Aldabex.PollStudio.Helpers;
using MongoDB.Bson;
using System.Web;
using System.Web.Http.Results;


namespace Aldabex.PollStudio.Controllers
{
	[RoutePrefix("export")]
	[AllowAnonymous]
	public class ExportController : ApiController
	{

	}
}
