using System;
using System.Runtime.InteropServices;

namespace ldapKeyFinder
{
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
        /// Strings are marshalled as ANSI, so characters outside the system code page in the DN or
        /// filter cannot pass through unchanged. The result in res is released with ldap_msgfree.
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

        /// <summary>
        /// Takes the entry from the previous call and returns IntPtr.Zero when none remain.
        /// </summary>
        [DllImport("wldap32.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr ldap_next_entry(IntPtr ld, IntPtr res);


        /// <summary>
        /// The returned attribute name is released with ldap_memfree. The ber handle is passed to
        /// ldap_next_attribute and released with ber_free.
        /// </summary>
        [DllImport("wldap32.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr ldap_first_attribute(IntPtr ld, IntPtr res, out IntPtr ber);


        /// <summary>
        /// Returns a null-terminated array of value pointers, released with ldap_value_free rather
        /// than ldap_memfree.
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
        public static extern void ber_free(IntPtr ber, int dunno);
    }

    public class KeyFinder
    {
        private string[] keyList;

        /// <summary>
        /// Returns the stored array itself, so caller changes are visible here.
        /// </summary>
        public string[] getKeys() { return keyList; }

    }
}
