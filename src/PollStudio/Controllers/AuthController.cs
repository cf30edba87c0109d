/*
 * Issues an access token when the posted user name and password exactly match those of a stored
 * user. The users are loaded in full and searched in memory; a missing body or no match gives 401.
 */
using Aldabex.Config;
using Aldabex.PollStudio.DAL;
using Aldabex.PollStudio.Models;
using System.Linq;
using System.Web.Http;

namespace Aldabex.PollStudio.Controllers
{
	[RoutePrefix("auth")]
	public class AuthController : ApiController
	{
		[Route("token")]
		[HttpPost]
		[AllowAnonymous]
		public IHttpActionResult Token(AuthUser login)
		{
			var user = login == null ? null : AuthUserDAL.GetList()
				.FirstOrDefault(x => x.UserName == login.UserName && x.Password == login.Password);
			if (user == null)
				return Unauthorized();

			return Ok(new JwtTokenProvider().GenerateAccessToken(user));
		}
	}
}
