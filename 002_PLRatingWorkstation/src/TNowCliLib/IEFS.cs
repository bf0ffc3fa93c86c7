/*
 * Gives .NET callers a typed COM view of a single sign-on component, identified by the GUID. Calls
 * set it up, log in, get a site handle for a session and read that site's user name, password, PIN
 * and comment, then log out and close. Strings cross the boundary as BSTRs.
 */
using System;
using System.Runtime.InteropServices;

namespace TNowCliLib
{
    /// <summary>
    /// Calls are bound by vtable slot, so the member order below must match the component's layout.
    /// Reordering or inserting members would call the wrong method, and the DispIds only matter for
    /// late-bound IDispatch calls.
    /// </summary>
    [Guid("BBE32005-53DD-11DB-8AC3-00187168F89C")]
    [ComImport]
    public interface IEFS
    {
        /// <summary>
        /// Because PreserveSig is not set, each int is the method's return value, and a failing
        /// HRESULT is thrown as a COMException rather than returned.
        /// </summary>
        [DispId(2)]
        int SSOInit([MarshalAs(UnmanagedType.BStr), In] string InitString);

        [DispId(4)]
        int SSOLogin([MarshalAs(UnmanagedType.BStr), In] string bstrUserName, [MarshalAs(UnmanagedType.BStr), In] string bstrPassword);

        [DispId(6)]
        int SSOWriteSiteInfo([MarshalAs(UnmanagedType.BStr), In] string bstrSiteKey, [MarshalAs(UnmanagedType.BStr), In] string bstrUserName, [MarshalAs(UnmanagedType.BStr), In] string bstrPassword1, [MarshalAs(UnmanagedType.BStr), In] string bstrPassword2, [MarshalAs(UnmanagedType.BStr), In] string bstrPIN, [MarshalAs(UnmanagedType.BStr), In] string bstrComment);

        [DispId(7)]
        int SSOGetSiteHandle(int lSessionHandle, [MarshalAs(UnmanagedType.BStr), In] string bstrSiteKey);

        [return: MarshalAs(UnmanagedType.BStr)]
        [DispId(8)]
        string SSOGetUserName(int lSessionHandle, int lSiteHandle);

        [return: MarshalAs(UnmanagedType.BStr)]
        [DispId(9)]
        string SSOGetPassword(int lSessionHandle, int lSiteHandle);

        [return: MarshalAs(UnmanagedType.BStr)]
        [DispId(10)]
        string SSOGetPIN(int lSessionHandle, int lSiteHandle);

        [return: MarshalAs(UnmanagedType.BStr)]
        [DispId(11)]
        string SSOGetComment(int lSessionHandle, int lSiteHandle);

        [DispId(16)]
        int Resume([MarshalAs(UnmanagedType.BStr), In] string bstrReserved);

        [DispId(17)]
        void SSOLogOut([In] int lSessionHandle);

        [DispId(18)]
        void SSOClose();

        [return: MarshalAs(UnmanagedType.BStr)]
        [DispId(20)]
        string SSOType();

        [DispId(82)]
        int SSOCloseSession([In] int lSessionHandle);

        [DispId(94)]
        int LastErrorCode();
    }
}
