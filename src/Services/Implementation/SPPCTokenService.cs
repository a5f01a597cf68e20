/*
 * Creates HMAC-SHA256 session tokens from the Jwt configuration section and reads them back. Every
 * token goes through _CreateToken, which uses the Issuer value as the audience too and sets a
 * lifetime of Jwt:LifetimeMinutes (60 when unset). Both reading methods go through _ReadClaims,
 * which checks the signature, issuer and audience but not expiry. These settings must match the
 * bearer validation at startup, or the tokens issued here are refused.
 */
using System.Security.Claims;
using System.Text;
using BaseServices.Models;
using BaseServices.Repository.Contract;
using Microsoft.Extensions.Configuration;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;

namespace BaseServices.Services.Implementation
{
    /// <summary>
    /// Issues and reads the JWTs of the sessions, signed with the key of the Jwt settings. The
    /// user id goes under both claim names the controllers read.
    /// </summary>
    public class SPPCTokenService : ISPPCTokenService
    {
        private readonly IConfigurationSection _jwt;
        /// <summary>
        /// Claim types stay as written in both directions, so "LanlafenUserId" and short registered
        /// names such as "exp" come back unchanged, which the claim filters below rely on.
        /// </summary>
        private readonly JsonWebTokenHandler _handler = new JsonWebTokenHandler { MapInboundClaims = false };

        public SPPCTokenService(IConfiguration configuration)
        {
            _jwt = configuration.GetSection("Jwt");
        }

        /// <summary>
        /// The key is built anew from Jwt:Key on each use, as the UTF-8 bytes of the configured
        /// string.
        /// </summary>
        private SymmetricSecurityKey Key => new SymmetricSecurityKey(Encoding.UTF8.GetBytes(_jwt["Key"]));

        private string _CreateToken(IEnumerable<Claim> claims)
        {
            return _handler.CreateToken(new SecurityTokenDescriptor
            {
                Subject = new ClaimsIdentity(claims),
                Issuer = _jwt["Issuer"],
                Audience = _jwt["Issuer"],
                Expires = DateTime.UtcNow.AddMinutes(_jwt.GetValue("LifetimeMinutes", 60)),
                SigningCredentials = new SigningCredentials(Key, SecurityAlgorithms.HmacSha256)
            });
        }

        private static IEnumerable<Claim> _UserClaims(int userId, Guid sessionId, int serviceAccessType) => new[]
        {
            new Claim("LanlafenUserId", userId.ToString()),
            new Claim("TadbirUserId", userId.ToString()),
            new Claim("SessionId", sessionId.ToString()),
            new Claim("ServiceAccessType", serviceAccessType.ToString())
        };

        /// <summary>
        /// A LoginInfo session always carries ServiceAccessType 0.
        /// </summary>
        public string GenerateToken(LoginInfo loginInfo, Guid sessionId) =>
            _CreateToken(_UserClaims(loginInfo.UserId, sessionId, 0));

        public string GenerateToken(UserServiceLogin loginInfo, Guid sessionId) =>
            GenerateToken(loginInfo, sessionId, loginInfo.ServiceAccess);

        public string GenerateToken(UserServiceLogin loginInfo, Guid sessionId, int serviceAccessType) =>
            _CreateToken(_UserClaims(loginInfo.ugId, sessionId, serviceAccessType));

        /// <summary>
        /// Reads a token that this service signed, expired or not, and issues it again with a new
        /// lifetime; null, with the reason, when the token is not ours.
        /// </summary>
        public string RegenerateToken(string token, out string exceptionStr)
        {
            var claims = _ReadClaims(token, out exceptionStr);
            if (claims == null) return null;
            // The old time, issuer and audience claims are dropped, so the new token holds only
            // the values the descriptor sets for it.
            return _CreateToken(claims.Where(c => c.Type != "exp" && c.Type != "iat" && c.Type != "nbf" && c.Type != "iss" && c.Type != "aud"));
        }

        public UserServiceLogin GetUserServiceLoginFromToken(string token)
        {
            var claims = _ReadClaims(token, out _);
            var userId = claims?.FirstOrDefault(c => c.Type == "LanlafenUserId")?.Value;
            // A token that fails validation or lacks the claim gives null rather than an
            // exception.
            return userId == null ? null : new UserServiceLogin { ugId = int.Parse(userId) };
        }

        private List<Claim> _ReadClaims(string token, out string exceptionStr)
        {
            exceptionStr = "";
            // Lifetime is not checked, so an expired token can still be read and renewed.
            var result = _handler.ValidateTokenAsync(token, new TokenValidationParameters
            {
                ValidIssuer = _jwt["Issuer"],
                ValidAudience = _jwt["Issuer"],
                IssuerSigningKey = Key,
                ValidateLifetime = false
            }).GetAwaiter().GetResult();
            if (!result.IsValid)
            {
                exceptionStr = result.Exception?.Message;
                return null;
            }
            return result.ClaimsIdentity.Claims.ToList();
        }
    }
}
