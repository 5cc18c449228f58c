/*
 * OAuth contract: build the authorisation URL, get a refresh token from a code, read or revoke the
 * token, and raise OauthRefreshToken.
 */
using AccountancyBookingLibrary.Entities;
using System;
using System.Threading.Tasks;

namespace AccountancyBookingLibrary.Interfaces
{
    public interface IOAuthService
    {
        Task<CalvadorResult<string>> GetRefreshToken(string code);

        string GetAuthorisationUrl();

        string GetRefreshToken();

        Task<Result> RevokeToken();

        event EventHandler OauthRefreshToken;
    }
}
