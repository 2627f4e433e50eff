using System;
using System.Runtime.InteropServices;

namespace ComptesAD.App
{
    /// <summary>Partages réseau du poste local (netapi32) et descripteurs de sécurité (advapi32).</summary>
    internal static class NatifPartage
    {
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct InfoPartage502
        {
            public string Nom;
            public int Type;
            public string Remarque;
            public int Permissions;
            public int UtilisationsMax;
            public int UtilisationsCourantes;
            public string Chemin;
            public string MotDePasse;
            public int Reserve;
            public IntPtr Descripteur;
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct InfoPartage1501
        {
            public int Reserve;
            public IntPtr Descripteur;
        }

        [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
        internal static extern int NetShareGetInfo(string servername, string netname, int level, out IntPtr bufptr);

        [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
        internal static extern int NetShareAdd(string servername, int level, ref InfoPartage502 buf, out int parmErr);

        [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
        internal static extern int NetShareSetInfo(string servername, string netname, int level, ref InfoPartage1501 buf, out int parmErr);

        /// <summary>Level 1005: the share flags.</summary>
        [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
        internal static extern int NetShareSetInfo(string servername, string netname, int level, ref int buf, out int parmErr);

        [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
        internal static extern int NetShareDel(string servername, string netname, int reserved);

        [DllImport("netapi32.dll")]
        internal static extern int NetApiBufferFree(IntPtr buffer);

        [DllImport("advapi32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool IsValidSecurityDescriptor(IntPtr descriptor);

        [DllImport("advapi32.dll")]
        internal static extern int GetSecurityDescriptorLength(IntPtr descriptor);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool GetComputerNameExW(int nameType, char[] buffer, ref int size);
    }
}
