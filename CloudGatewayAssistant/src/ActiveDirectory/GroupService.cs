using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;

namespace Cloud_Gateway_Assistant.ActiveDirectory
{
    /// <summary>
    /// Stellt verschiedene Funktionen zum Lesen von Gruppen im Activedirectory zur Verfügung
    /// </summary>
    internal class GroupService
    {
        // PrincipalContext ist der Einstiegspunkt für die Active-Directory-Verwaltung
        private readonly PrincipalContext _context;
        private readonly Logger _logger = new Logger();

        /// <summary>
        /// The domain context is bound to the machine's current domain.
        /// </summary>
        public GroupService()
        {
            // ContextType.Domain legt fest, daß wir in einem Domänensteuerungs-Kontext arbeiten
            _context = new PrincipalContext(ContextType.Domain);
        }
        /// <summary>
        /// Returns the sAMAccountName of every group in the domain. Groups without one are skipped.
        /// The list is unsorted and may be empty.
        /// </summary>
        public List<string> GetAllGroups()
        {
            var results = new List<string>();

            // Erstelle eine Gruppen-Suchvorlage (PrincipalSearcher) ohne Filter
            using (var searcher = new PrincipalSearcher(new GroupPrincipal(_context)))
            {
                // FindAll() liefert alle Gruppen der Domäne.
                foreach (var result in searcher.FindAll())
                {
                    // result ist ein Principal (GroupPrincipal) – per Cast prüfen
                    if (result is GroupPrincipal grp)
                    {
                        // Wir übernehmen den SamAccountName der Gruppe, z. B. "Administrators"
                        if (!string.IsNullOrEmpty(grp.SamAccountName))
                        {
                            results.Add(grp.SamAccountName);
                        }
                    }
                }
            }

            _logger.WriteToFile($"Found {results.Count} groups in Active Directory.");

            return results;
        }
    }
}
