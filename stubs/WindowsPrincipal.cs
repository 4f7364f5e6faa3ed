// Stand-in for Windows' admin check, which .NET on Linux lacks; compiled into the assessor on non-Windows
// only. A privileged process (effective user id 0) is the administrator.
namespace System.Security.Principal
{
    internal class WindowsIdentity
    {
        public static WindowsIdentity GetCurrent()
        {
            return new WindowsIdentity();
        }
    }

    internal class WindowsPrincipal
    {
        public WindowsPrincipal(WindowsIdentity identity)
        {
        }

        public bool IsInRole(WindowsBuiltInRole role)
        {
            return role == WindowsBuiltInRole.Administrator && Environment.IsPrivilegedProcess;
        }
    }

    internal enum WindowsBuiltInRole
    {
        Administrator = 544
    }
}
