/*
 * Client of the billing service's retention calls: fetching the uninstall offer and accepting it.
 */
using System;

using Newtonsoft.Json;

namespace Beltelio.Core
{
    /// <summary>
    /// Both calls go through one ApiHttp built from the given base address, device id, tag and
    /// timeout, so they share headers and timeout.
    /// </summary>
    public sealed class BillingApi
    {
        private readonly ApiHttp _http;

        public BillingApi(string baseUrl, string deviceId, string appTag, int timeoutMs)
        {
            _http = new ApiHttp(baseUrl, deviceId, appTag, timeoutMs);
        }

        // Null on any failure, an unreadable answer included.
        public RetentionOffer GetRetentionOffer(string token, string build, string version)
        {
            // Build and version are escaped with Uri.EscapeDataString, so a version "1.4 beta"
            // goes out as "1.4%20beta".
            string body = _http.Send("GET", "/retention/offer?build=" + Uri.EscapeDataString(build) +
                "&version=" + Uri.EscapeDataString(version), token, null);
            if (body == null) return null;
            // Other exceptions can't reach here, because Send already turned any transport failure
            // into null.
            try { return JsonConvert.DeserializeObject<RetentionOffer>(body); }
            catch (JsonException) { return null; }
        }

        public bool AcceptRetentionOffer(string token, string campaignId, string periodId)
        {
            // Sends, for example, {"campaign_id":"spring","period_id":"m3"}; true means a 2xx
            // answer, and its body is not read.
            return _http.Send("POST", "/retention/accept", token,
                JsonConvert.SerializeObject(new { campaign_id = campaignId, period_id = periodId })) != null;
        }
    }
}
