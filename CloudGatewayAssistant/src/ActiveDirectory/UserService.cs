/*
 * Wraps a domain PrincipalContext to look up, create and update users, add them to groups, read
 * SIDs and generate random passwords. Each name-based lookup goes through FindUserPrincipal, which
 * tries the name as UPN first and then as sAMAccountName; callers dispose the principal it
 * returns. GetADUserFromPrincipal turns a principal into an ADUser and adds group memberships
 * through a separate LDAP search. Lookup failures are logged and become null or false, while
 * Create and UpdatePassword let write errors reach the caller.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.Security.Cryptography;

namespace Cloud_Gateway_Assistant.ActiveDirectory
{
    /// <summary>
    /// Stellt verschiedene Funktionen zum Lesen/Verwalten von AD-Benutzern im Active Directory zur Verfügung.
    /// </summary>
    internal class UserService
    {
        /// <summary>
        /// Bound to the logon domain in the constructor and shared by every lookup, by group edits
        /// and by accounts created in Create.
        /// </summary>
        private readonly PrincipalContext _context;
        private readonly Logger _logger = new Logger();

        public UserService()
        {
            _logger.WriteToFile("UserService initialisiert.");
            // Environment.UserDomainName is the domain of the account running the process, so all
            // principal lookups run against that domain.
            _context = new PrincipalContext(ContextType.Domain, Environment.UserDomainName);
            _logger.WriteToFile($"PrincipalContext erstellt für Domain: {Environment.UserDomainName}");
        }
        
        /// <summary>
        /// Gibt den aktuell angemeldeten Benutzer zurück.
        /// </summary>
        public ADUser GetCurrentlyLoggedInUser()
        {
            _logger.WriteToFile("Starte Abruf des aktuell angemeldeten Benutzers...");

            try
            {
                // Current is the identity the process runs under; it is disposed once
                // GetADUserFromPrincipal has copied its plain values into the ADUser.
                using var currentUser = UserPrincipal.Current;
                var user = GetADUserFromPrincipal(currentUser);
                _logger.WriteToFile($"Erfolgreich abgerufen: {user?.DisplayName} ({user?.Username})");
                return user;
            }
            catch (Exception ex)
            {
                // Any directory error, such as a machine without domain access, is logged and
                // reported as null instead of being thrown.
                _logger.WriteToFile($"FEHLER: Konnte aktuell angemeldeten Benutzer nicht abrufen – {ex.Message}");
                return null;
            }
        }
        /// <summary>
        /// Returns an undisposed principal that the caller owns, or null when neither lookup
        /// matches or the directory throws.
        /// </summary>
        private UserPrincipal? FindUserPrincipal(string username)
        {
            _logger.WriteToFile($"Starte Benutzersuche für: {username}");

            try
            {
                // Versuche zuerst den direkten Lookup mit UserPrincipalName (UPN)
                var user = UserPrincipal.FindByIdentity(_context, IdentityType.UserPrincipalName, username);
                if (user != null)
                {
                    _logger.WriteToFile($"Benutzer gefunden über UPN: {user.DisplayName} ({user.UserPrincipalName})");
                    return user;
                }

                // Falls nicht gefunden, versuche sAMAccountName
                string samAccountName = username.Split('@')[0];
                user = UserPrincipal.FindByIdentity(_context, IdentityType.SamAccountName, samAccountName);
                if (user != null)
                {
                    _logger.WriteToFile($"Benutzer gefunden über SamAccountName: {user.DisplayName} ({user.SamAccountName})");
                    return user;
                }

                _logger.WriteToFile($"Benutzer {username} nicht gefunden.");
                return null;
            }
            catch (Exception ex)
            {
                _logger.WriteToFile($"FEHLER: Fehler bei der Benutzersuche ({username}) – {ex.Message}");
                return null;
            }
        }
        
        /// <summary>
        /// Null when the user is not found; the principal is disposed right after its values are
        /// copied.
        /// </summary>
        public ADUser FindOneByName(string username)
        {
            using var user = FindUserPrincipal(username);
            return user != null ? GetADUserFromPrincipal(user) : null;
        }

        public bool Create(string name, string description, string password)
        {
            _logger.WriteToFile($"Starte Erstellung eines neuen Benutzers: {name}");

            // The existence check covers both the UPN and the sAMAccountName form, so a clash on
            // either one returns false without writing.
            using var existingUser = FindUserPrincipal(name);
            if (existingUser != null)
            {
                _logger.WriteToFile($"FEHLER: Benutzer {name} existiert bereits.");
                return false;
            }

            using var newUser = new UserPrincipal(_context);
            string upn = name; // Der volle Name inklusive Domäne wird als UPN verwendet
            string samAccountName = name.Split('@')[0]; // Falls nötig, nur der Teil vor dem @

            newUser.SamAccountName = samAccountName;
            newUser.UserPrincipalName = upn;
            newUser.DisplayName = samAccountName;
            newUser.Description = description;
            // The password is set before Save so the account is enabled with it in one write;
            // password policy or permission errors from SetPassword or Save are not caught here.
            newUser.SetPassword(password);
            newUser.PasswordNeverExpires = true;
            newUser.Enabled = true;
            newUser.Save();

            _logger.WriteToFile($"Benutzer {name} erfolgreich erstellt.");
            return true;
        }

        /// <summary>
        /// Returns false only when the user cannot be found; errors from SetPassword or Save
        /// propagate to the caller.
        /// </summary>
        public bool UpdatePassword(string username, string newPassword)
        {
            _logger.WriteToFile($"Versuche, Passwort für {username} zu aktualisieren...");

            using var user = FindUserPrincipal(username);
            if (user == null)
            {
                _logger.WriteToFile($"Benutzer {username} nicht gefunden.");
                return false;
            }

            user.SetPassword(newPassword);
            user.Save();
            _logger.WriteToFile($"Passwort für {username} erfolgreich aktualisiert.");
            return true;
        }

        public bool AddUserToGroupByName(string username, string groupName)
        {
            _logger.WriteToFile($"Füge Benutzer {username} zur Gruppe {groupName} hinzu...");

            try
            {
                // The group is resolved by sAMAccountName only, while the user may be given as UPN
                // or sAMAccountName.
                using var group =
                    GroupPrincipal.FindByIdentity(_context, IdentityType.SamAccountName, groupName);
                using var user = FindUserPrincipal(username);

                if (group == null || user == null)
                {
                    _logger.WriteToFile($"FEHLER: Gruppe oder Benutzer nicht gefunden ({username} → {groupName})");
                    return false;
                }

                // Membership is edited through the raw DirectoryEntry, writing the user's
                // distinguished name into the group's member attribute.
                var groupEntry = group.GetUnderlyingObject() as DirectoryEntry;
                var userEntry = user.GetUnderlyingObject() as DirectoryEntry;

                if (groupEntry == null || userEntry == null)
                {
                    _logger.WriteToFile("FEHLER: Konnte DirectoryEntry für Gruppe oder Benutzer nicht abrufen.");
                    return false;
                }

                string userDn = userEntry.Properties["distinguishedName"].Value.ToString();

                // The check avoids adding the same DN twice; an existing membership still counts
                // as success and returns true.
                if (!groupEntry.Properties["member"].Contains(userDn))
                {
                    groupEntry.Properties["member"].Add(userDn);
                    groupEntry.CommitChanges();
                    _logger.WriteToFile($"Benutzer {username} erfolgreich zur Gruppe {groupName} hinzugefügt.");
                }
                else
                {
                    _logger.WriteToFile($"Benutzer {username} ist bereits Mitglied in Gruppe {groupName}.");
                }

                return true;
            }
            catch (Exception ex)
            {
                _logger.WriteToFile($"FEHLER: Fehler beim Hinzufügen von {username} zur Gruppe {groupName} – {ex.Message}");
                return false;
            }
        }
        
        
        /// <summary>
        /// Accounts whose UPN is missing or contains no dot are returned without groups; all others
        /// get their memberOf values from an LDAP search.
        /// </summary>
        private ADUser GetADUserFromPrincipal(UserPrincipal user)
        {
            if (user == null)
            {
                _logger.WriteToFile("FEHLER: UserPrincipal ist NULL!");
                return null;
            }

            // Falls es ein lokales Konto ist, alternative Methode für Gruppenabruf
            if (user.UserPrincipalName == null || !user.UserPrincipalName.Contains("."))
            {
                _logger.WriteToFile($"WARNUNG: Benutzer {user.SamAccountName} scheint ein lokales Konto zu sein. Gruppenabruf wird übersprungen.");

                // Same mapping as the final return, but with an empty group list; Sid falls back
                // to an empty string.
                return new ADUser
                {
                    DisplayName = user.DisplayName,
                    Name = user.Surname,
                    Vorname = user.GivenName,
                    Username = user.SamAccountName,
                    Email = user.EmailAddress,
                    Groups = new List<string>(), // Keine Gruppen verfügbar
                    Sid = user.Sid?.Value ?? string.Empty
                };
            }

            var groups = new List<string>();
            _logger.WriteToFile($"Starte Gruppenabruf für Benutzer: {user.SamAccountName}");

            try
            {
                _logger.WriteToFile($"Versuche Gruppenabruf über DirectorySearcher für {user.SamAccountName}...");

                // The search root is the bare domain name from Environment, so the LDAP server is
                // found from that name.
                using (var searchRoot = new DirectoryEntry($"LDAP://{Environment.UserDomainName}"))
                using (var searcher = new DirectorySearcher(searchRoot))
                {
                    // The account name is escaped so characters like '*' or '(' cannot change the
                    // filter's meaning.
                    searcher.Filter = $"(&(objectClass=user)(sAMAccountName={EscapeLdapFilterValue(user.SamAccountName)}))";
                    searcher.PropertiesToLoad.Add("memberOf");

                    var result = searcher.FindOne();
                    if (result != null && result.Properties["memberOf"] != null)
                    {
                        foreach (var groupDN in result.Properties["memberOf"])
                        {
                            // memberOf values are distinguished names such as
                            // "CN=Group,OU=Unit,DC=corp,DC=local", not short group names.
                            groups.Add(groupDN.ToString());
                        }

                        _logger.WriteToFile($"DirectorySearcher erfolgreich - {groups.Count} Gruppen gefunden.");
                    }
                    else
                    {
                        _logger.WriteToFile($"WARNUNG: Keine Gruppen gefunden für {user.SamAccountName} mit DirectorySearcher.");
                    }
                }
            }
            catch (Exception ex)
            {
                // A failed search is only logged; the ADUser is still returned with whatever
                // groups were collected, usually none.
                _logger.WriteToFile($"FEHLER: DirectorySearcher fehlgeschlagen für {user.SamAccountName} – {ex.Message}");
                _logger.WriteToFile($"STACKTRACE: {ex.StackTrace}");
            }

            if (groups.Count == 0)
            {
                _logger.WriteToFile($"KEINE Gruppeninformationen abrufbar für Benutzer: {user.SamAccountName}");
            }

            _logger.WriteToFile($"Benutzer {user.SamAccountName} gehört zu {groups.Count} Gruppen.");

            return new ADUser
            {
                DisplayName = user.DisplayName,
                Name = user.Surname,
                Vorname = user.GivenName,
                Username = user.SamAccountName,
                Email = user.EmailAddress,
                Groups = groups,
                Sid = user.Sid?.Value ?? string.Empty
            };
        }

        /// <summary>
        /// Maskiert Sonderzeichen für die Verwendung in einem LDAP-Filter.
        /// </summary>
        private static string EscapeLdapFilterValue(string? value)
        {
            // Null becomes an empty string and an empty string is returned unchanged.
            if (string.IsNullOrEmpty(value))
                return value ?? string.Empty;

            // The backslash is replaced first so the backslashes added by the later replacements
            // are not escaped again, e.g. "a*b" becomes "a\2ab".
            return value.Replace("\\", "\\5c")
                .Replace("*", "\\2a")
                .Replace("(", "\\28")
                .Replace(")", "\\29")
                .Replace("\0", "\\00");
        }
        
        /// <summary>
        /// Gibt die SID des Benutzers als String zurück, oder null.
        /// </summary>
        public string? GetUserSid(string username)
        {
            // Returns null when the user is not found, has no SID, or the lookup throws.
            try
            {
                using var user = FindUserPrincipal(username);
                if (user != null && user.Sid != null)
                {
                    return user.Sid.Value; // z.B. "S-1-5-21-1234567890-111111111-222222222-1003"
                }
            }
            catch (Exception ex)
            {
                _logger.WriteToFile($"FEHLER: Fehler beim Abrufen der SID für {username} – {ex.Message}");
            }
            return null;
        }
        
        /// <summary>
        /// Generiert ein neues, zufälliges Passwort.
        /// </summary>
        public string GenerateNewPassword()
        {
            // The 66 allowed characters are letters, digits and the four symbols "!.-%"; the
            // result is always 20 characters long.
            const string allowedChars = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789!.-%";
            var chars = new char[20];

            for (int i = 0; i < 20; i++)
            {
                // RandomNumberGenerator.GetInt32 gives a uniform index from a cryptographic
                // source.
                chars[i] = allowedChars[RandomNumberGenerator.GetInt32(allowedChars.Length)];
            }

            // Guarantees at least one of the four symbols; the symbol overwrites one random
            // position, so the length stays 20 but no letter or digit class is guaranteed.
            if (!chars.Any(c => "!.-%".Contains(c)))
            {
                int replaceIndex = RandomNumberGenerator.GetInt32(20);
                chars[replaceIndex] = "!.-%"[RandomNumberGenerator.GetInt32("!.-%".Length)];
            }

            return new string(chars);
        }
    }
}
