// Stand-in for sign-in: the host has no sign-in service, so the user is the one that the host's
// settings name (SignIn:UserName), always signed in.
using System.Security.Claims;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.Extensions.Configuration;

namespace TELTATRO.StandIns.SignIn;

public class SettingsUserAuthenticationStateProvider : AuthenticationStateProvider
{
    private readonly Task<AuthenticationState> _state;

    public SettingsUserAuthenticationStateProvider(IConfiguration config)
    {
        var name = config["SignIn:UserName"];
        var identity = string.IsNullOrEmpty(name) ? new ClaimsIdentity() : new ClaimsIdentity(new[] { new Claim(ClaimTypes.Name, name) }, "settings");
        _state = Task.FromResult(new AuthenticationState(new ClaimsPrincipal(identity)));
    }

    public override Task<AuthenticationState> GetAuthenticationStateAsync() => _state;
}
