// Stand-in for the hosting server's user manager: a user directory that the host fills.
using System;
using System.Collections.Generic;

namespace CALBEREL.Atlas.User
{
    /// <summary>Which parts of a user a query fills in.</summary>
    [Flags]
    public enum ATUserIncludeFlag
    {
        None = 0,
        /// <summary>DN and the lock flags.</summary>
        BasicInfo = 1,
        /// <summary>References to the user's lines (this directory keeps no lines).</summary>
        LineRef = 2
    }

    /// <summary>A copy of one user's data as a query returned it.</summary>
    public class ATUserSerial
    {
        public string DN { get; internal set; }

        /// <summary>Locked by an administrator.</summary>
        public bool Interlock { get; internal set; }

        /// <summary>Locked by the authentication (e.g. too many failed sign-ins).</summary>
        public bool AuthUserLocked { get; internal set; }
    }

    public interface IATUserManager
    {
        /// <summary>
        /// The user, or null if unknown and <paramref name="a_throwIfNotFound"/> is false.
        /// <paramref name="a_lineInclude"/> says what to fill in for the user's lines.
        /// </summary>
        ATUserSerial UserGet(ATGuid a_userGuid, ATUserIncludeFlag a_include, bool a_throwIfNotFound,
            ATUserIncludeFlag a_lineInclude = ATUserIncludeFlag.None);

        /// <summary>Whether the user exists; if so, also the owner (the user's branch) and the user's data.</summary>
        bool UserExists(ATGuid a_userGuid, out ATGuid a_ownerGuid, out ATUserSerial a_user, ATUserIncludeFlag a_include);

        /// <summary>The display name (<paramref name="a_displayName"/> true) or the DN (false).</summary>
        string UserGetName(ATGuid a_userGuid, bool a_throwIfNotFound, bool a_displayName);
    }

    /// <summary>
    /// In-memory user directory. The host adds its users and registers the directory with
    /// ATLoaderServices under ModuleIdAtlas / ObjectNameUserManager.
    /// </summary>
    public class ATUserDirectory : IATUserManager
    {
        private sealed class Entry
        {
            internal string Dn;
            internal string DisplayName;
            internal bool Interlock;
            internal bool AuthUserLocked;
            internal ATGuid Owner;
        }

        private readonly object m_lock = new object();
        private readonly Dictionary<ATGuid, Entry> m_users = new Dictionary<ATGuid, Entry>();

        #region host API

        /// <summary>
        /// Adds a user or replaces one with the same id. <paramref name="a_ownerGuid"/> is the user's
        /// branch (EmptyGuid if not given); <paramref name="a_displayName"/> defaults to the DN.
        /// </summary>
        public void AddUser(ATGuid a_userGuid, string a_dn, bool a_interlock = false, bool a_authUserLocked = false,
            ATGuid a_ownerGuid = null, string a_displayName = null)
        {
            if (a_userGuid is null) throw new ArgumentNullException(nameof(a_userGuid));
            if (string.IsNullOrWhiteSpace(a_dn)) throw new ArgumentException("A user needs a DN.", nameof(a_dn));

            var entry = new Entry
            {
                Dn = a_dn,
                DisplayName = string.IsNullOrWhiteSpace(a_displayName) ? a_dn : a_displayName,
                Interlock = a_interlock,
                AuthUserLocked = a_authUserLocked,
                Owner = a_ownerGuid ?? ATGuid.EmptyGuid()
            };
            lock (m_lock)
            {
                m_users[a_userGuid] = entry;
            }
        }

        #endregion

        #region IATUserManager

        public ATUserSerial UserGet(ATGuid a_userGuid, ATUserIncludeFlag a_include, bool a_throwIfNotFound,
            ATUserIncludeFlag a_lineInclude = ATUserIncludeFlag.None)
        {
            // a_lineInclude is accepted for the lines' parts; the directory keeps no lines.
            lock (m_lock)
            {
                if (TryFind(a_userGuid, out var entry))
                {
                    return ToSerial(entry, a_include);
                }
            }
            if (a_throwIfNotFound)
            {
                throw new KeyNotFoundException($"User '{a_userGuid}' not found.");
            }
            return null;
        }

        public bool UserExists(ATGuid a_userGuid, out ATGuid a_ownerGuid, out ATUserSerial a_user, ATUserIncludeFlag a_include)
        {
            lock (m_lock)
            {
                if (TryFind(a_userGuid, out var entry))
                {
                    a_ownerGuid = entry.Owner;
                    a_user = ToSerial(entry, a_include);
                    return true;
                }
            }
            a_ownerGuid = ATGuid.EmptyGuid();
            a_user = null;
            return false;
        }

        public string UserGetName(ATGuid a_userGuid, bool a_throwIfNotFound, bool a_displayName)
        {
            lock (m_lock)
            {
                if (TryFind(a_userGuid, out var entry))
                {
                    return a_displayName ? entry.DisplayName : entry.Dn;
                }
            }
            if (a_throwIfNotFound)
            {
                throw new KeyNotFoundException($"User '{a_userGuid}' not found.");
            }
            return null;
        }

        #endregion

        private bool TryFind(ATGuid a_userGuid, out Entry a_entry)
        {
            a_entry = null;
            return a_userGuid is not null && m_users.TryGetValue(a_userGuid, out a_entry);
        }

        // Only the requested parts are filled in.
        private static ATUserSerial ToSerial(Entry a_entry, ATUserIncludeFlag a_include)
        {
            var serial = new ATUserSerial();
            if ((a_include & ATUserIncludeFlag.BasicInfo) != 0)
            {
                serial.DN = a_entry.Dn;
                serial.Interlock = a_entry.Interlock;
                serial.AuthUserLocked = a_entry.AuthUserLocked;
            }
            return serial;
        }
    }
}
