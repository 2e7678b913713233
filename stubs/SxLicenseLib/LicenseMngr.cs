// Stand-in for the COM licence component's interop assembly: the interface the service casts the
// component to. No component is registered here, so that cast fails and the service logs it.
using System.Runtime.InteropServices;

namespace SxLicenseLib
{
    [ComImport]
    [Guid("5B0C3A2E-8D41-4F7A-9C63-2E1D7B9A4F10")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface LicenseMngr
    {
        [return: MarshalAs(UnmanagedType.BStr)]
        string VerifyAuthenticator([MarshalAs(UnmanagedType.BStr)] string authenticator);

        [return: MarshalAs(UnmanagedType.BStr)]
        string GetHardwareFingerPrint();
    }
}
