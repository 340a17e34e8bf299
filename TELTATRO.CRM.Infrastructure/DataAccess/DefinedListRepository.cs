/*
 * Reads and writes rows of defined_list_items through a shared NpgsqlDataSource. Each method
 * creates and disposes its own command and binds values to positional $n parameters.
 * GetByTypeAsync maps rows to DefinedListItem, SaveAsync inserts or updates depending on the
 * item's Id, and DeleteAsync removes a row by id.
 */
using Npgsql;

namespace TELTATRO.CRM.Infrastructure.DataAccess;

public class DefinedListRepository
{
    private readonly NpgsqlDataSource _db;

    public DefinedListRepository(NpgsqlDataSource db) => _db = db;

    /// <summary>
    /// The items of one list, by sort order, then value.
    /// </summary>
    public async Task<List<DefinedListItem>> GetByTypeAsync(string type)
    {
        await using var cmd = _db.CreateCommand(
            "SELECT id, defined_list_type, defined_list_value, defined_list_description, external_system_id, defined_list_default, defined_list_sort, date_updated " +
            "FROM defined_list_items WHERE defined_list_type = $1 ORDER BY defined_list_sort, defined_list_value");
        // Parameters are bound by position, so this value fills $1.
        cmd.Parameters.AddWithValue(type);
        await using var r = await cmd.ExecuteReaderAsync();
        var items = new List<DefinedListItem>();
        // A type with no rows gives an empty list.
        while (await r.ReadAsync())
            items.Add(new DefinedListItem
            {
                Id = r.GetInt32(0), DefinedListType = r.GetString(1), DefinedListValue = r.GetString(2),
                DefinedListDescription = r.IsDBNull(3) ? null : r.GetString(3), ExternalSystemID = r.IsDBNull(4) ? null : r.GetString(4),
                DefinedListDefault = r.GetBoolean(5), DefinedListSort = r.GetInt32(6), DateUpdated = r.GetDateTime(7),
            });
        return items;
    }

    /// <summary>
    /// Value to label: the description, or the value itself when it has none.
    /// </summary>
    public async Task<Dictionary<string, string>> GetLabelMapAsync(string type)
        => (await GetByTypeAsync(type)).ToDictionary(i => i.DefinedListValue, i => string.IsNullOrWhiteSpace(i.DefinedListDescription) ? i.DefinedListValue : i.DefinedListDescription);

    /// <summary>
    /// Inserts an item whose Id is 0 (and gives it its new Id), updates any other.
    /// </summary>
    public async Task SaveAsync(DefinedListItem item)
    {
        // Set before the parameters are bound, so the timestamp written to the row is also the one
        // left on the item.
        item.DateUpdated = DateTime.UtcNow;
        // Id 0 selects INSERT. Both statements end in RETURNING id, so the same scalar read serves
        // both cases.
        await using var cmd = _db.CreateCommand(item.Id == 0
            ? "INSERT INTO defined_list_items (defined_list_type, defined_list_value, defined_list_description, external_system_id, defined_list_default, defined_list_sort, date_updated) " +
              "VALUES ($1, $2, $3, $4, $5, $6, $7) RETURNING id"
            : "UPDATE defined_list_items SET defined_list_type = $1, defined_list_value = $2, defined_list_description = $3, external_system_id = $4, " +
              "defined_list_default = $5, defined_list_sort = $6, date_updated = $7 WHERE id = $8 RETURNING id");
        cmd.Parameters.AddWithValue(item.DefinedListType);
        cmd.Parameters.AddWithValue(item.DefinedListValue);
        // A null description or external ID is sent as DBNull and stored as NULL.
        cmd.Parameters.AddWithValue((object?)item.DefinedListDescription ?? DBNull.Value);
        cmd.Parameters.AddWithValue((object?)item.ExternalSystemID ?? DBNull.Value);
        cmd.Parameters.AddWithValue(item.DefinedListDefault);
        cmd.Parameters.AddWithValue(item.DefinedListSort);
        cmd.Parameters.AddWithValue(item.DateUpdated);
        // Only UPDATE has an $8, so the Id is appended only for that branch; it must stay last to
        // line up with $8.
        if (item.Id != 0) cmd.Parameters.AddWithValue(item.Id);
        // For an insert, Id changes from 0 to the new key, for example 0 → 42. For an update whose
        // id matches no row, RETURNING yields no row, the scalar is null and the throw reports the
        // old Id.
        item.Id = (int)(await cmd.ExecuteScalarAsync() ?? throw new InvalidOperationException($"Defined list item {item.Id} not found"));
    }

    public async Task DeleteAsync(int id)
    {
        await using var cmd = _db.CreateCommand("DELETE FROM defined_list_items WHERE id = $1");
        cmd.Parameters.AddWithValue(id);
        // The affected-row count is discarded, so deleting an id that does not exist raises
        // nothing.
        await cmd.ExecuteNonQueryAsync();
    }
}
