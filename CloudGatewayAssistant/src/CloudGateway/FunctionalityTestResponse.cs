using System.Collections.Generic;

namespace Cloud_Gateway_Assistant.CloudGateway
{
    // Datenmodell für das JSON-Objekt
    /// <summary>
    /// Title and description of one functionality test result, plus optional help links.
    /// </summary>
    public class FunctionalityTestResponse
    {
        public string Title { get; set; }
        public string Description { get; set; }
        public List<string> KnowledgeBaseLinks { get; set; }
    }
}
