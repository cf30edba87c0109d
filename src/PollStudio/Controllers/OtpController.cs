/*
 * Logs, sends and checks one-time passwords per survey. Each endpoint builds an OtpLogDAL for the
 * given survey code, except send, which hands its work to OtpUtil.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.OData.Extensions;
using System.Web.Http.OData.Query;
using System.Web.Http.OData;
using Aldabex.PollStudio.DAL;
using Aldabex.PollStudio.Models;
using Aldabex.PollStudio.Helpers;

namespace Aldabex.PollStudio.Controllers {
    [RoutePrefix("otp")]
    public class OtpController : ApiController {
        [Route("list-with-count"), HttpGet]
        public PageResult<OtpLog> GetQueryable(string surveyCode, ODataQueryOptions<OtpLog> options) {
            // ApplyTo applies the OData query from the request, such as filter, order and paging.
            // The next link and total count come from the request's OData properties.
            var collection = options.ApplyTo(new OtpLogDAL(surveyCode).GetQueryable()) as IEnumerable<OtpLog>;
            var pageResult = new PageResult<OtpLog>(collection, Request.ODataProperties().NextLink, Request.ODataProperties().TotalCount);
            return pageResult;
        }

        [Route("send"), HttpGet, AllowAnonymous]
        public async Task<IHttpActionResult> SendOtp(string surveyCode, string mobileNo, int otp, string message = null, string api = null) {
            // A custom message has every "#OTP#" replaced with the code. An empty or missing
            // message falls back to a default text.
            if (string.IsNullOrEmpty(message))
                message = "Your OTP for survey is " + otp;
            else
                message = message.Replace("#OTP#", otp.ToString());

            var response = await OtpUtil.SendOtpAsync(surveyCode, message, otp, mobileNo, api);
            return Ok(response);
        }

        [Route("validate"), HttpGet, AllowAnonymous]
        public IHttpActionResult ValidateOtp(string surveyCode, string mobileNo, int otp) {
            // Returns true when any logged entry has both this mobile number and this code.
            var isOtpValid = new OtpLogDAL(surveyCode).GetQueryable().Any(x => x.MobileNo == mobileNo && x.Otp == otp);
            return Ok(isOtpValid);
        }
    }
}
