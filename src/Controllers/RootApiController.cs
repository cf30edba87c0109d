/*
 * Base controller that captures the caller as an AuthUser once at construction, leaving _user null
 * for anonymous requests.
 */
using System.Web;
using System.Web.Http;
using Aldabex.PollStudio.Helpers;
using Aldabex.PollStudio.Models;
using Microsoft.Owin.Security;

namespace Aldabex.PollStudio.Controllers
{
    public class RootApiController : ApiController
    {
        protected AuthUser _user;
        public RootApiController()
        {
            _user = User.Identity.IsAuthenticated ? User.ToAuthUser() : null;
        }
    }
}
