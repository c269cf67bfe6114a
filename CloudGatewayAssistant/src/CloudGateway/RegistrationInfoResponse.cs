/*
 * Data holder for a customer's name, signing authorities and contact mail address.
 */
namespace Cloud_Gateway_Assistant.CloudGateway
{
    public class RegistrationInfoResponse
    {
        public string CustomerName { get; set; }
        public string CustomerSigningAuthorities { get; set; }
        public string CustomerContactMail { get; set; }
    }
}
