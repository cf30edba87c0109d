/*
 * Serves files from disk as HTTP responses and returns FTP settings from configuration. The
 * download-excel and download-file routes both go through one Download helper. It builds a path
 * under AppSettingDAL.BaseDir, can zip the file first, reads it into memory, and sets the
 * disposition and content type. The view route instead streams from the site's ~/Files/ folder.
 * The helper builds its response from the request stored in _request. When no request was passed
 * to the constructor, it falls back to the controller's own Request.
 */
using System.Net;
using System.Net.Http;
using System.Web.Http;
using System.IO;
using System.Net.Http.Headers;
using System.Web;
using System.Configuration;
using System.IO.Compression;
using Aldabex.PollStudio.Models;
using Aldabex.PollStudio.DAL;
using Aldabex.PollStudio.Helpers;

namespace Aldabex.PollStudio.Controllers
{
    public class GenericController : ApiController
    {
        private HttpRequestMessage _request;

        public GenericController()
        {
            // No request is attached while the framework is still constructing the controller, so
            // this normally stores null and Download fills it in later.
            _request = Request;
        }

        /// <summary>
        /// Lets other code wrap an existing request message, so Download can build responses
        /// outside normal routing.
        /// </summary>
        public GenericController(HttpRequestMessage request)
        {
            _request = request;
        }

        public HttpResponseMessage Download(string fileName, string dirName, string contentType = null, bool isAttachment = true, bool zipped = false)
        {
            if (_request == null)
                _request = Request;

            string filePath = FileUtil.JoinPaths(AppSettingDAL.BaseDir, dirName, fileName);
            // The archive is placed beside the source file and keeps its base name. For example,
            // Temp/report.xlsx becomes Temp/report.zip, which holds one entry named report.xlsx.
            if (zipped)
            {
                string zipFileName = System.IO.Path.GetFileNameWithoutExtension(filePath) + ".zip";
                string zipFilePath = System.IO.Path.GetDirectoryName(filePath) + "/" + zipFileName;

                // An archive that already exists is served as is and is not rebuilt from the
                // current source file.
                if (!System.IO.File.Exists(zipFilePath))
                {
                    using (ZipArchive archive = ZipFile.Open(zipFilePath, ZipArchiveMode.Create))
                    {
                        archive.CreateEntryFromFile(filePath, System.IO.Path.GetFileName(filePath), CompressionLevel.Optimal);
                    }
                }
                // The source is removed once zipped, so a repeated zipped request for the same
                // name is served from the existing archive. File.Delete does not throw when the
                // source is already gone.
                System.IO.File.Delete(filePath);
                filePath = zipFilePath;
                fileName = zipFileName;
            }

            // The whole file is buffered in memory before the response is built; a missing file
            // throws here.
            var fileBytes = System.IO.File.ReadAllBytes(filePath);
            var stream = new MemoryStream(fileBytes);
            var result = _request.CreateResponse(HttpStatusCode.OK);
            result.Content = new StreamContent(stream);

            if (isAttachment)
            {
                result.Content.Headers.ContentDisposition = new ContentDispositionHeaderValue("attachment");
                result.Content.Headers.ContentDisposition.FileName = fileName;
            }

            // Both routed callers always pass a content type, with download-file falling back to
            // application/octet-stream.
            result.Content.Headers.ContentType = new MediaTypeHeaderValue(contentType);
            return result;
        }

        [Route("download-excel")]
        [HttpGet]
        [AllowAnonymous]
        public HttpResponseMessage DownloadExcel(string fileName)
        {
            // Excel files are looked up in the Temp folder under the base directory.
            return Download(fileName, "Temp", "application/vnd.ms-excel");
        }

        [Route("download-file")]
        [HttpGet]
        [AllowAnonymous]
        public HttpResponseMessage Download(string fileName, bool zipped = false, string contentType = null, string dirName = null)
        {
            return Download(fileName, dirName, contentType ?? "application/octet-stream", true, zipped);
        }

        [Route("view")]
        [HttpGet]
        [AllowAnonymous]
        public HttpResponseMessage ViewAttachment(string fileName)
        {
            // Resolves the name inside ~/Files/. When the file is absent, the response is still
            // 200 but carries no content.
            var physicalPath = FileUtil.JoinPaths(HttpContext.Current.Server.MapPath("~/Files/"), fileName);
            var result = new HttpResponseMessage(HttpStatusCode.OK);
            if (File.Exists(physicalPath))
            {
                // StreamContent takes the FileStream and disposes it together with the response.
                var fileStream = new FileStream(physicalPath, FileMode.Open, FileAccess.Read, FileShare.Read);
                result.Content = new StreamContent(fileStream);
                // Every file from this route is labelled image/jpeg, whatever its extension.
                result.Content.Headers.ContentType = new MediaTypeHeaderValue("image/jpeg");
            }
            return result;
        }

        [Route("ftp-creds")]
        [HttpGet]
        public FtpCredential GetFtpCredentials()
        {
            // Each value is read from appSettings, and a missing key leaves its property null.
            FtpCredential ftp = new FtpCredential();
            ftp.Host = ConfigurationManager.AppSettings["FtpHost"];
            ftp.UserName = ConfigurationManager.AppSettings["FtpUserName"];
            ftp.Password = ConfigurationManager.AppSettings["FtpPassword"];
            return ftp;
        }
    }
}
