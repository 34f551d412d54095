/*
 * The billing service's answer to a retention offer request: whether an offer is available, the
 * reason when it is not, and the offer's campaign, title and periods.
 */
using System.Collections.Generic;

using Newtonsoft.Json;

namespace Beltelio.Core
{
    public sealed class RetentionOffer
    {
        [JsonProperty("available")] public bool Available;
        [JsonProperty("reason")] public string Reason;
        [JsonProperty("offer")] public RetentionCampaign Offer;
    }

    public sealed class RetentionCampaign
    {
        [JsonProperty("campaign_id")] public string CampaignId;
        [JsonProperty("title")] public string Title;
        [JsonProperty("periods")] public List<RetentionPeriod> Periods = new List<RetentionPeriod>();
    }

    public sealed class RetentionPeriod
    {
        [JsonProperty("id")] public string Id;
        [JsonProperty("title")] public string Title;
    }
}
