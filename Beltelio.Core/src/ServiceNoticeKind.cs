/*
 * The kind of a service notice: a plain message, or one about paid access coming to an end.
 */
namespace Beltelio.Core
{
    public enum ServiceNoticeKind
    {
        Message,
        AccessEnding
    }
}
