/*
 * Sends HTML email through SmtpClient and SMS one-time codes through an HTTP GET gateway, and
 * records each send in storage. For email the log row is written in the finally block, so it is
 * stored as Sent, or as Failed with the error message, and the exception still reaches the caller.
 * For SMS the log is saved only after the gateway replies, so a failed request throws before
 * anything is recorded.
 */
using Aldabex.PollStudio.DAL;
using Aldabex.PollStudio.Models;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Net.Configuration;
using System.Net.Http;
using System.Net.Mail;
using System.Threading.Tasks;

namespace Aldabex.PollStudio.Helpers
{
	// mail goes through SmtpClient as Web.config's <mailSettings> sets it; each mail is recorded in EmailLog
	public static class EmailUtil
	{
		public static async Task<bool> SendEmailAsync(string subject, string body, string from, string to, string cc, string bcc, List<string> attachments)
		{
			var log = new EmailLog() { To = to, Subject = subject, Body = body, CreatedOn = DateTime.UtcNow };
			try
			{
				using (var mail = new MailMessage())
				using (var client = new SmtpClient())
				{
					// Mono's SmtpClient reads neither of these from <mailSettings>
					var smtp = (SmtpSection)ConfigurationManager.GetSection("system.net/mailSettings/smtp");
					client.DeliveryMethod = smtp.DeliveryMethod;
					client.PickupDirectoryLocation = smtp.SpecifiedPickupDirectory.PickupDirectoryLocation;
					if (!string.IsNullOrEmpty(from))
						mail.From = new MailAddress(from);
					// to may hold several comma-separated addresses; a null or empty to makes Add
					// throw, which is then logged as Failed.
					mail.To.Add(to);
					if (!string.IsNullOrEmpty(cc))
						mail.CC.Add(cc);
					if (!string.IsNullOrEmpty(bcc))
						mail.Bcc.Add(bcc);
					mail.Subject = subject;
					mail.Body = body;
					mail.IsBodyHtml = true;
					(attachments ?? new List<string>()).ForEach(x => mail.Attachments.Add(new Attachment(x)));
					await client.SendMailAsync(mail);
				}
				log.Status = "Sent";
				return true;
			}
			catch (Exception ex)
			{
				log.Status = "Failed: " + ex.Message;
				throw;
			}
			finally
			{
				EmailLogDAL.Insert(log);
			}
		}
	}

	// the SMS gateway is an HTTP URL (AppSetting OTP_API, or the api argument) with #MOBILE# and #MESSAGE# placeholders
	public static class OtpUtil
	{
		public static async Task<string> SendOtpAsync(string surveyCode, string message, int otp, string mobileNo, string api)
		{
			// A non-null api takes the place of the OTP_API setting; the mobile number and the
			// message are percent-encoded before they are put into the URL.
			var url = (api ?? AppSettingDAL.GetString("OTP_API"))
				.Replace("#MOBILE#", Uri.EscapeDataString(mobileNo))
				.Replace("#MESSAGE#", Uri.EscapeDataString(message));
			string response;
			using (var client = new HttpClient())
				response = await client.GetStringAsync(url);

			new OtpLogDAL(surveyCode).Save(new OtpLog() { MobileNo = mobileNo, Otp = otp, Message = message, Response = response, CreatedOn = DateTime.UtcNow });
			return response;
		}
	}
}
