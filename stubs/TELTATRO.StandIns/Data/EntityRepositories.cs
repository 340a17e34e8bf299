// Stand-in for TELTATRO.Data.Core.Repositories (the maker's data library, not to be had): keeps
// the entities of each tenant and type as JSON rows of one PostgreSQL table (stubs/stand-ins.sql),
// so the host and the stand-in server share them.
using System.Text.Json;
using Npgsql;

namespace TELTATRO.Data.Core.Repositories;

public interface IEntityRepositoryCache<TEntity, TKey> where TEntity : PersistableEntityMinimal
{
    /// <summary>
    /// The repository of one tenant's entities. The connection name picks another database; null
    /// keeps the default one.
    /// </summary>
    Task<IEntityRepository<TEntity, TKey>> GetRepositoryForTenant(string tenantCode, string? connectionName = null);
}

public interface IEntityRepository<TEntity, TKey> where TEntity : PersistableEntityMinimal
{
    Task<List<TEntity>> GetAll();
    /// <summary>
    /// Null when no entity has that id.
    /// </summary>
    Task<TEntity?> GetByID(TKey id);
    Task Create(TEntity entity);
    Task Update(TEntity entity);
}

public class EntityRepositoryCache<TEntity, TKey> : IEntityRepositoryCache<TEntity, TKey> where TEntity : PersistableEntityMinimal where TKey : notnull
{
    private readonly NpgsqlDataSource _dataSource;

    public EntityRepositoryCache(NpgsqlDataSource dataSource) => _dataSource = dataSource;

    /// <summary>
    /// connectionName is ignored here, so every repository uses the one data source given to the
    /// constructor, though the interface's summary says a connection name picks another database;
    /// each call also builds a new repository rather than reusing one.
    /// </summary>
    public Task<IEntityRepository<TEntity, TKey>> GetRepositoryForTenant(string tenantCode, string? connectionName = null)
        => Task.FromResult<IEntityRepository<TEntity, TKey>>(new EntityRepository<TEntity, TKey>(_dataSource, tenantCode));
}

public class EntityRepository<TEntity, TKey> : IEntityRepository<TEntity, TKey> where TEntity : PersistableEntityMinimal where TKey : notnull
{
    private readonly NpgsqlDataSource _dataSource;
    private readonly string _tenant;
    private static readonly string EntityType = typeof(TEntity).Name;

    public EntityRepository(NpgsqlDataSource dataSource, string tenant)
    {
        _dataSource = dataSource;
        _tenant = tenant;
    }

    public async Task<List<TEntity>> GetAll()
    {
        await using var cmd = _dataSource.CreateCommand("SELECT data FROM stand_in_entities WHERE tenant = $1 AND entity_type = $2");
        cmd.Parameters.AddWithValue(_tenant);
        cmd.Parameters.AddWithValue(EntityType);
        var list = new List<TEntity>();
        await using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
            list.Add(JsonSerializer.Deserialize<TEntity>(reader.GetString(0))!);
        return list;
    }

    public async Task<TEntity?> GetByID(TKey id)
    {
        await using var cmd = _dataSource.CreateCommand("SELECT data FROM stand_in_entities WHERE tenant = $1 AND entity_type = $2 AND id = $3");
        cmd.Parameters.AddWithValue(_tenant);
        cmd.Parameters.AddWithValue(EntityType);
        cmd.Parameters.AddWithValue(id);
        return await cmd.ExecuteScalarAsync() is string json ? JsonSerializer.Deserialize<TEntity>(json) : null;
    }

    public Task Create(TEntity entity) => Write("INSERT INTO stand_in_entities (tenant, entity_type, id, data) VALUES ($1, $2, $3, $4::jsonb)", entity);

    public Task Update(TEntity entity) => Write("UPDATE stand_in_entities SET data = $4::jsonb WHERE tenant = $1 AND entity_type = $2 AND id = $3", entity);

    private async Task Write(string sql, TEntity entity)
    {
        await using var cmd = _dataSource.CreateCommand(sql);
        cmd.Parameters.AddWithValue(_tenant);
        cmd.Parameters.AddWithValue(EntityType);
        cmd.Parameters.AddWithValue(entity._id);
        cmd.Parameters.AddWithValue(JsonSerializer.Serialize(entity));
        await cmd.ExecuteNonQueryAsync();
    }
}
