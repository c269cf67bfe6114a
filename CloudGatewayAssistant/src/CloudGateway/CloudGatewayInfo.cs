/*
 * Calls the gateway's setup endpoints through the inherited MakeRequestAsync and turns the JSON
 * bodies into typed results with Newtonsoft.Json, logging problems through the inherited logger.
 * None of the public methods lets an exception escape. Each catches everything and returns a
 * fallback instead: null for registration info, an empty list for connected partners, and a
 * one-entry list describing the problem for the functionality test. Callers therefore tell failure
 * from data only by these fallback values.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Security.Principal;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Cloud_Gateway_Assistant.CloudGateway;

public class CloudGatewayDATEVconnectRestartRequestResponse
{
    public int HttpCode { get; set; }
    public bool restart { get; set; }
}

public class CloudGatewayInfo : CloudGatewayManager
{
    /// <summary>
    /// Returns null when the response is missing, has a non-success status, or anything throws; on
    /// the status path the body is read with a blocking .Result only so it can be logged.
    /// </summary>
    public async Task<RegistrationInfoResponse> GetRegistrationInfoAsync()
    {
        try
        {
            var response = await MakeRequestAsync(HttpMethod.Get, "/v3/setup/registrationInfo", null);
            if (response == null || !response.IsSuccessStatusCode)
            {
                logger.WriteToFile($"Invalid HTTP Status Code on Get Registration Async: {response?.StatusCode}");
                logger.WriteToFile($"Registration Info Response: {response?.Content.ReadAsStringAsync().Result}");
                return null;
            }

            // A body consisting of the JSON literal null also deserializes to null here.
            return JsonConvert.DeserializeObject<RegistrationInfoResponse>(await response.Content.ReadAsStringAsync());
        }
        catch (Exception ex)
        {
            logger.WriteToFile("Fehler bei GetRegistrationInfoAsync: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Every failure yields a new empty list, whether there is no response, an error status, an
    /// undeserializable body or an exception. Callers can iterate without null checks, and only the
    /// log shows which case occurred.
    /// </summary>
    public async Task<List<ConnectedSoftwarePartner>> GetConnectedSoftwarepartnersAsync()
    {
        try
        {
            logger.WriteToFile("API-Request: /v3/setup/connectedSoftwarepartners wird ausgeführt...");

            var response = await MakeRequestAsync(HttpMethod.Get, "/v3/setup/connectedSoftwarepartners", null);

            if (response == null)
            {
                logger.WriteToFile("API-Request fehlgeschlagen: Response ist null.");
                return new List<ConnectedSoftwarePartner>();
            }

            if (!response.IsSuccessStatusCode)
            {
                logger.WriteToFile($"API-Fehler: {response.StatusCode} - {response.ReasonPhrase}");
                return new List<ConnectedSoftwarePartner>();
            }

            var softwarepartners =
                JsonConvert.DeserializeObject<List<ConnectedSoftwarePartner>>(
                    await response.Content.ReadAsStringAsync());

            // Reached when the body is the JSON literal null; malformed JSON throws instead and
            // ends in the catch below.
            if (softwarepartners == null)
            {
                logger.WriteToFile("API-Response konnte nicht deserialisiert werden.");
                return new List<ConnectedSoftwarePartner>();
            }

            logger.WriteToFile($"API-Request erfolgreich: {softwarepartners.Count} Softwarepartner geladen.");
            return softwarepartners;
        }
        catch (Exception ex)
        {
            logger.WriteToFile("Fehler bei GetConnectedSoftwarepartnersAsync: " + ex.Message);
            return new List<ConnectedSoftwarePartner>();
        }
    }


    public async Task<List<FunctionalityTestResponse>> GetFunctionalityTestAsync()
    {
        try
        {
            var response = await MakeRequestAsync(HttpMethod.Get, "/v3/setup/functionalityTest", null);

            if (response == null)
                return CreateCommunicationError();

            // Prüfe auf HTTP 412
            if (response.StatusCode == System.Net.HttpStatusCode.PreconditionFailed)
                return
                [
                    new FunctionalityTestResponse
                    {
                        // HTTP 412 is handled before the generic success check and mapped to an
                        // informational entry telling the user to finish setup, so it is shown
                        // like a test result rather than as a communication error.
                        Title = "Einrichtung nicht abgeschlossen",
                        Description =
                            "Einrichtung nicht erfolgt. Bitte starte die Einrichtung, um einen Funktionstest durchzuführen.",
                        KnowledgeBaseLinks = new List<string>()
                    }
                ];

            if (!response.IsSuccessStatusCode)
                return CreateCommunicationError();

            var content = await response.Content.ReadAsStringAsync();
            var result = JsonConvert.DeserializeObject<List<FunctionalityTestResponse>>(content);

            // A body of null becomes the communication error, while an empty array stays an empty
            // list and is returned as is.
            return result ?? CreateCommunicationError();
        }
        catch (Exception ex)
        {
            logger.WriteToFile("Fehler bei GetFunctionalityTestAsync: " + ex.Message);
            return CreateCommunicationError();
        }
    }

    /// <summary>
    /// Builds a fresh single-entry list on each call, so callers may change the result without
    /// affecting later calls.
    /// </summary>
    private static List<FunctionalityTestResponse> CreateCommunicationError()
    {
        return
        [
            new FunctionalityTestResponse
            {
                Title = "Kommunikationsfehler",
                Description =
                    "Die Kommunikation mit dem Cloud Gateway konnte nicht hergestellt werden. Bitte überprüfe deine Internetverbindung oder kontaktiere den Support unter support@pelvelio.io.",
                KnowledgeBaseLinks = new List<string>()
            }
        ];
    }
}
