/*
 * Issues and reads session tokens. GenerateToken builds a token from login data and a session
 * Guid, with one overload also taking a serviceAccessType. RegenerateToken reports failure through
 * exceptionStr.
 */
using BaseServices.Models;
using System;

namespace BaseServices.Repository.Contract {
    public interface ISPPCTokenService {
        string GenerateToken(LoginInfo loginInfo, Guid sessionId);
		string GenerateToken(UserServiceLogin loginInfo, Guid sessionId);
		string GenerateToken(UserServiceLogin loginInfo, Guid sessionId, int serviceAccessType);
        string RegenerateToken(string token, out string exceptionStr);
        UserServiceLogin GetUserServiceLoginFromToken(string token);
    }
}
