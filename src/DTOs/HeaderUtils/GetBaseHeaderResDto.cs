/*
 * Holds optional request-context values: device, platform, user agent, channel type, entry key,
 * origin, and client and business ids. CorrelationId is the only property that cannot be null.
 */
using RalneRex.Src.Enums;

namespace RalneRex.Src.DTOs.HeaderUtils
{
    public class GetBaseHeaderResDto
    {
        public string? DeviceName { get; set; }
        public string? Platform { get; set; }
        public string? UserAgent { get; set; }
        public _ChannelType? channelTypeId { get; set; }
        public string? DataEntryKey { get; set; }
        public string? Origin { get; set; }
        public Guid? ClientId { get; set; }
        public Guid? BusinessId { get; set; }
        public Guid? SecondaryBusinessId { get; set; }
        public Guid CorrelationId { get; set; }
    }
}
