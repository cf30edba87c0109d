/*
 * Checks both outgoing message paths. In the email test, an app setting serves as the reminder
 * template; the test then finds the sent mail in the pickup folder and its "Sent" entry in the
 * email log, and checks that an unknown reminder answers 400. In the OTP test, an HttpListener
 * stands in for the SMS gateway: its reply becomes the send result, which the list endpoint later
 * shows as the stored Response.
 */
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Xunit;
using static PollStudio.Tests.Api;

namespace PollStudio.Tests
{
	public class MessageTests
	{
		[Fact]
		public void SurveyEmail_SentToUsersAndLogged()
		{
			var token = Token();
			var reminder = NewCode();
			// The setting's name is the reminder key and its value the template. #USER_NAME# and
			// #PASSWORD# come from each user, and #MONTH#, #START_DATE# and #END_DATE# come from
			// the month, date1 and date2 query values.
			Json(Post("appSetting/save", new { Name = reminder, Value = "Dear #USER_NAME#, #PASSWORD# for #MONTH# #START_DATE#-#END_DATE#" }, token));
			var user = SeedUser("Surveyor");
			Json(Post("survey/send-survey-email?surveyCode=s&reminder=" + reminder + "&month=May&date1=1&date2=9&date3=x", null, token));

			// Single needs exactly one mail to the seeded user, whose name is unique. Removing
			// "=\r\n" undoes quoted-printable soft line breaks so the whole sentence can be
			// matched.
			var mail = Directory.GetFiles("/tmp/PollStudio/Mail").Select(File.ReadAllText).Single(x => x.Contains("To: " + user));
			Assert.Contains("Dear " + user + ", secret for May 1-9", mail.Replace("=\r\n", ""));
			Assert.Contains(Json(Get("email-log/list", token)), x => (string)x["To"] == user && (string)x["Status"] == "Sent");

			var missing = Post("survey/send-survey-email?surveyCode=s&reminder=nosuch&month=May&date1=1&date2=9&date3=x", null, token);
			Assert.Equal(HttpStatusCode.BadRequest, missing.StatusCode);
			Assert.Contains("Error while sending Email", Text(missing));
		}

		[Fact]
		public void Otp_SentThroughGatewayValidatedListed()
		{
			var code = NewCode();
			var gateway = new HttpListener();
			gateway.Prefixes.Add("http://127.0.0.1:18089/");
			gateway.Start();
			// The listener serves one request on a background task and echoes the to and text
			// query values, so the answer shows how the program filled in the gateway URL.
			var request = Task.Run(() =>
			{
				var context = gateway.GetContext();
				var answer = System.Text.Encoding.UTF8.GetBytes("queued " + context.Request.QueryString["to"] + " " + context.Request.QueryString["text"]);
				context.Response.OutputStream.Write(answer, 0, answer.Length);
				context.Response.Close();
			});
			var api = WebUtility.UrlEncode("http://127.0.0.1:18089/sms?to=#MOBILE#&text=#MESSAGE#");
			// #MOBILE# becomes 98765 and #MESSAGE# becomes "Code #OTP#" with 4321 filled in.
			Assert.Equal("queued 98765 Code 4321", (string)Json(Get("otp/send?surveyCode=" + code + "&mobileNo=98765&otp=4321&message=Code%20%23OTP%23&api=" + api)));
			// Waiting first makes sure the listener has answered before it is stopped.
			request.Wait();
			gateway.Stop();

			Assert.True((bool)Json(Get("otp/validate?surveyCode=" + code + "&mobileNo=98765&otp=4321")));
			// The same number with another code is rejected.
			Assert.False((bool)Json(Get("otp/validate?surveyCode=" + code + "&mobileNo=98765&otp=1111")));
			var page = Json(Get("otp/list-with-count?surveyCode=" + code + "&$inlinecount=allpages", Token()));
			Assert.Equal("queued 98765 Code 4321", (string)page["Items"].Single()["Response"]);
		}
	}
}
