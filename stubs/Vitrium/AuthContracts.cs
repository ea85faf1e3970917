// Stand-in for the maker's authentication contracts (Vitrium.Auth.Contracts), which are served
// nowhere: only the members that asyncuploader uses.
using System;

namespace Vitrium.Auth.Contracts
{
    public class Credentials
    {
        public string Login { get; set; }
        public string Password { get; set; }
    }

    /// <summary>
    /// Sent with every call after the login: the account and the session it opened.
    /// </summary>
    public class RequestContext
    {
        public Guid AccountToken { get; set; }
        public string SessionToken { get; set; }
    }
}
