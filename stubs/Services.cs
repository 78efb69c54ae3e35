// Stand-in for small hosting-server services: sign-in identity (Security), the object loader (Loader),
// MIME detection (IO) and the server's resource strings (ResX).
using System;
using System.Collections.Concurrent;
using System.Globalization;

namespace CALBEREL.Atlas.Security
{
    /// <summary>The identity of the signed-in client.</summary>
    public sealed class ATClientIdentity
    {
        internal ATClientIdentity(string a_fullname)
        {
            Fullname = a_fullname;
        }

        public string Fullname { get; }
    }

    /// <summary>
    /// Plain sign-in stand-in: the client is the account the process runs as.
    /// </summary>
    public static class ATAuthenticationServices
    {
        public static ATClientIdentity ClientIdentity => new ATClientIdentity(Environment.UserName);
    }
}

namespace CALBEREL.Atlas.Loader
{
    /// <summary>
    /// Registry of the objects the server's modules publish. The host registers its objects
    /// (e.g. the user manager) with <see cref="RegisterObject"/>; <see cref="GetObject"/> returns them.
    /// </summary>
    public static class ATLoaderServices
    {
        public static readonly Guid ModuleIdAtlas = new Guid("6f1f4f4e-2a53-4c55-9d6c-3b1e0a7d0001");

        public const string ObjectNameUserManager = "UserManager";

        private static readonly ConcurrentDictionary<(Guid, string), object> m_objects =
            new ConcurrentDictionary<(Guid, string), object>();

        /// <summary>Registers (or replaces) an object; registering null removes the entry.</summary>
        public static void RegisterObject(Guid a_moduleId, string a_name, object a_object)
        {
            var key = Key(a_moduleId, a_name);
            if (a_object == null)
            {
                m_objects.TryRemove(key, out _);
            }
            else
            {
                m_objects[key] = a_object;
            }
        }

        /// <summary>The registered object, or null if none is registered under that module and name.</summary>
        public static object GetObject(Guid a_moduleId, string a_name)
        {
            return m_objects.TryGetValue(Key(a_moduleId, a_name), out var obj) ? obj : null;
        }

        // Object names are matched without regard to case.
        private static (Guid, string) Key(Guid a_moduleId, string a_name)
        {
            if (a_name == null) throw new ArgumentNullException(nameof(a_name));
            return (a_moduleId, a_name.ToUpperInvariant());
        }
    }
}

namespace CALBEREL.Atlas.IO
{
    /// <summary>Tells audio formats from their first bytes.</summary>
    public static class ATMimeType
    {
        public static string GetMimeType(byte[] a_content)
        {
            if (a_content != null)
            {
                // RIFF container whose form type is WAVE.
                if (a_content.Length >= 12
                    && a_content[0] == 'R' && a_content[1] == 'I' && a_content[2] == 'F' && a_content[3] == 'F'
                    && a_content[8] == 'W' && a_content[9] == 'A' && a_content[10] == 'V' && a_content[11] == 'E')
                {
                    return "audio/wav";
                }
                // MP3 with an ID3v2 tag in front.
                if (a_content.Length >= 3 && a_content[0] == 'I' && a_content[1] == 'D' && a_content[2] == '3')
                {
                    return "audio/mpeg";
                }
                // Bare MPEG audio frame: 11 set sync bits.
                if (a_content.Length >= 2 && a_content[0] == 0xFF && (a_content[1] & 0xE0) == 0xE0)
                {
                    return "audio/mpeg";
                }
            }
            return "application/octet-stream";
        }
    }
}

namespace CALBEREL.Atlas.ResX
{
    /// <summary>The server's resource strings.</summary>
    public static class Ids
    {
        public static string Ids_ExceptionCallCenterContainerName(string a_containerName)
        {
            return string.Format(CultureInfo.CurrentCulture,
                "A call-center container named '{0}' already exists.", a_containerName);
        }
    }
}
