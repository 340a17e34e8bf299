/*
 * Stores writing-voice profiles, their proposed refinements and a log of applied updates in three
 * tables through a shared NpgsqlDataSource. The profile reads share ProfileColumns and
 * ReadProfiles. Profile writes are compare-and-set on version: a row changes only when its stored
 * version equals the caller's, the version is bumped, and a false return tells the caller it lost.
 * GetChangeLogAsync merges the refinements and the update log into one newest-first list.
 */
using Npgsql;

namespace TELTATRO.CRM.Infrastructure.DataAccess;

public class VoiceProfileRepository
{
    /// <summary>
    /// The column order must match the reader indexes in ReadProfiles: 0 is id and 8 is
    /// style_rules.
    /// </summary>
    private const string ProfileColumns = "id, owner_name, content, version, updated_at, last_analyzed_at, core_patterns, anti_patterns, style_rules";
    private readonly NpgsqlDataSource _db;

    public VoiceProfileRepository(NpgsqlDataSource db) => _db = db;

    /// <summary>
    /// ReadProfiles takes ownership of the command and disposes it.
    /// </summary>
    public async Task<List<VoiceProfileRecord>> GetAllAsync()
        => await ReadProfiles(_db.CreateCommand($"SELECT {ProfileColumns} FROM voice_profiles ORDER BY owner_name"));

    /// <summary>
    /// Null when no profile has that id.
    /// </summary>
    public async Task<VoiceProfileRecord?> GetByIdAsync(int id)
    {
        // This command is not wrapped in await using because ReadProfiles disposes it.
        var cmd = _db.CreateCommand($"SELECT {ProfileColumns} FROM voice_profiles WHERE id = $1");
        cmd.Parameters.AddWithValue(id);
        return (await ReadProfiles(cmd)).FirstOrDefault();
    }

    /// <summary>
    /// Stores a new profile at version 1 and returns its id.
    /// </summary>
    public async Task<int> CreateAsync(VoiceProfileRecord profile)
    {
        // Only the owner, content and three lists are written; every other column takes whatever
        // the table supplies.
        await using var cmd = _db.CreateCommand(
            "INSERT INTO voice_profiles (owner_name, content, core_patterns, anti_patterns, style_rules) VALUES ($1, $2, $3, $4, $5) RETURNING id");
        cmd.Parameters.AddWithValue(profile.OwnerName);
        cmd.Parameters.AddWithValue(profile.Content);
        // Fills $3 to $5 in this order, typed as text, with null lists sent as NULL.
        AddNullable(cmd, profile.CorePatterns, profile.AntiPatterns, profile.StyleRules);
        return (int)(await cmd.ExecuteScalarAsync())!;
    }

    /// <summary>
    /// Saves the document; false when the stored version is no longer expectedVersion.
    /// </summary>
    public async Task<bool> UpdateContentAsync(int id, string content, int expectedVersion)
    {
        // For example, a caller holds version 4. The first save matches, the version becomes 5 and
        // the method returns true. A second save still carrying 4 matches no row and returns
        // false.
        await using var cmd = _db.CreateCommand(
            "UPDATE voice_profiles SET content = $1, version = version + 1, updated_at = now() WHERE id = $2 AND version = $3");
        cmd.Parameters.AddWithValue(content);
        cmd.Parameters.AddWithValue(id);
        cmd.Parameters.AddWithValue(expectedVersion);
        // An id with no row also gives 0 rows and returns false, so a missing profile cannot be
        // told apart from a stale version.
        return await cmd.ExecuteNonQueryAsync() == 1;
    }

    /// <summary>
    /// Saves the document and the lists; false when the stored version is no longer profile.Version.
    /// </summary>
    public async Task<bool> UpdateAsync(VoiceProfileRecord profile)
    {
        // The three lists are overwritten along with the content, so a null list clears the stored
        // one.
        await using var cmd = _db.CreateCommand(
            "UPDATE voice_profiles SET content = $1, version = version + 1, updated_at = now(), " +
            "core_patterns = $2, anti_patterns = $3, style_rules = $4 WHERE id = $5 AND version = $6");
        cmd.Parameters.AddWithValue(profile.Content);
        // Fills $2 to $4, so Id and Version must follow as $5 and $6.
        AddNullable(cmd, profile.CorePatterns, profile.AntiPatterns, profile.StyleRules);
        cmd.Parameters.AddWithValue(profile.Id);
        // profile.Version is not advanced here. Saving the same object again without reloading it
        // matches no row and returns false.
        cmd.Parameters.AddWithValue(profile.Version);
        return await cmd.ExecuteNonQueryAsync() == 1;
    }

    /// <summary>
    /// The profile's refinements, newest first; a status narrows them to that status.
    /// </summary>
    public async Task<List<VoiceRefinementRecord>> GetRefinementsAsync(int profileId, string? status = null)
    {
        // One statement serves both cases: a NULL $2 makes the status test true for every row.
        await using var cmd = _db.CreateCommand(
            "SELECT id, status, source, proposed_change, confidence, created_at, evidence FROM voice_refinements " +
            "WHERE profile_id = $1 AND ($2::text IS NULL OR status = $2) ORDER BY created_at DESC, id DESC");
        cmd.Parameters.AddWithValue(profileId);
        // The type is set explicitly so that a null status still binds as text for the $2::text
        // cast.
        cmd.Parameters.Add(new NpgsqlParameter { Value = (object?)status ?? DBNull.Value, DataTypeName = "text" });
        await using var r = await cmd.ExecuteReaderAsync();
        var list = new List<VoiceRefinementRecord>();
        while (await r.ReadAsync())
            list.Add(new VoiceRefinementRecord
            {
                Id = r.GetInt32(0), Status = r.GetString(1), Source = r.GetString(2), ProposedChange = r.GetString(3),
                Confidence = r.GetDouble(4), CreatedAt = r.GetDateTime(5), Evidence = r.IsDBNull(6) ? null : r.GetString(6),
            });
        return list;
    }

    /// <summary>
    /// Sets the status and records when the refinement was resolved.
    /// </summary>
    public async Task UpdateRefinementStatusAsync(int id, string status)
    {
        // resolved_at is stamped on every call, whatever the previous status was. An unknown id
        // changes nothing and raises nothing.
        await using var cmd = _db.CreateCommand("UPDATE voice_refinements SET status = $1, resolved_at = now() WHERE id = $2");
        cmd.Parameters.AddWithValue(status);
        cmd.Parameters.AddWithValue(id);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Records an update applied to the profile, for its change log.
    /// </summary>
    public async Task LogUpdateAsync(int profileId, string source, string? summary, string? detail)
    {
        // Every logged update is stored with status 'Applied'.
        await using var cmd = _db.CreateCommand(
            "INSERT INTO voice_profile_updates (profile_id, source, status, summary, detail) VALUES ($1, $2, 'Applied', $3, $4)");
        cmd.Parameters.AddWithValue(profileId);
        cmd.Parameters.AddWithValue(source);
        // Fills $3 and $4, with nulls sent as NULL.
        AddNullable(cmd, summary, detail);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// The profile's refinements and applied updates, newest first.
    /// </summary>
    public async Task<List<VoiceChangeLogEntry>> GetChangeLogAsync(int profileId)
    {
        // Both halves return the same eight columns in the same order. Update rows have no
        // confidence and use their creation time as the resolved time. ORDER BY 5 sorts the
        // combined rows by created_at.
        await using var cmd = _db.CreateCommand(
            "SELECT 'refinement', status, source, confidence, created_at, resolved_at, proposed_change, evidence FROM voice_refinements WHERE profile_id = $1 " +
            "UNION ALL SELECT 'update', status, source, NULL, created_at, created_at, summary, detail FROM voice_profile_updates WHERE profile_id = $1 " +
            "ORDER BY 5 DESC");
        cmd.Parameters.AddWithValue(profileId);
        await using var r = await cmd.ExecuteReaderAsync();
        var list = new List<VoiceChangeLogEntry>();
        // Column 0 is the literal 'refinement' or 'update' and becomes EntryType.
        while (await r.ReadAsync())
            list.Add(new VoiceChangeLogEntry
            {
                EntryType = r.GetString(0), Status = r.GetString(1), Source = r.GetString(2),
                Confidence = r.IsDBNull(3) ? null : r.GetDouble(3), CreatedAt = r.GetDateTime(4),
                ResolvedAt = r.IsDBNull(5) ? null : r.GetDateTime(5),
                Summary = r.IsDBNull(6) ? null : r.GetString(6), Detail = r.IsDBNull(7) ? null : r.GetString(7),
            });
        return list;
    }

    /// <summary>
    /// Disposes the command it is given, so callers must not reuse or dispose it.
    /// </summary>
    private static async Task<List<VoiceProfileRecord>> ReadProfiles(NpgsqlCommand cmd)
    {
        await using (cmd)
        {
            await using var r = await cmd.ExecuteReaderAsync();
            var list = new List<VoiceProfileRecord>();
            while (await r.ReadAsync())
                list.Add(new VoiceProfileRecord
                {
                    Id = r.GetInt32(0), OwnerName = r.GetString(1), Content = r.GetString(2), Version = r.GetInt32(3),
                    UpdatedAt = r.GetDateTime(4), LastAnalyzedAt = r.IsDBNull(5) ? null : r.GetDateTime(5),
                    CorePatterns = r.IsDBNull(6) ? null : r.GetString(6), AntiPatterns = r.IsDBNull(7) ? null : r.GetString(7),
                    StyleRules = r.IsDBNull(8) ? null : r.GetString(8),
                });
            return list;
        }
    }

    /// <summary>
    /// Appends one text parameter per value in call order, so the values fill the next positional
    /// $n slots; a null becomes NULL.
    /// </summary>
    private static void AddNullable(NpgsqlCommand cmd, params string?[] values)
    {
        foreach (var v in values)
            cmd.Parameters.Add(new NpgsqlParameter { Value = (object?)v ?? DBNull.Value, DataTypeName = "text" });
    }
}
