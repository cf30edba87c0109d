/*
 * Handles surveys for the current user held in _user, which comes from RootApiController. It
 * covers listing, detail lookup with translations attached, file listing, questionnaire schema
 * updates and reminder emails. Both update forms hand a questionnaire to
 * VariableLabelDAL.UpdateSchema. The email action fills a named template setting for each user and
 * sends it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Results;
using Aldabex.PollStudio.Models;
using Aldabex.PollStudio.DAL;
using Newtonsoft.Json;
using Aldabex.PollStudio.Helpers;
using System.Security.Claims;
using System.Web;

namespace Aldabex.PollStudio.Controllers
{
	[RoutePrefix("survey")]
	public class SurveyController : RootApiController
	{
		[Route("list")]
		[HttpGet]
		[Authorize]
		public IHttpActionResult GetList(string code)
		{
			var dal = new SurveyDAL();
			var data = dal.GetList(_user);
			return Ok(data);
		}

		[Route("details")]
		[AllowAnonymous]
		[HttpGet]
		public IHttpActionResult GetDetails(string code)
		{
			var dal = new SurveyDAL();
			var data = dal.GetDetails(code, _user);
			// A null from GetDetails becomes a 400 naming the code, before any translations are
			// loaded.
			if (data == null)
			{
				return BadRequest("Survey Code " + code + " does not exist");
			}

			data.Translations = new TranslationDAL(code).GetQueryable().ToList();

			JsonSerializerSettings settings = new JsonSerializerSettings();
			settings.NullValueHandling = NullValueHandling.Ignore;

			return Json(data, settings);

		}

		[Route("survey-files")]
		[HttpGet]
		public IHttpActionResult GetSurveyFiles(
			string surveyCode,
			string dir = null,
			string extension = null,
			DateTime? lastAccessTimeUtc = default(DateTime?))
		{
			var dal = new SurveyDAL();
			var fileInfos = dal.GetFilesInfo(surveyCode, dir, extension, lastAccessTimeUtc);
			// Each file becomes its full path and last write time, stamped with the server's
			// current UTC time.
			var drObj = fileInfos
				.Select(x => new
				{
					FullName = x.FullName,
					LastWriteTime = x.LastWriteTime,
					ServerDateTime = DateTime.UtcNow
				})
				.ToList();

			return Ok(drObj);
		}

		[Route("update-questionnaire")]
		[HttpGet]
		public IHttpActionResult UpdateQuestionnaire(string surveyCode)
		{
			SurveyDAL dal = new SurveyDAL();
			var survey = dal.GetDetails(surveyCode, _user);
			var questionnaire = survey.Questionnaire;

			// This GET form formats the stored questionnaire first; the POST form below passes the
			// posted questionnaire to UpdateSchema as it is.
			QuestionDAL.FormatQuestionnaire(questionnaire);

			var varlabelDAL = new VariableLabelDAL(surveyCode);

			varlabelDAL.UpdateSchema(questionnaire);

			return Ok();
		}

		[Route("updateQuestionnaire")]
		[HttpPost]
		public IHttpActionResult UpdateQuestionnaire(string surveyCode, Questionnaire questionnaire)
		{
			VariableLabelDAL varlabelDAL = new VariableLabelDAL(surveyCode);

			varlabelDAL.UpdateSchema(questionnaire);

			return Ok();
		}

		[Route("send-survey-email")]
		[HttpPost]
		public async Task<IHttpActionResult> SendSurveyEmail(string surveyCode, string reminder, string month, string date1, string date2, string date3)
		{
			try
			{
				string msg = "";
				var userList = AuthUserDAL.GetList().ToList();
				for (int i = 0; i < userList.Count; i++)
				{
					if (userList[i].UserName != null)
					{
						// The template is the first AppSetting whose Name equals reminder, looked
						// up again for each user. If none matches, indexing appList throws, and
						// the catch logs the error and returns a generic 400.
						List<AppSetting> appList = AppSettingDAL.GetList().Where(x => x.Name == reminder).ToList();
						msg = appList[0].Value;
						// Each #TOKEN# placeholder is replaced with the user's fields, the month
						// and three date arguments, and the WEB_URL, ANDROID_URL and APPLE_URL
						// settings.
						msg = msg.Replace("#USER_NAME#", userList[i].UserName);
						msg = msg.Replace("#PASSWORD#", userList[i].Password);
						msg = msg.Replace("#MONTH#", month);
						msg = msg.Replace("#START_DATE#", date1);
						msg = msg.Replace("#END_DATE#", date2);
						msg = msg.Replace("#SURVEY_MONTH#", date3);
						msg = msg.Replace("#WEB_URL#", AppSettingDAL.GetString("WEB_URL"));
						msg = msg.Replace("#ANDROID_URL#", AppSettingDAL.GetString("ANDROID_URL"));
						msg = msg.Replace("#APPLE_URL#", AppSettingDAL.GetString("APPLE_URL"));
						await EmailUtil.SendEmailAsync("PollStudio",
							msg, null, userList[i].UserName, null, null, null);
					}
					else
					{
						// A user with a null UserName ends the loop with a 400, after mail to the
						// users before it has already been sent.
						return BadRequest("Email could not be sent. Please try after sometime");
					}
				}

				return Ok();
			}
			catch (Exception ex)
			{
				Logger.LogException("SendResetPwdEmail", ex);
				return BadRequest("Error while sending Email");
			}
		}
	}
}
