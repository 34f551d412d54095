/*
 * Client of the sign-in service's call that sets the account's e-mail address.
 */
using Newtonsoft.Json;

namespace Beltelio.Core
{
    public sealed class AuthApi
    {
        private readonly ApiHttp _http;

        public AuthApi(string baseUrl, string deviceId, string appTag, int timeoutMs)
        {
            _http = new ApiHttp(baseUrl, deviceId, appTag, timeoutMs);
        }

        public bool SetEmail(string token, string email)
        {
            return _http.Send("POST", "/auth/email", token, JsonConvert.SerializeObject(new { email = email })) != null;
        }
    }
}
