/*
 * Exposes GET endpoints under "abc": a ping, and bulk delete, undelete and status change of data
 * records by id. Ids arrive as a comma-separated string and are parsed to integers before DataDAL
 * does the work. Each reply is a plain text message built from the affected record count.
 */
using System;
using System.Net.Http;
using System.Web;
using System.Web.Http;
using System.Web.Http.Results;
using Aldabex.PollStudio.DAL;
using Aldabex.PollStudio.Helpers;
using Aldabex.PollStudio.Models;
using MongoDB.Bson;
using System.Linq;
using Aldabex.Helpers;

namespace Aldabex.PollStudio.Controllers {
    [RoutePrefix("abc")]
    public class TestController : ApiController {
        [Route(""), AllowAnonymous]
        [HttpGet]
        public IHttpActionResult Ping() {
            return Ok("ho");
        }

        [Route("delete")]
        [HttpGet]
        public IHttpActionResult Delete(string ids, string surveyCode) {
            int[] arrayIds = ids.CsvToArray<int>(',');
            // Each delete call gets a fresh GUID, which is passed to DataDAL with the ids.
            string deleteId = Guid.NewGuid().ToString();

            int deleteCount = new DataDAL(surveyCode).Delete(arrayIds, deleteId);

            // Zero affected records gives a distinct message; otherwise the count is reported,
            // such as "3 records deleted successfully".
            if (deleteCount == 0)
                return Ok("No records found to delete");
            else
                return Ok(deleteCount + " records deleted successfully");
        }

        [Route("undelete")]
        [HttpGet]
        public IHttpActionResult Undelete(string ids, string surveyCode) {
            int[] arrayIds = ids.CsvToArray<int>(',');
            int deleteCount = new DataDAL(surveyCode).Undelete(arrayIds);

            if (deleteCount == 0)
                return Ok("No records found to undelete");
            else
                return Ok(deleteCount + " records undeleted successfully");
        }

        [Route("change-status")]
        [HttpGet]
        public IHttpActionResult ChangeStatus(string ids, int status, string surveyCode) {
            int[] arrayIds = ids.CsvToArray<int>(',');
            // The modified count from DataDAL is reported as a long.
            long modifiedCount = new DataDAL(surveyCode).ChangeStatus(arrayIds, status);

            if (modifiedCount == 0)
                return Ok("No records found to undelete");
            else
                return Ok(modifiedCount + " status changed successfully");
        }
    }
}
