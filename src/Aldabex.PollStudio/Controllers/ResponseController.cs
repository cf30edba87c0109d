/*
 * Exposes survey response data over HTTP under the "response" prefix, creating a fresh DAL for the
 * given surveyCode on every call, so actions share no state. Listing and export actions share one
 * flow: normalize an optional MongoDB filter string, deserialize it to a BsonDocument, run an
 * aggregate with an optional $match, then page, project or hand the documents to an exporter.
 * Write actions save, sync or reorder answers through ResponseDAL. Retrieval actions rebuild a
 * filled questionnaire from lookup keys. Several actions read the whole collection and filter or
 * page in memory rather than in the query.
 */
using Aldabex.PollStudio.Models;
using System;
using System.Web.Http;
using Aldabex.PollStudio.DAL;
using MongoDB.Driver;
using Aldabex.PollStudio.Helpers;
using System.Linq;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using System.Collections.Generic;
using System.Web.Http.OData;
using System.Web.Http.OData.Query;
using System.Web;
using System.Net.Http;
using System.Threading.Tasks;
using System.IO;
using System.Net.Http.Headers;
using System.Text;
using System.Web.Http.Description;
using System.Data;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Aldabex.PollStudio.Common;
using Aldabex.PollStudio.Filters;
using Aldabex.Helpers;
using System.Net.Http.Formatting;
using System.Web.Http.Results;
using Aldabex.CrossTab.Controllers;

namespace Aldabex.PollStudio.Controllers
{
    [RoutePrefix("response")]
    public class ResponseController : RootApiController
    {
        /// <summary>
        /// Lists responses shaped by OData query options and wraps them in a PageResult with the
        /// next link and total count.
        /// </summary>
        [Route("list-with-count")]
        [HttpGet]
        public IHttpActionResult GetQueryable(string surveyCode, ODataQueryOptions<BsonDocument> options)
        {
        
            // ApplyTo adds the request's OData options, such as $filter, $orderby, $skip and $top,
            // to the DAL's queryable before anything is fetched.
            var list = options.ApplyTo(new DataDAL(surveyCode).GetQueryable()).AsQueryable() as IQueryable<BsonDocument>;
            List<BsonDocument> dataList = list.ToList();

            // Every BsonNull field value is replaced with an empty string, so the client sees ""
            // rather than null for blank answers.
            for (int i = 0; i < dataList.Count(); i++)
            {
                for (int j = 0; j < dataList[i].Count(); j++)
                {
                    if (dataList[i][j] == BsonNull.Value)
                        dataList[i][j] = "";
                }
            }

            // TotalCount is filled in by ApplyTo only when the query asked for an inline count;
            // otherwise it stays null.
            var pageResult = new PageResult<BsonDocument>(dataList, Request.ODataProperties().NextLink, Request.ODataProperties().TotalCount);
            return Ok(pageResult);


        }




        /// <summary>
        /// Returns every response's id and survey status, with the newest id first. There is no
        /// paging, and Count is the full collection size.
        /// </summary>
        [Route("getsurveystatusdata")]
        [HttpGet]
        [AllowAnonymous]
        public object GetData(string surveyCode)
        {
            DataDAL dal = new DataDAL(surveyCode);
            var listing = dal.Collection.Aggregate().ToList();
            var list = listing.Select(x => new { sys_resp_id = x.GetIntOrNull("sys_resp_id").Value, sys_survey_status = x.GetString("sys_survey_status") }).ToList();
            PageDataWithCount pageDataWithCount = new PageDataWithCount();

            pageDataWithCount.Data = list.OrderByDescending(x => x.sys_resp_id).ToList();
            pageDataWithCount.Count = list.Count();
            return pageDataWithCount;

        }

        /// <summary>
        /// Returns one page of response summaries, with the newest first, and the total count of
        /// matched responses.
        /// </summary>
        [Route("list")]
        [HttpGet]
        public object GetListInterviews(string surveyCode, string filtersMongoDb = null, int pageNo = 0, int pageSize = 10)
        {
            // Moves the quote around ISODate so the value is read as a date. A quoted token
            // "ISODate(X000Z)" becomes ISODate("X000Z"), which BsonSerializer parses as a date and
            // not as a plain string. The same rewrite repeats in the export actions below.
            filtersMongoDb = (filtersMongoDb == null ? null : filtersMongoDb.Replace("\"ISODate(", "ISODate(\"").Replace("000Z)\"", "000Z\")"));
            DataDAL dal = new DataDAL(surveyCode);
            var filters = (filtersMongoDb != null ? BsonSerializer.Deserialize<BsonDocument>(filtersMongoDb) : null);
            var listing = new List<BsonDocument>();

            // With no filter the aggregate has no $match stage and returns the whole collection.
            if (filters != null)
                listing = dal.Collection.Aggregate().Match(filters).ToList();
            else
                listing = dal.Collection.Aggregate().ToList();

            // Start and end device times are stored as strings. They are parsed with
            // Convert.ToDateTime and reformatted to day/month/year for display.
            var list = listing.Select(x => new { sys_resp_id = x.GetIntOrNull("sys_resp_id").Value, sys_start_device = Convert.ToDateTime(x.GetString("sys_start_device")).ToString("dd/MM/yyyy"), sys_end_device = Convert.ToDateTime(x.GetString("sys_end_device")).ToString("dd/MM/yyyy"), sys_survey_status = x.GetString("sys_survey_status"), sys_last_quest = x.GetString("sys_last_quest"), sys_version = x.GetString("sys_version") }).ToList();
            PageDataWithCount pageDataWithCount = new PageDataWithCount();

            // Sorting and paging happen in memory after the full match. For example, pageNo 2 with
            // pageSize 10 skips 20 rows and takes rows 21 to 30 of the descending order. Count,
            // set next, counts every match and not just this page.
            pageDataWithCount.Data = list.OrderByDescending(x => x.sys_resp_id).Skip(pageSize * pageNo).Take(pageSize).ToList();
            pageDataWithCount.Count = list.Count();
            return pageDataWithCount;

        }
        /// <summary>
        /// Fetches the documents for one response id and passes them to SpssDAL.GetFilteredData
        /// along with the id as a string.
        /// </summary>
        [Route("filtered-data")]
        [HttpGet]
        public object GetFilteredData(string surveyCode, int respid)
        {
            var dal = new DataDAL(surveyCode);
            var spssdal = new SpssDAL(surveyCode);
            // Builds an $in filter that holds only the single respid, so the match selects the
            // documents with that sys_resp_id.
            var filtersMongoDb = "{ \"$and\": [ { \"sys_resp_id\": { \"$in\": [" + respid + "] } } ] }";
            var filters = BsonSerializer.Deserialize<BsonDocument>(filtersMongoDb);
            var listing = new List<BsonDocument>();

            if (filters != null)
                listing = dal.Collection.Aggregate().Match(filters).ToList();
            else
                listing = dal.Collection.Aggregate().ToList();


            var list = spssdal.GetFilteredData(listing, Convert.ToString(respid));
            return list;

        }


        /// <summary>
        /// Exports the responses selected by OData options through DataDAL.ExportToExcelcsv and
        /// returns the string that method produces.
        /// </summary>
        [Route("excelcsv")]
        [HttpGet]
        public string GetExcel(string surveyCode, ODataQueryOptions<BsonDocument> options)
        {
          
            DataDAL dal = new DataDAL(surveyCode);
            // The applied query is read as IEnumerable<BsonDocument> and fully materialized before
            // export.
            var result =options.ApplyTo(dal.GetQueryable());
           var resultdata= result as IEnumerable<BsonDocument>;
            
            var excelFile = dal.ExportToExcelcsv(resultdata.ToList());
            return excelFile;
            
           
        }
        

        /// <summary>
        /// Exports filtered responses to a spreadsheet and returns the string produced by the
        /// chosen exporter. The type argument is passed through unchanged.
        /// </summary>
        [Route("excel")]
        [HttpGet]
        public string GetExcel(string surveyCode, string filtersMongoDb = null, string type = null)
        {
            
            filtersMongoDb = (filtersMongoDb == null ? null : filtersMongoDb.Replace("\"ISODate(", "ISODate(\"").Replace("000Z)\"", "000Z\")"));
            DataDAL dal = new DataDAL(surveyCode);
            var filters = (filtersMongoDb != null ? BsonSerializer.Deserialize<BsonDocument>(filtersMongoDb) : null);
            var listing = new List<BsonDocument>();
           
            if (filters != null)
                listing = dal.Collection.Aggregate().Match(filters).ToList();
            else
                listing = dal.Collection.Aggregate().ToList();

            var excelFile = "";
            var spssDal = new SpssDAL(surveyCode);
            // One exact survey code is routed to the SpssDAL labeled export with its flag set to
            // true. Every other code uses DataDAL.ExportToExcel.
            if (surveyCode == "pilotanubhavproject")
                excelFile = spssDal.DownloadLabeledExcel(listing.ToList(),type, true);
            else
                excelFile = dal.ExportToExcel(listing.ToList(), type);

            return excelFile;
        }

        /// <summary>
        /// Same filter flow as the excel action, but the export goes through
        /// DataDAL.ExportToValueLabelExcel.
        /// </summary>
        [Route("excelwithlabel")]
        [HttpGet]
        public string GetExcelWithLabel(string surveyCode, string filtersMongoDb = null, string type = null)
        {
            filtersMongoDb = (filtersMongoDb == null ? null : filtersMongoDb.Replace("\"ISODate(", "ISODate(\"").Replace("000Z)\"", "000Z\")"));
            DataDAL dal = new DataDAL(surveyCode);
            var filters = (filtersMongoDb != null ? BsonSerializer.Deserialize<BsonDocument>(filtersMongoDb) : null);
            var listing = new List<BsonDocument>();

            if (filters != null)
                listing = dal.Collection.Aggregate().Match(filters).ToList();
            else
                listing = dal.Collection.Aggregate().ToList();

            var excelFile = dal.ExportToValueLabelExcel(listing.ToList(), type);

            return excelFile;
        }

        /// <summary>
        /// Same filter flow, with the matched documents exported by SpssDAL.DownloadSpss.
        /// </summary>
        [Route("spss")]
        [HttpGet]
        public string GetSpss(string surveyCode, string filtersMongoDb = null, string type = null)
        {
            filtersMongoDb = (filtersMongoDb == null ? null : filtersMongoDb.Replace("\"ISODate(", "ISODate(\"").Replace("000Z)\"", "000Z\")"));
            DataDAL dal = new DataDAL(surveyCode);
            var filters = (filtersMongoDb != null ? BsonSerializer.Deserialize<BsonDocument>(filtersMongoDb) : null);
            var listing = new List<BsonDocument>();

            if (filters != null)
                listing = dal.Collection.Aggregate().Match(filters).ToList();
            else
                listing = dal.Collection.Aggregate().ToList();
            
            SpssDAL spssDal = new SpssDAL(surveyCode);
            var excelFile = spssDal.DownloadSpss(listing.ToList(), type);
            return excelFile;
        }

        /// <summary>
        /// Saves one interview's answers keyed by question code, and runs the quota check first on
        /// the same map.
        /// </summary>
        [Route("save")]
        [HttpPost]
        [AllowAnonymous]
        public IHttpActionResult Save(string surveyCode, Dictionary<string, Question> qMap, bool prev = false)
        {
            ResponseDAL dal = new ResponseDAL(surveyCode, _user);
            // CheckQuota runs before Save, so any effect it has on the request happens before the
            // answers are written.
            dal.CheckQuota(surveyCode, qMap);
            var results = dal.Save(qMap, false, prev);
            return Ok(results);
        }

        /// <summary>
        /// Returns the stored choice ordering for one question of one response, wrapped in
        /// PageDataWithCount.Data.
        /// </summary>
        [Route("getchoicesorder")]
        [HttpGet]
        [Authorize]
        public object GetChoicesOrder(string surveyCode,string uniqueid, string questcode)
        {
            var dal = new DataDAL(surveyCode);
            // Convert.ToInt32 returns 0 for a null uniqueid and throws FormatException for
            // non-numeric text.
            int respid = Convert.ToInt32(uniqueid);

            var listing = dal.Collection.Aggregate().ToList();

          // The ordering field name is the question code plus "_ConList"; for example, questcode
          // "Q5" reads field "Q5_ConList". All documents are loaded and searched in memory.
          var list = listing.Select(x => new { sys_resp_id = x.GetIntOrNull("sys_resp_id").Value, choices_ordering = x.GetString(questcode + "_ConList") }).ToList();
            // Data is null when no response has that id. Count is left unset.
            var data = list.FirstOrDefault(x => respid == x.sys_resp_id);
            PageDataWithCount pageDataWithCount = new PageDataWithCount();
            pageDataWithCount.Data = data;
            return pageDataWithCount;
        }

        /// <summary>
        /// Stores a choice ordering string for one question of one response, through
        /// ResponseDAL.SaveOrders.
        /// </summary>
        [Route("savechoicesorder")]
        [HttpPost]
        [AllowAnonymous]
        public IHttpActionResult SaveChoicesOrder(string surveyCode,string uniqueid, string questCode, string ordering)
        {
            ResponseDAL dal = new ResponseDAL(surveyCode, _user);
            int respid = Convert.ToInt32(uniqueid);
            dal.SaveOrders(questCode, respid, ordering);
            return Ok("Done");
        }

        /// <summary>
        /// Builds a banner-by-stub cross tab for the survey and exports its tables through
        /// DataDAL.Excelcsv.
        /// </summary>
        [Route("crossexcel")]
        [HttpGet]
        public string Excel(string surveyCode, string bannerQuest = null, string stubQuest = null)
        {
            var crossTabController = new CrossTabController();
            var crossTab = crossTabController.CrossTabSingleResp(surveyCode, bannerQuest, stubQuest);
            var dal = new DataDAL(surveyCode);

            // The cast expects CrossTabSingleResp to return an Ok result that carries List<Table>.
            // Any other result type throws InvalidCastException.
            var data = ((OkNegotiatedContentResult<List<Table>>)crossTab).Content;
     
            var excelFile = dal.Excelcsv(data);
            return excelFile;
        }

        /// <summary>
        /// Passes a batch of interviews, each a map of question code to Question, to
        /// ResponseDAL.Sync and returns an empty Ok.
        /// </summary>
        [Route("sync")]
        [HttpPost]
        [AllowAnonymous]
        public IHttpActionResult SyncResponses(string surveyCode, List<Dictionary<string, Question>> interviews)
        {
            ResponseDAL dal = new ResponseDAL(surveyCode, _user);
                dal.Sync(interviews);
            
            return Ok();
        }
        
        /// <summary>
        /// Receives a multipart file for one interview question and stores it in the survey's
        /// interview files directory. When the uId maps to a response id, it also records the file
        /// in InterviewFileDAL.
        /// </summary>
        [Route("upload-file")]
        [HttpPost]
        [AllowAnonymous]
        public async Task<IHttpActionResult> UploadFileAsync(string surveyCode, string uId, string questCode, string type)
        {
            ResponseDAL respDAL = new ResponseDAL(surveyCode, _user);
            // The response id is resolved before the body is read, so the catch block can also log
            // it.
            int? respId = respDAL.GetRespIdByUId(uId);
            
            try
            {
                string fileuploadPath = FileUtil.GetInterviewFilesDir(surveyCode);

                // The provider writes each file part to disk in the target directory under a
                // generated local name.
                MultipartFormDataStreamProvider provider = new MultipartFormDataStreamProvider(fileuploadPath);

                // The raw body is read through a bufferless stream. The request's content headers,
                // including the multipart boundary, are copied onto it so ReadAsMultipartAsync can
                // split the parts.
                var content = new StreamContent(HttpContext.Current.Request.GetBufferlessInputStream(true));
                foreach (var header in Request.Content.Headers)
                {
                    content.Headers.TryAddWithoutValidation(header.Key, header.Value);
                }
                await content.ReadAsMultipartAsync(provider);

                // Only the first file part is kept; its generated path is later moved to the
                // client-supplied name.
                var uploadingFileName = provider.FileData.Select(x => x.LocalFileName).FirstOrDefault();
                // The client's file name comes from the first part's Content-Disposition header
                // with its surrounding quotes trimmed, joined to the upload directory.
                var originalFileName = FileUtil.JoinPaths(fileuploadPath, provider.Contents[0].Headers.ContentDisposition.FileName.Trim('\"'));

                if (respId.HasValue)
                {
                    // Every occurrence of the uId in the full path is replaced by the response id.
                    // For example, uId "abc" and respId 42 turn "abc_photo.jpg" into
                    // "42_photo.jpg".
                    originalFileName = originalFileName.Replace(uId, respId.ToString());

                    // Any existing file is removed first, because File.Move throws when the
                    // destination already exists.
                    if (File.Exists(originalFileName))
                        File.Delete(originalFileName);

                    File.Move(uploadingFileName, originalFileName);
                    // The record stores only the file name, linked to the uId, response id,
                    // question code and type.
                    InterviewFile obj = new InterviewFile()
                    {
                        Name = Path.GetFileName(originalFileName),
                        UId = uId,
                        RespId = respId.Value,
                        QuestCode = questCode,
                        Type = type
                    };
                    new InterviewFileDAL(surveyCode).Save(obj);
                }
                else
                {
                    // When the uId is unknown, the file keeps its uId-based name and no
                    // InterviewFile record is written; the case is logged at level 2.
                    if (File.Exists(originalFileName))
                        File.Delete(originalFileName);

                    File.Move(uploadingFileName, originalFileName);
                    Logger.Log("sys_uid " + uId + " not found while saving file " + originalFileName, 2, null, surveyCode, uId, respId);
                }

            }
            catch (Exception ex)
            {
                // Truncated-upload errors starting with "Unexpected end of MIME" are logged only
                // when the response id is known. Every other error is always logged. Both paths
                // return BadRequest.
                if (ex.Message.StartsWith("Unexpected end of MIME"))
                {
                    if (respId.HasValue)
                        Logger.Log("Error while saving file. UId: " + uId + ", questCode: " + questCode + ", type:" + type + ", surveyCode:" + surveyCode + "..." + ex.ToString(), 3, ex, surveyCode, uId, respId);
                }
                else
                    Logger.Log("Error while saving file. UId: " + uId + ", questCode: " + questCode + ", type:" + type + ", surveyCode:" + surveyCode + "..." + ex.ToString(), 3, ex, surveyCode, uId, respId);

                return BadRequest("Error while saving file");
            }
            return Ok();
        }

        /// <summary>
        /// Looks up a filled questionnaire by the given key/value pairs and returns it as JSON with
        /// null properties omitted. It returns an empty Ok when nothing matches.
        /// </summary>
        [Route("interview-details")]
        [HttpPost]
        [AllowAnonymous]
        [GzipCompression]
        public IHttpActionResult GetInterviewDetails(string surveyCode, Dictionary<string, string> keyValues)
        {
            var respDAL = new ResponseDAL(surveyCode, _user);
            var questionnaire = respDAL.GetFilledResponses(keyValues);
            if (questionnaire != null)
            {
                JsonSerializerSettings jset = new JsonSerializerSettings();
                jset.NullValueHandling = NullValueHandling.Ignore;
                Dictionary<string, Question> Quests = new Dictionary<string, Question>();
                foreach (var quest in questionnaire.Questions)
                {
                    Quests[quest.Code] = quest;
                }
                return Json(questionnaire, jset);
            }
            return Ok();
        }

        /// <summary>
        /// Variant that looks up by a single key and value, limited to the listed questions. It
        /// returns a map of question code to Question, where a later question with a repeated code
        /// overwrites an earlier one.
        /// </summary>
        [Route("interview-details")]
        [HttpPost]
        [AllowAnonymous]
        [GzipCompression]
        public IHttpActionResult GetInterviewDetails(string surveyCode, string key, string value, List<string> questions)
        {
            var respDAL = new ResponseDAL(surveyCode, _user);
            var questionnaire = respDAL.GetFilledResponses(key,value,questions);
            if (questionnaire != null)
            {
                JsonSerializerSettings jset = new JsonSerializerSettings();
                jset.NullValueHandling = NullValueHandling.Ignore;
                Dictionary<string, Question> Quests = new Dictionary<string, Question>();
                foreach (var quest in questionnaire.Questions)
                {
                    Quests[quest.Code] = quest;
                }
                return Json(Quests, jset);
            }
            return Ok();
        }

        /// <summary>
        /// Returns the interview images from the survey's files directory, as converted by
        /// ResponseDAL.ConvertJpgToBase64.
        /// </summary>
        [Route("interview-image")]
        [HttpGet]
        [AllowAnonymous]
        public List<RespImage> FetchImages(string surveycode)
        {
          
            var fileuploadPath = FileUtil.GetInterviewFilesDir(surveycode);
          
            var respDAL = new ResponseDAL(surveycode, _user);
            var respListImages = respDAL.ConvertJpgToBase64(fileuploadPath);
          
            return respListImages;


        }

        /// <summary>
        /// Returns a questionnaire for resuming only when its survey status shows it is not
        /// finished. Structural sections are nulled first, so the JSON holds little more than the
        /// questions and answers.
        /// </summary>
        [Route("incomplete-interview")]
        [HttpPost]
        [AllowAnonymous]
        [GzipCompression]
        public IHttpActionResult GetIncompleteInterview(string surveyCode, Dictionary<string, string> keyValues)
        {
            var respDAL = new ResponseDAL(surveyCode, _user);
            var questionnaire = respDAL.GetFilledResponses(keyValues);
            if (questionnaire != null)
            {
                questionnaire.Config = null;
                questionnaire.Lists = null;
                questionnaire.Languages = null;
                questionnaire.Includes = null;
                questionnaire.Loops = null;
                questionnaire.Sessions = null;
                questionnaire.Dispositions = null;
                questionnaire.CssRules = null;

                var surveystatus = questionnaire.Questions.FirstOrDefault(x => x.Code == "sys_survey_status");
                // qTokenId starts as the status question and is then replaced by the QTokenId
                // question, which is null if that question is absent.
                var qTokenId = questionnaire.Questions.FirstOrDefault(x => x.Code == "sys_survey_status");
                try
                {
                    qTokenId = questionnaire.Questions.FirstOrDefault(x => x.Code == "QTokenId");
                }
                catch
                {
                    qTokenId.Answer = null;
                }
                if (surveystatus != null)
                {
                    string statusAnswer = surveystatus.Answer;
                    // Convert.ToInt32 turns a null status answer into 0, so a missing status
                    // counts as unfilled. For survey codes that contain the fixed substring,
                    // status 2 with a token answer containing "TEST" is exempt: status "2" with
                    // token "TEST01" still returns the questionnaire, while status "1" is
                    // rejected.
                    if (surveyCode.Contains("anubhavonline") && qTokenId != null && qTokenId.Answer != null && Convert.ToInt32(statusAnswer)==2 && qTokenId.Answer.Contains("TEST"))
                    {
                    }
                    else if (Convert.ToInt32(statusAnswer) != 0)
                        return BadRequest("Survey already filled. Please close the survey.");
                }

                JsonSerializerSettings jset = new JsonSerializerSettings();
                jset.NullValueHandling = NullValueHandling.Ignore;
                return Json(questionnaire, jset);
            }
            return Ok();
        }

        /// <summary>
        /// Reports whether a token's survey is already filled. Only survey codes that contain the
        /// fixed substring are checked; every other case returns an empty Ok.
        /// </summary>
        [Route("tokenidstatus")]
        [HttpPost]
        [AllowAnonymous]
        [GzipCompression]
        public IHttpActionResult GetTokenIdStatus(string surveyCode, Dictionary<string, string> keyValues)
        {
            var respDAL = new ResponseDAL(surveyCode, _user);
            var questionnaire = respDAL.GetFilledResponses(keyValues);


            if (questionnaire != null)
            {
                if (surveyCode.Contains("anubhavonline"))
                {
                    questionnaire.Config = null;
                    questionnaire.Lists = null;
                    questionnaire.Languages = null;
                    questionnaire.Includes = null;
                    questionnaire.Loops = null;
                    questionnaire.Sessions = null;
                    questionnaire.Dispositions = null;
                    questionnaire.CssRules = null;

                    var surveystatus = questionnaire.Questions.FirstOrDefault(x => x.Code == "sys_survey_status");

                    if (surveystatus != null)
                    {
                        string statusAnswer = surveystatus.Answer;
                        // Any non-zero status, including 2, returns the "Already Filled Survey"
                        // message. A null answer converts to 0 and passes.
                        if (Convert.ToInt32(statusAnswer) != 0)
                            return Ok("Already Filled Survey");
                    }
                }

            }
            return Ok();
        }

        /// <summary>
        /// Deletes the listed response ids, parsed from comma-separated text, through
        /// DataDAL.Delete. A new GUID is generated per call, passed to the delete and returned to
        /// the caller.
        /// </summary>
        [Route("delete")]
        [HttpGet]
        public IHttpActionResult Delete(string surveyCode, string respIds)
        {
            var ids = respIds.CsvToArray<int>();
            var guid = Guid.NewGuid().ToString();
            var dataDAL = new DataDAL(surveyCode);
            dataDAL.Delete(ids, guid);

            return Ok(guid);
        }

        /// <summary>
        /// Reverses deletion for the listed ids. Unlike Delete, it needs no GUID.
        /// </summary>
        [Route("undelete")]
        [HttpGet]
        public IHttpActionResult Undelete(string surveyCode, string respIds)
        {
            var ids = respIds.CsvToArray<int>();

            var dal = new DataDAL(surveyCode);
            dal.Undelete(ids);

            return Ok("Undeletion done");
        }

        /// <summary>
        /// Counts completed responses that gave one answer to one question, returned in
        /// PageDataWithCount.Count with Data left unset.
        /// </summary>
        [Route("getquotadata")]
        [HttpGet]
        [AllowAnonymous]
        public object GetQuotaData(string surveyCode,string questcode,string answer)
        {
            DataDAL dal = new DataDAL(surveyCode);
            var listing = dal.Collection.Aggregate().ToList();
            var list = listing.Select(x => new { sys_resp_id = x.GetIntOrNull("sys_resp_id").Value, sys_survey_status = x.GetString("sys_survey_status"), result= x.GetString(questcode)}).ToList();
            // Both tests are exact string comparisons: status must be "1" and the field must equal
            // answer. For example, statuses "1","1","0" with answers "2","3","2" and answer "2"
            // give a count of 1.
            int countquota = list.Where(x=>x.sys_survey_status=="1" && x.result==answer).Count();
            PageDataWithCount pageDataWithCount = new PageDataWithCount();
            pageDataWithCount.Count = countquota;
            return pageDataWithCount;
        }







    }
}
