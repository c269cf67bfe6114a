/*
 * Plain data holder for one directory user, filled by UserService from a UserPrincipal; Groups
 * holds memberOf distinguished names, or stays empty for accounts treated as local.
 */
using System.Collections.Generic;

namespace Cloud_Gateway_Assistant.ActiveDirectory
{
    /// <summary>
    /// Repräsentiert einen Benutzer in Active Directory
    /// </summary>
    internal class ADUser
    {
        public string DisplayName { get; set; }
        public string Name { get; set; }
        public string Vorname { get; set; }
        public string Username { get; set; }
        public string Email { get; set; }
        public List<string> Groups { get; set; }
        public string Sid { get; set; }
    }
}
