/*
 * Issues signed JWT access tokens and keeps a stored refresh-token record for each user.
 * GenerateAccessToken reads the issuer, audience, secret and a validity in minutes from
 * appSettings. CreateClaims builds the claims, reuses or replaces the user's stored refresh token,
 * and embeds its id. The base64 secret becomes an HMAC-SHA256 key, the same key Startup validates
 * with.
 */
using Aldabex.PollStudio.DAL;
using Aldabex.PollStudio.Models;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;

namespace Aldabex.Config
{
    public class JwtTokenProvider
    {
        public string GenerateAccessToken(AuthUser user)
        {
            string issuer = ConfigurationManager.AppSettings["Issuer"];
            string audience = ConfigurationManager.AppSettings["Audience"];
            string audienceSecret = ConfigurationManager.AppSettings["AudienceSecret"];

            //read access token validity
            int validity = Convert.ToInt32(ConfigurationManager.AppSettings["TokenValidity"]);

            // Expiry is UtcNow plus TokenValidity minutes; for example, 30 gives half an hour. A
            // missing setting converts to 0, so the token expires at once. Building the claims
            // also writes the refresh-token record to storage.
            var token = new JwtSecurityToken(
                issuer,
                audience,
                claims: CreateClaims(user),
                expires: DateTime.UtcNow.AddMinutes(validity),
                signingCredentials: GetIdentitySigningCredentials(audienceSecret));

            return new JwtSecurityTokenHandler().WriteToken(token);
        }

        private IEnumerable<Claim> CreateClaims(AuthUser user)
        {
            // Role and Surveys are serialized to JSON so that nested objects fit into single
            // string claim values.
            var list = new List<Claim>
            {
                new Claim(ClaimTypes.NameIdentifier, user.Id.ToString()),
                new Claim(ClaimTypes.Name, user.UserName),
                new Claim("Id", user.Id),
                new Claim("Name", user.Name),
                new Claim("UserName", user.UserName),
                new Claim("Role", JsonConvert.SerializeObject(user.Role)),
                new Claim("Surveys", JsonConvert.SerializeObject(user.Surveys))
            };

            // Email is added only when present, because a Claim cannot take a null value.
            if (!string.IsNullOrEmpty(user.Email))
                list.Add(new Claim("Email", user.Email));

            AuthRefreshToken refreshToken = AuthRefreshTokenDAL.FindByUserId(user.Id);

            string audience = ConfigurationManager.AppSettings["Audience"];
            bool isNew = false;

            // A stored token is reused while it is unexpired. A missing or expired token is
            // replaced by a new record with a fresh GUID id in compact form.
            if (refreshToken == null || refreshToken.ExpiresOn < DateTime.UtcNow)
            {
                refreshToken = new AuthRefreshToken()
                {
                    Id = Guid.NewGuid().ToString("n"),
                    AudienceId = audience,
                    UserId = user.Id
                };
                isNew = true;
            }

            // Whether new or reused, the issue time is reset and the expiry is pushed one month
            // ahead, so each call extends the token's life.
            var now = DateTime.Now;
            refreshToken.IssuedOn = now;
            refreshToken.ExpiresOn = now.AddMonths(1);

            // A reused token is updated in place and keeps its id, while a new one is inserted.
            if (isNew)
                AuthRefreshTokenDAL.Insert(refreshToken);
            else
                AuthRefreshTokenDAL.Update(refreshToken);

            list.Add(new Claim("refresh_token", refreshToken.Id));
            return list;
        }

        public SigningCredentials GetIdentitySigningCredentials(string jwtSecret)
        {
            var key = GetSymmetricSecurityKey(jwtSecret);

            // Signs with HMAC-SHA256 using the symmetric key built from the secret.
            var credentials = new SigningCredentials(key, SecurityAlgorithms.HmacSha256Signature, SecurityAlgorithms.Sha256Digest);

            return credentials;
        }

        public SymmetricSecurityKey GetSymmetricSecurityKey(string jwtSecret)
        {
            // The secret must be valid base64; otherwise Convert.FromBase64String throws a
            // FormatException.
            var tokenByteArray = Convert.FromBase64String(jwtSecret);
            return new SymmetricSecurityKey(tokenByteArray);
        }
    }
}
