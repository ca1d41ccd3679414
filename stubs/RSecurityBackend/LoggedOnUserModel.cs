// Stand-in for RSecurityBackend's LoggedOnUserModel (the security library can't be had here):
// only the members the suite calls.
using System;

namespace RSecurityBackend.Models.Auth.ViewModels
{
    /// <summary>
    /// What a successful login hands back: the user, the bearer token and the session id.
    /// </summary>
    public class LoggedOnUserModel
    {
        public PublicRAppUser User { get; set; }

        public string Token { get; set; }

        public Guid SessionId { get; set; }
    }

    public class PublicRAppUser
    {
        public Guid? Id { get; set; }
    }
}
