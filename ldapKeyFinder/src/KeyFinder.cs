/*
 * Finds keys on a PGP key server over LDAP and turns each matching directory entry into one line
 * of text. KeyFinder opens a session, reads the server's key-space base DN, then searches that
 * subtree with the caller's filter. The results are kept for getKeys. Search walks the native
 * result chain entry by entry and attribute by attribute, and GetValues reads each attribute's
 * native value array. Every native handle or buffer is released with its matching wldap32 free
 * call before control leaves the method that received it.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;

namespace ldapKeyFinder
{
    /// <summary>
    /// Extern declarations for wldap32.dll. Any string parameter on a declaration marked
    /// CharSet.Ansi is marshalled as an ANSI char pointer. Each IntPtr result is a native block
    /// that stays owned by the library until the caller passes it to the matching free function.
    /// </summary>
    static class PInvoke
    {
        [DllImport("wldap32.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern IntPtr ldap_init(string hostname, int portnumber);

        [DllImport("wldap32.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int ldap_set_option(IntPtr ld, int option, ref int invalue);

        [DllImport("wldap32.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int ldap_connect(IntPtr ld, IntPtr timeout);

        [DllImport("wldap32.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int ldap_unbind(IntPtr ld);

        /// <summary>
        /// Runs the search synchronously. The attrs array must end with a null element. res can
        /// hold a message even when the call returns an error, so the caller frees it in every
        /// case.
        /// </summary>
        [DllImport("wldap32.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern int ldap_search_s(IntPtr ld, string dn, int scope, string filter, string[] attrs, int attrsOnly, out IntPtr res);

        [DllImport("wldap32.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int ldap_unbind_s(IntPtr ld);

        [DllImport("wldap32.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int ldap_msgfree(IntPtr res);

        [DllImport("wldap32.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int ldap_count_entries(IntPtr ld, IntPtr res);

        [DllImport("wldap32.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr ldap_first_entry(IntPtr ld, IntPtr res);

        [DllImport("wldap32.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr ldap_next_entry(IntPtr ld, IntPtr res);


        /// <summary>
        /// Returns the first attribute name and a BER cursor through ber. ldap_next_attribute takes
        /// that cursor. Names are freed with ldap_memfree and the cursor with ber_free.
        /// </summary>
        [DllImport("wldap32.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr ldap_first_attribute(IntPtr ld, IntPtr res, out IntPtr ber);


        /// <summary>
        /// Returns a null-terminated array of char pointers, freed as a whole by ldap_value_free.
        /// </summary>
        [DllImport("wldap32.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern IntPtr ldap_get_values(IntPtr ld, IntPtr res, string attrib);


        [DllImport("wldap32.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr ldap_next_attribute(IntPtr ld, IntPtr res, IntPtr ber);

        [DllImport("wldap32.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void ldap_memfree(IntPtr p_Block);

        [DllImport("wldap32.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int ldap_value_free(IntPtr vals);

        [DllImport("wldap32.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void ber_free(IntPtr ber, int freebuf);
    }

    /// <summary>
    /// All LDAP work happens in the constructor, so a KeyFinder only exists if both searches
    /// succeeded.
    /// </summary>
    public class KeyFinder
    {
        private const int LDAP_SCOPE_BASE = 0;
        private const int LDAP_SCOPE_SUBTREE = 2;
        private const int LDAP_OPT_SIZELIMIT = 0x03;
        private const int LDAP_OPT_PROTOCOL_VERSION = 0x11;
        private const int LDAP_SUCCESS = 0;
        /// <summary>
        /// A search cut off at the size limit still carries the entries received so far, and Search
        /// keeps them.
        /// </summary>
        private const int LDAP_SIZELIMIT_EXCEEDED = 4;
        private const int MAX_RESULTS = 100;

        /// <summary>
        /// Set once by the constructor. Each element is one entry's line of joined attribute
        /// values.
        /// </summary>
        private string[] keyList;

        /// <summary>
        /// Searches the key space of the PGP key server at host:port, anonymously over LDAP v3,
        /// for at most 100 entries that match filter. Each entry gives one item of the key list:
        /// the values of attributes, in the order given, joined by three spaces.
        /// </summary>
        public KeyFinder(string host, int port, string filter, string[] attributes)
        {
            IntPtr ld = PInvoke.ldap_init(host, port);
            if (ld == IntPtr.Zero)
                throw new Exception("Cannot open an LDAP session for " + host + ":" + port);
            try
            {
                // Both options are set on the session before ldap_connect opens the connection.
                int version = 3;
                PInvoke.ldap_set_option(ld, LDAP_OPT_PROTOCOL_VERSION, ref version);
                int sizeLimit = MAX_RESULTS;
                PInvoke.ldap_set_option(ld, LDAP_OPT_SIZELIMIT, ref sizeLimit);
                // IntPtr.Zero passes no timeout structure.
                int rc = PInvoke.ldap_connect(ld, IntPtr.Zero);
                if (rc != LDAP_SUCCESS)
                    throw new Exception("Cannot connect to the LDAP key server " + host + ":" + port + " (LDAP error " + rc + ")");
                // A PGP key server names the base of its key space in its cn=PGPServerInfo entry.
                string[] keySpace = Search(ld, "cn=PGPServerInfo", LDAP_SCOPE_BASE, "(objectClass=*)", new string[] { "pgpBaseKeySpaceDN" });
                // The first search asks for a single attribute, so each line it returns is just
                // that attribute's values. If it returns no entry, indexing keySpace[0] throws
                // IndexOutOfRangeException.
                keyList = Search(ld, keySpace[0], LDAP_SCOPE_SUBTREE, filter, attributes);
            }
            finally
            {
                // Runs even when a search throws, so the session handle is always released.
                PInvoke.ldap_unbind_s(ld);
            }
        }

        private static string[] Search(IntPtr ld, string dn, int scope, string filter, string[] attributes)
        {
            // The C library reads the attribute list up to a null entry.
            string[] attrs = new string[attributes.Length + 1];
            attributes.CopyTo(attrs, 0);
            IntPtr res;
            int rc = PInvoke.ldap_search_s(ld, dn, scope, filter, attrs, 0, out res);
            try
            {
                if (rc != LDAP_SUCCESS && rc != LDAP_SIZELIMIT_EXCEEDED)
                    throw new Exception("LDAP search for " + filter + " under " + dn + " failed (LDAP error " + rc + ")");
                // The array is sized from the count the library reports. i fills it in the order
                // the entries come back.
                string[] entries = new string[PInvoke.ldap_count_entries(ld, res)];
                int i = 0;
                for (IntPtr entry = PInvoke.ldap_first_entry(ld, res); entry != IntPtr.Zero; entry = PInvoke.ldap_next_entry(ld, entry))
                {
                    // Lookups ignore case, so a requested name still matches when the server
                    // spells the attribute differently.
                    Hashtable values = new Hashtable(StringComparer.OrdinalIgnoreCase);
                    IntPtr ber;
                    for (IntPtr attr = PInvoke.ldap_first_attribute(ld, entry, out ber); attr != IntPtr.Zero; attr = PInvoke.ldap_next_attribute(ld, entry, ber))
                    {
                        string name = Marshal.PtrToStringAnsi(attr);
                        values[name] = GetValues(ld, entry, name);
                        PInvoke.ldap_memfree(attr);
                    }
                    // freebuf 0 frees the cursor without its underlying buffer.
                    if (ber != IntPtr.Zero)
                        PInvoke.ber_free(ber, 0);
                    string[] parts = new string[attributes.Length];
                    // An attribute missing from the entry yields null, which String.Join treats as
                    // empty. For attributes {"a","b"} and an entry with only b = "x", the line is
                    // "   x".
                    for (int a = 0; a < attributes.Length; a++)
                        parts[a] = (string) values[attributes[a]];
                    entries[i++] = String.Join("   ", parts);
                }
                return entries;
            }
            finally
            {
                // Frees the result message even after a failed search.
                if (res != IntPtr.Zero)
                    PInvoke.ldap_msgfree(res);
            }
        }

        /// <summary>
        /// Reads the array slot by slot at offset list.Count * IntPtr.Size, stopping at the null
        /// pointer. On 64-bit, the third value sits at byte 16. A zero vals gives an empty string.
        /// </summary>
        private static string GetValues(IntPtr ld, IntPtr entry, string name)
        {
            IntPtr vals = PInvoke.ldap_get_values(ld, entry, name);
            ArrayList list = new ArrayList();
            IntPtr val;
            while (vals != IntPtr.Zero && (val = Marshal.ReadIntPtr(vals, list.Count * IntPtr.Size)) != IntPtr.Zero)
                list.Add(Marshal.PtrToStringAnsi(val));
            if (vals != IntPtr.Zero)
                PInvoke.ldap_value_free(vals);
            return String.Join("   ", (string[]) list.ToArray(typeof(string)));
        }

        /// <summary>
        /// Returns the field itself, not a copy.
        /// </summary>
        public string[] getKeys() { return keyList; }

    }
}
