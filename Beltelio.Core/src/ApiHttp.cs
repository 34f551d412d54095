/*
 * The small HTTP helper the billing, sign-in and telemetry clients share: one request to the
 * service with the client's headers and timeout, giving the response body or null on any failure.
 */
using System;
using System.IO;
using System.Net;
using System.Text;

namespace Beltelio.Core
{
    internal sealed class ApiHttp
    {
        private readonly string _baseUrl;
        private readonly string _deviceId;
        private readonly string _appTag;
        private readonly int _timeoutMs;

        internal ApiHttp(string baseUrl, string deviceId, string appTag, int timeoutMs)
        {
            _baseUrl = (baseUrl ?? String.Empty).TrimEnd('/');
            _deviceId = deviceId ?? String.Empty;
            _appTag = appTag;
            _timeoutMs = timeoutMs;
        }

        // jsonBody null sends no body. A status outside 2xx counts as a failure.
        internal string Send(string method, string pathAndQuery, string token, string jsonBody)
        {
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(_baseUrl + pathAndQuery);
                request.Method = method;
                request.Timeout = _timeoutMs;
                request.ReadWriteTimeout = _timeoutMs;
                request.UserAgent = _appTag;
                request.Headers["X-Device-Id"] = _deviceId;
                if (!String.IsNullOrEmpty(token))
                    request.Headers[HttpRequestHeader.Authorization] = "Bearer " + token;
                if (jsonBody != null)
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(jsonBody);
                    request.ContentType = "application/json";
                    request.ContentLength = bytes.Length;
                    using (Stream stream = request.GetRequestStream())
                        stream.Write(bytes, 0, bytes.Length);
                }
                using (WebResponse response = request.GetResponse())
                using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                    return reader.ReadToEnd();
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
