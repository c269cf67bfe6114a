/*
 * Data object for one connected partner: display name, logo and infographic URLs, support contact
 * details and phone-support flag, plus an Id and timestamps for creation and last update.
 */
using System;

namespace Cloud_Gateway_Assistant.CloudGateway
{
    public class ConnectedSoftwarePartner
    {
        public string ClientName { get; set; }
        public string LogoUrl { get; set; }
        public string InfoGraphicsUrl { get; set; }
        public bool PhoneSupport { get; set; }
        public string PublicCustomerSupportEmail { get; set; }
        public string PublicCustomerSupportPhone { get; set; }
        public string PublicCustomerSupportLink { get; set; }
        public int Id { get; set; }
        public DateTime EntryCreated { get; set; }
        public DateTime EntryUpdated { get; set; }
    }
}
