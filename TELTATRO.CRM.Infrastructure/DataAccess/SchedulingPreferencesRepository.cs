using Microsoft.AspNetCore.Components.Authorization;
using Npgsql;

namespace TELTATRO.CRM.Infrastructure.DataAccess;

public class SchedulingPreferences
{
    public string UserName { get; set; } = "";
    /// <summary>
    /// An IANA zone id, e.g. "America/Denver"; null keeps UTC.
    /// </summary>
    public string? TimeZone { get; set; }
}

/// <summary>
/// The signed-in user's scheduling preferences; the user comes from the host's authentication state.
/// </summary>
public class SchedulingPreferencesRepository
{
    private readonly NpgsqlDataSource _db;
    private readonly AuthenticationStateProvider _auth;

    public SchedulingPreferencesRepository(NpgsqlDataSource db, AuthenticationStateProvider auth)
    {
        _db = db;
        _auth = auth;
    }

    /// <summary>
    /// Null when nobody is signed in or the user has no preferences.
    /// </summary>
    public async Task<SchedulingPreferences?> GetAsync()
    {
        var user = (await _auth.GetAuthenticationStateAsync()).User.Identity?.Name;
        if (user == null) return null;
        await using var cmd = _db.CreateCommand("SELECT time_zone FROM scheduling_preferences WHERE user_name = $1");
        cmd.Parameters.AddWithValue(user);
        await using var r = await cmd.ExecuteReaderAsync();
        return await r.ReadAsync() ? new SchedulingPreferences { UserName = user, TimeZone = r.IsDBNull(0) ? null : r.GetString(0) } : null;
    }
}
