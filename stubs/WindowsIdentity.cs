// Stand-in for the Windows account identity, which throws on Linux: Main reads only
// WindowsIdentity.GetCurrent().User.Value, answered here with the real current user of the machine.
namespace System.Security.Principal
{
    public sealed class WindowsIdentity
    {
        public static WindowsIdentity GetCurrent() { return new WindowsIdentity(); }
        public SecurityIdentifier User { get { return new SecurityIdentifier(); } }
    }

    public sealed class SecurityIdentifier
    {
        public string Value { get { return Environment.UserName; } }
    }
}
