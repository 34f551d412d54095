/*
 * Plain data for one service notice, with nullable creation and access-end times plus trial and
 * autorenew flags.
 */
using System;

namespace Beltelio.Core
{
    public sealed class ServiceNotice
    {
        public string Id;
        public ServiceNoticeKind Kind;
        public string Category;
        public DateTime? CreatedAtUtc;
        public DateTime? AccessUntilUtc;
        public bool Trial;
        public bool Autorenew;
    }
}
