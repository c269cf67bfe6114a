/*
 * Result of GetStatusAsync: a numeric code plus a display message.
 */
namespace Cloud_Gateway_Assistant.CloudGateway
{
    public class CloudGatewayStatusResponse
    {
        public int HttpCode { get; set; }
        public string StatusMessage { get; set; }
    }
}
