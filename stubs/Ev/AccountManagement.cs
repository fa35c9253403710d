// Stand-in for System.DirectoryServices.AccountManagement (Active Directory sign-in; Mono has no such assembly).
// No domain can be reached here: every sign-in is refused.
using System;

namespace System.DirectoryServices.AccountManagement
{
    public enum ContextType { Machine, Domain, ApplicationDirectory }

    [Flags]
    public enum ContextOptions { Negotiate = 1, SimpleBind = 2, SecureSocketLayer = 4, Signing = 8, Sealing = 16, ServerBind = 32 }

    public class PrincipalContext : IDisposable
    {
        public PrincipalContext(ContextType contextType, string name)
        {
            ContextType = contextType;
            Name = name;
        }

        public ContextType ContextType { get; }
        public string Name { get; }

        public bool ValidateCredentials(string userName, string password, ContextOptions options) => false;

        public void Dispose() { }
    }
}
