// Stand-in for System.DirectoryServices.AccountManagement (Windows account directory), which Mono
// does not ship: the only account it knows is the signed-in user of this machine, without a
// directory entry, so it has no e-mail address.
using System;

namespace System.DirectoryServices.AccountManagement
{
    public enum ContextType { Machine = 0, Domain = 1, ApplicationDirectory = 2 }

    public class PrincipalContext : IDisposable
    {
        public PrincipalContext(ContextType contextType) { }

        public void Dispose() { }
    }

    public class UserPrincipal
    {
        public static UserPrincipal Current => new UserPrincipal { Name = Environment.UserName, DisplayName = Environment.UserName };

        public string Name { get; private set; }
        public string DisplayName { get; private set; }
        public string EmailAddress => null;

        public static UserPrincipal FindByIdentity(PrincipalContext context, string identityValue)
        {
            string name = identityValue?.Split('\\')[identityValue.Split('\\').Length - 1];
            return string.Equals(name, Environment.UserName, StringComparison.OrdinalIgnoreCase) ? Current : null;
        }
    }
}
