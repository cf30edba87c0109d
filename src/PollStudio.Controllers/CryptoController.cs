/*
 * Exposes two endpoints under the crypto prefix that each create a new Cryptography instance and
 * return its Encrypt or Decrypt result for the given string in a 200 response.
 */
using Aldabex.Helpers;
using System.Web;
using System.Web.Http;

namespace Aldabex.PollStudio.Controllers
{
    [RoutePrefix("crypto")]
    public class CryptoController : ApiController
    {

        [Route("encrypt")]
        [HttpGet]
        public IHttpActionResult Encrypt(string plainText)
        {
            Cryptography c = new Cryptography();
            string encryptedText = c.Encrypt(plainText);
            return Ok(encryptedText);
        }

        /// <summary>
        /// Decrypt is bound to POST while encrypt uses GET, but both take a simple string that Web
        /// API binds from the query string by default.
        /// </summary>
        [Route("decrypt")]
        [HttpPost]
        public IHttpActionResult Decrypt(string encryptedText)
        {
            Cryptography c = new Cryptography();
            string plainText = c.Decrypt(encryptedText);
            return Ok(plainText);
        }
    }

}
