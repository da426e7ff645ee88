using JalsaLor.Domain.Connections;
using Microsoft.Data.Sqlite;

namespace JalsaLor.Infrastructure.Persistence;

/// <summary>Saved storage connections in a local SQLite database; the keys live in the secret store.</summary>
public sealed class SqliteConnectionRepository(string dbPath) : IConnectionRepository
{
    /// <summary>
    /// This order must match the reader's indexes 0 to 11 in RunAsync and the VALUES list in
    /// SaveAsync; reordering one alone silently shifts every field after it.
    /// </summary>
    private const string Columns =
        "Id, Kind, Name, Endpoint, Region, Bucket, Prefix, ForcePathStyle, DriveLetter, CredentialId, AutoConnect, VirtualCapacityBytes";

    /// <summary>
    /// With pooling off, disposing a connection closes the file, so the database is not held open
    /// between calls.
    /// </summary>
    private readonly string _connectionString = new SqliteConnectionStringBuilder { DataSource = dbPath, Pooling = false }.ToString();

    /// <summary>Creates the schema when the database is new.</summary>
    public Task InitializeAsync() => RunAsync("""
        CREATE TABLE IF NOT EXISTS Connections (
            Id TEXT NOT NULL PRIMARY KEY,
            Kind TEXT NOT NULL,
            Name TEXT NOT NULL,
            Endpoint TEXT NOT NULL,
            Region TEXT NOT NULL,
            Bucket TEXT NOT NULL,
            Prefix TEXT NOT NULL,
            ForcePathStyle INTEGER NOT NULL,
            DriveLetter TEXT NULL,
            CredentialId TEXT NOT NULL,
            AutoConnect INTEGER NOT NULL,
            VirtualCapacityBytes INTEGER NOT NULL)
        """, null, CancellationToken.None);

    /// <summary>
    /// SQLite's default binary collation sorts by bytes, so case matters: "B" comes before "a".
    /// </summary>
    public async Task<IReadOnlyList<StorageConnection>> ListAsync(CancellationToken cancellationToken = default)
        => await RunAsync($"SELECT {Columns} FROM Connections ORDER BY Name", null, cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// Id is the primary key, so at most one row matches; none gives null.
    /// </summary>
    public async Task<StorageConnection?> GetAsync(Guid id, CancellationToken cancellationToken = default)
        => (await RunAsync($"SELECT {Columns} FROM Connections WHERE Id = $id", ById(id), cancellationToken).ConfigureAwait(false))
            .SingleOrDefault();

    /// <summary>
    /// An unknown Id inserts a new row, and a known one is overwritten in place, column by column.
    /// </summary>
    public Task SaveAsync(StorageConnection connection, CancellationToken cancellationToken = default)
        => RunAsync($"""
            INSERT INTO Connections ({Columns})
            VALUES ($id, $kind, $name, $endpoint, $region, $bucket, $prefix, $forcePathStyle, $driveLetter, $credentialId, $autoConnect, $virtualCapacityBytes)
            ON CONFLICT(Id) DO UPDATE SET
                Kind = excluded.Kind, Name = excluded.Name, Endpoint = excluded.Endpoint, Region = excluded.Region,
                Bucket = excluded.Bucket, Prefix = excluded.Prefix, ForcePathStyle = excluded.ForcePathStyle,
                DriveLetter = excluded.DriveLetter, CredentialId = excluded.CredentialId, AutoConnect = excluded.AutoConnect,
                VirtualCapacityBytes = excluded.VirtualCapacityBytes
            """, command =>
            {
                // Ids are stored as "D" text, lowercase with hyphens. ById must use the same
                // format, or lookups and deletes match nothing.
                command.Parameters.AddWithValue("$id", connection.Id.ToString("D"));
                // Kind is stored by member name, so renaming an enum member makes Enum.Parse throw
                // on existing rows.
                command.Parameters.AddWithValue("$kind", connection.Kind.ToString());
                command.Parameters.AddWithValue("$name", connection.Name);
                command.Parameters.AddWithValue("$endpoint", connection.Endpoint);
                command.Parameters.AddWithValue("$region", connection.Region);
                command.Parameters.AddWithValue("$bucket", connection.Bucket);
                command.Parameters.AddWithValue("$prefix", connection.Prefix);
                // Booleans are stored as the integers 0 and 1.
                command.Parameters.AddWithValue("$forcePathStyle", connection.ForcePathStyle);
                // No drive letter is stored as NULL. A letter is stored as one-character text and
                // read back as its first character.
                command.Parameters.AddWithValue("$driveLetter", connection.DriveLetter is { } letter ? letter.ToString() : DBNull.Value);
                command.Parameters.AddWithValue("$credentialId", connection.CredentialId);
                command.Parameters.AddWithValue("$autoConnect", connection.AutoConnect);
                command.Parameters.AddWithValue("$virtualCapacityBytes", connection.VirtualCapacityBytes);
            }, cancellationToken);

    /// <summary>
    /// Deleting an unknown id is not an error; it removes nothing.
    /// </summary>
    public Task DeleteAsync(Guid id, CancellationToken cancellationToken = default)
        => RunAsync("DELETE FROM Connections WHERE Id = $id", ById(id), cancellationToken);

    private static Action<SqliteCommand> ById(Guid id) => command => command.Parameters.AddWithValue("$id", id.ToString("D"));

    /// <summary>Runs one statement and reads the connections it selects (none for the other statements).</summary>
    private async Task<List<StorageConnection>> RunAsync(string sql, Action<SqliteCommand>? bind, CancellationToken cancellationToken)
    {
        await using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText = sql;
        bind?.Invoke(command);
        // Every statement goes through a reader so one helper serves all of them; statements that
        // select no rows give an empty list.
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        var result = new List<StorageConnection>();
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            result.Add(new StorageConnection
            {
                Id = Guid.Parse(reader.GetString(0)),
                Kind = Enum.Parse<StorageConnectionKind>(reader.GetString(1)),
                Name = reader.GetString(2),
                Endpoint = reader.GetString(3),
                Region = reader.GetString(4),
                Bucket = reader.GetString(5),
                Prefix = reader.GetString(6),
                ForcePathStyle = reader.GetBoolean(7),
                DriveLetter = reader.IsDBNull(8) ? null : reader.GetString(8)[0],
                CredentialId = reader.GetString(9),
                AutoConnect = reader.GetBoolean(10),
                VirtualCapacityBytes = reader.GetInt64(11)
            });
        }
        return result;
    }
}
