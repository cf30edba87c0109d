/*
 * Exposes HTTP endpoints that record client log entries, return stored logs as OData queries, and
 * cross-reference a survey spreadsheet against uploaded audio files and logged messages. Single
 * logs and device batches are stamped with server time, then handed to Logger or LogDAL for
 * storage. The media-files endpoint reads rows from a workbook under ~/Data/, writes match results
 * into them, saves a copy under ~/Temp/ and returns it as a download. A second controller lists
 * email log records.
 */
using Aldabex.PollStudio.DAL;
using Aldabex.PollStudio.Filters;
using Aldabex.PollStudio.Helpers;
using Aldabex.PollStudio.Models;
using Microsoft.IdentityModel.Tokens;
using MongoDB.Driver.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography.X509Certificates;
using System.Web;
using System.Web.Http;
using System.Web.Http.OData;
using System.Web.Http.OData.Extensions;
using System.Web.Http.OData.Query;

namespace Aldabex.PollStudio.Controllers
{
    [RoutePrefix("log")]
    public class LogController : ApiController
    {
        [HttpPost]
        [Route("")]
        [AllowAnonymous]
        public IHttpActionResult Log(Log log)
        {

            // Anonymous callers are allowed, so the creator id is set only when a user is signed
            // in.
            if (User.Identity.IsAuthenticated)
                log.CreatedById = User.GetId();

            // Any CreatedOn sent by the client is replaced with server time.
            log.CreatedOn = DateTime.UtcNow;

            Logger.Log(log);

            return Ok();
        }

        [EnableQuery]
        [HttpGet]
        [Route("list")]
        public IQueryable<Log> GetQueryable(string surveyCode)
        {
            var logDAL=new LogDAL();
            return logDAL.GetQueryable();
        }

        [HttpGet]
        [Route("list-with-count")]
        public PageResult<Log> GetQueryable(ODataQueryOptions<Log> options)
        {
            var results = options.ApplyTo(new LogDAL().GetQueryable()) as IQueryable<Log>;

            var pg = new PageResult<Log>(
                results,
                Request.ODataProperties().NextLink,
                Request.ODataProperties().TotalCount);


            return pg;
        }

        [HttpPost]
        [Route("sync")]
        [AllowAnonymous]
        public IHttpActionResult SyncLog(List<Log> logs)
        {
            logs.ForEach(x =>
            {
                // The device's own timestamp is kept in CreatedOnDevice before CreatedOn is
                // replaced with server time.
                x.CreatedOnDevice = x.CreatedOn;
                x.CreatedOn = DateTime.Now;
            });

            var logDAL = new LogDAL();
            logDAL.Save(logs);

            
            return Ok();
        }

        [HttpGet]
        [Route("media-files")]
        [AllowAnonymous]
        public HttpResponseMessage CheckMediaFiles(string surveyCode, string fileName, string filesDir=null)
        {
            // The source workbook is read from ~/Data/ and is not overwritten; the filled copy
            // goes to ~/Temp/.
            var filePath = FileUtil.JoinPaths(HttpContext.Current.Server.MapPath(@"~/Data/"), fileName + ".xlsx");
            
            AsposeUtil.SetAsposeLic();

            if (filesDir == null)
                filesDir = HttpContext.Current.Server.MapPath(@"~/Files/")  + surveyCode + "/";
            // A supplied filesDir is combined with the ~/Files/ root.
            filesDir = FileUtil.JoinPaths(HttpContext.Current.Server.MapPath(@"~/Files/"), filesDir);

            var filesAll = Directory.GetFiles(filesDir, "*", SearchOption.AllDirectories)
                .Select(x => new { Length = new FileInfo(x).Length, FileName = Path.GetFileName(x) })
                .ToList();

            var logDAL = new LogDAL();
            var emailDocs = logDAL.GetQueryable().Select(x => x.Message).ToList();

            using (var wb = new Aspose.Cells.Workbook(filePath))
            {
                var cells = wb.Worksheets[0].Cells;

                // Row 0 is skipped as the header; column 0 holds the response id and column 1 the
                // uid.
                var index = 1;
                for (; index <= cells.MaxDataRow; index++)
                {
                    var respId = cells[index, 0].Value.ToString();
                    var uId = cells[index, 1].Value.ToString();
                    // Column 5 gets the first logged message that contains the uid.
                    var email = emailDocs.FirstOrDefault(x=>x != null && x.Contains(uId));
                    if (email != null)
                    {
                        cells[index, 5].Value = email;
                    }

                    // The underscores stop partial id matches: respId 42 matches "a_42_b.m4a" but
                    // not "a_142_b.m4a".
                    var file = filesAll.FirstOrDefault(x =>
                        (x.FileName.Contains(uId) || x.FileName.Contains("_" + respId + "_"))
                        && x.FileName.Contains(".m4a"));

                    if (file != null)
                    {
                        cells[index, 3].Value = "1";
                        cells[index, 4].Value = file.Length;
                        // Removing the matched file means each audio file is credited to at most
                        // one row.
                        filesAll.Remove(file);
                    }
                }

                filePath = FileUtil.JoinPaths(HttpContext.Current.Server.MapPath(@"~/Temp/"), fileName + ".xlsx");
                wb.Save(filePath);
            }

            var result = new GenericController(Request).DownloadExcel(fileName + ".xlsx");

            return result;
        }
    }

    [RoutePrefix("email-log")]
    public class EmailLogController : ApiController
    {
        [HttpGet]
        [Route("list")]
        public IHttpActionResult GetQueryableEmailLog()
        {
            var emailLogs = EmailLogDAL.GetQueryable();
            return Ok(emailLogs);
        }

    }

}
