/*
 * Lists and downloads the media files recorded for survey interviews. Both endpoints first repair
 * the quoting of ISODate values in the optional MongoDB filter string. They then ask
 * InterviewFileDAL for the matching file records and narrow them with the second filter. The list
 * endpoint also renames media files before filtering, and it pages the result. The download
 * endpoint zips files that already sit in the RenamedFiles folder and whose names match the
 * filtered records.
 */
using Aldabex.PollStudio.DAL;
using Aldabex.PollStudio.Helpers;
using Aldabex.PollStudio.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web;
using System.Web.Http;
using System.IO.Compression;
using System.IO;

namespace Aldabex.PollStudio.Controllers {
    [RoutePrefix("interview-file")]
    public class InterviewFileController : ApiController {
        [Route("list-with-count")]
        [HttpGet]
        public PageDataWithCount ListWithCount(string surveyCode, string filters = null, string filtersMongoDb = null, int pageNo = 0, int pageSize = 10) {
            // Moves the quote inside the ISODate call, so "ISODate(X.000Z)" in quotes becomes
            // ISODate("X.000Z") and can be parsed as Mongo shell syntax. Null stays null.
            filtersMongoDb = filtersMongoDb == null ? null : filtersMongoDb.Replace("\"ISODate(", "ISODate(\"").Replace("000Z)\"", "000Z\")");

            var interviewFileDAL = new InterviewFileDAL(surveyCode);

            var ListDataProperties = interviewFileDAL.GetFileData(surveyCode);
            // Renaming is run on the full unfiltered set before the filtered query, so every media
            // file of the survey gets its renamed copy.
            interviewFileDAL.RenameMediaFiles(ListDataProperties);

            ListDataProperties = interviewFileDAL.GetFileData(surveyCode, filtersMongoDb);


            var ListInterviewFile = interviewFileDAL.GetMediaFiles(ListDataProperties, filters);

            PageDataWithCount pageDataWithCount = new PageDataWithCount();
            // Sorts by RespId then QuestCode, then takes a zero-based page: pageNo 2 with pageSize
            // 10 skips 20 items and returns items 21 to 30. Count below is the total before
            // paging.
            pageDataWithCount.Data = ListInterviewFile.OrderBy(x => x.RespId).ThenBy(x => x.QuestCode).Skip(pageSize * pageNo).Take(pageSize).ToList();
            pageDataWithCount.Count = ListInterviewFile.Count();
            return pageDataWithCount;
        }

        [Route("download")]
        [AllowAnonymous]
        [HttpGet]
        public HttpResponseMessage Download(string surveyCode, string filters = null, string filtersMongoDb = null) {

            filtersMongoDb = filtersMongoDb == null ? null : filtersMongoDb.Replace("\"ISODate(", "ISODate(\"").Replace("000Z)\"", "000Z\")");
            var interviewFileDAL = new InterviewFileDAL(surveyCode);

            var ListDataProperties = interviewFileDAL.GetFileData(surveyCode, filtersMongoDb);
            var ListInterviewFile = interviewFileDAL.GetMediaFiles(ListDataProperties, filters);

            var renamedMediaDir = FileUtil.JoinPaths(FileUtil.FilesDir, surveyCode, "MediaFiles", "RenamedFiles");
            string[] filePaths = Directory.GetFiles(renamedMediaDir);
            // A GUID name keeps concurrent downloads from writing to the same archive.
            var zipFileName = Guid.NewGuid().ToString() + ".zip";
            var zipFilePath = FileUtil.JoinPaths(FileUtil.BaseDir, "Temp", zipFileName);

            var archive = System.IO.Compression.ZipFile.Open(zipFilePath, ZipArchiveMode.Create);

            string tempFileDir = FileUtil.JoinPaths(FileUtil.BaseDir, "Temp");
            string[] tempFilePaths = Directory.GetFiles(tempFileDir);
            // Removes temp files at least two hours old. The archive just created is younger than
            // that, so it survives this sweep and stays on disk until a later download clears it.
            foreach (string tempFilePath in tempFilePaths) {
                var fileInfo = new FileInfo(tempFilePath);
                DateTime creationTime = fileInfo.CreationTime;
                if((DateTime.Now - creationTime).TotalHours >= 2) {
                    File.Delete(tempFilePath);
                }
            }

            foreach (string renamedMediaPath in filePaths) {        
                var fName = Path.GetFileName(renamedMediaPath);
                // A file is added only when some filtered record has exactly that file name.
                if (ListInterviewFile.Any(x => x.Name == fName)) archive.CreateEntryFromFile(renamedMediaPath, fName, CompressionLevel.Optimal);
            }

                // Disposing writes the zip's central directory, so it must happen before the bytes
                // are read back.
                archive.Dispose();

            // The whole archive is loaded into memory and streamed from there, with the GUID name
            // as the attachment name.
            var zipFileBytes = File.ReadAllBytes(zipFilePath);
            var memStreamFileBytes = new MemoryStream(zipFileBytes);

            var response = Request.CreateResponse(HttpStatusCode.OK);
            response.Content = new StreamContent(memStreamFileBytes);
            response.Content.Headers.ContentDisposition = new ContentDispositionHeaderValue("attachment");
            response.Content.Headers.ContentDisposition.FileName = zipFileName;
            response.Content.Headers.ContentType = new MediaTypeHeaderValue("application/zip");
            return response;
        }
    }
}
