/*
 * Exposes application settings over HTTP to authenticated callers. Saving hands the posted setting
 * to AppSettingDAL. The list action returns the DAL's queryable, so EnableQuery can apply the
 * request's OData options before serialization. Details looks up one setting by its name.
 */
using Aldabex.PollStudio.DAL;
using Aldabex.PollStudio.Helpers;
using Aldabex.PollStudio.Models;
using MongoDB.Bson;
using MongoDB.Driver;
using MongoDB.Driver.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.OData;
using System.Web.Http.OData.Query;

namespace Aldabex.PollStudio.Controllers
{
	[RoutePrefix("appSetting")]
	[System.Web.Http.Authorize]
	public class AppSettingController : ApiController
	{
		[Route("save")]
		[HttpPost]
		public IHttpActionResult Save(AppSetting appSetting)
		{
			AppSettingDAL.Save(appSetting);

			return Ok();
		}
		[Route("list")]
		[HttpGet]
		[EnableQuery]
		public IHttpActionResult GetList()
		{
			var result = AppSettingDAL.GetQueryable();

			return Ok(result);
		}

		[Route("details")]
		[HttpGet]
		public IHttpActionResult GetDetails(string name)
		{
			var result = AppSettingDAL.GetDetails(name);

			return Ok(result);
		}
	}
}
