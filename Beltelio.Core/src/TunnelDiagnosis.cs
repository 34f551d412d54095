/*
 * One user-facing verdict on the whole-computer tunnel mode: the reason, whether the mode is ready,
 * the Russian texts, the fix the main button offers with its link, and the secondary texts a
 * diagnosis screen may show beside the main action. Every value is kept as given.
 */
namespace Beltelio.Core
{
    public sealed class TunnelDiagnosis
    {
        public readonly TunnelBlockReason Reason;
        public readonly bool Ready;
        public readonly string Headline;
        public readonly string Explanation;
        public readonly string Action;
        public readonly TunnelFixKind Fix;
        public readonly string Link;
        public readonly string Short;
        public readonly string SecondaryAction;
        public readonly string SecondaryLink;
        public readonly string SupportHint;
        public readonly string Details;

        public TunnelDiagnosis(TunnelBlockReason reason, bool ready, string headline, string explanation,
            string action, TunnelFixKind fix, string link, string shortText, string secondaryAction,
            string secondaryLink, string supportHint, string details)
        {
            Reason = reason;
            Ready = ready;
            Headline = headline;
            Explanation = explanation;
            Action = action;
            Fix = fix;
            Link = link;
            Short = shortText;
            SecondaryAction = secondaryAction;
            SecondaryLink = secondaryLink;
            SupportHint = supportHint;
            Details = details;
        }
    }
}
