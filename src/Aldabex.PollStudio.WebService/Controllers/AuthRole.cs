/*
 * Serves roles to authenticated callers in two list forms and as a single lookup by id. The plain
 * list lets EnableQuery apply the request's OData options to AuthRoleDAL's queryable. The
 * list-with-count action applies those options itself and wraps the rows in a PageResult that
 * carries the next-page link and total count.
 */
using Aldabex.PollStudio.DAL;
using Aldabex.PollStudio.Models;
using MongoDB.Driver.Linq;
using System.Linq;
using System.Web.Http;
using System.Web.Http.Results;
using System.Web.Http.OData;
using System.Web.Http.OData.Extensions;
using System.Web.Http.OData.Query;
using System.Collections.Generic;
using MongoDB.Bson;

namespace Aldabex.PollStudio.Controllers
{
	[System.Web.Http.Authorize]
	[RoutePrefix("role")]
	public class AuthRoleController : ApiController
	{
		[Route("list")]
		[HttpGet]
		[EnableQuery]
		public IHttpActionResult GetList()
		{
			var result = AuthRoleDAL.GetQueryable();

			return Ok(result);
		}

		[Route("list-with-count")]
		[HttpGet]
		public PageResult<AuthRole> GetQueryable(ODataQueryOptions<AuthRole> options)
		{
			var results = options.ApplyTo(AuthRoleDAL.GetQueryable()).AsQueryable() as IQueryable<AuthRole>;
			List<AuthRole> roles = results.ToList();
			// ApplyTo records the next link and total count in the request's OData properties;
			// each stays null unless the query asked for paging or a count.
			var presult = new PageResult<AuthRole>(
				roles,
				Request.ODataProperties().NextLink,
				Request.ODataProperties().TotalCount);

			return presult;

		}

		[Route("details")]
		[HttpGet]
		public IHttpActionResult GetDetails(string id)
		{
			var result = AuthRoleDAL.GetDetails(id);

			return Ok(result);
		}
	}
}
