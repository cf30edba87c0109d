/*
 * Rebuilds the signed-in user from the claims on the request's identity, and stops non-admins.
 * Role and Surveys are held as JSON text in their claims and are deserialized here. A missing
 * claim, or an identity that is not a ClaimsIdentity, gives null fields rather than an error.
 */
using Aldabex.PollStudio.Models;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Security.Claims;
using System.Security.Principal;
using System.Web.Http;

namespace Aldabex.PollStudio.Helpers
{
	// reads the claims that JwtTokenProvider writes
	public static class PrincipalExtensions
	{
		private static string Claim(IPrincipal user, string type)
		{
			var identity = user.Identity as ClaimsIdentity;
			var claim = identity == null ? null : identity.FindFirst(type);
			return claim == null ? null : claim.Value;
		}

		public static string GetId(this IPrincipal user) => Claim(user, "Id");

		public static AuthUser ToAuthUser(this IPrincipal user)
		{
			var role = Claim(user, "Role");
			var surveys = Claim(user, "Surveys");
			return new AuthUser()
			{
				Id = Claim(user, "Id"),
				Name = Claim(user, "Name"),
				UserName = Claim(user, "UserName"),
				Email = Claim(user, "Email"),
				Role = role == null ? null : JsonConvert.DeserializeObject<AuthRole>(role),
				Surveys = surveys == null ? null : JsonConvert.DeserializeObject<List<string>>(surveys)
			};
		}

		public static bool IsAdmin(this AuthUser user) => user.Role != null && user.Role.Name == "Admin";

		public static void CheckAdmin(this IPrincipal user)
		{
			// Unauthenticated callers are refused before any claims are read; both cases answer
			// 403 with the text Admin only, not 401.
			if (!user.Identity.IsAuthenticated || !user.ToAuthUser().IsAdmin())
				throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.Forbidden) { Content = new StringContent("Admin only") });
		}
	}
}
