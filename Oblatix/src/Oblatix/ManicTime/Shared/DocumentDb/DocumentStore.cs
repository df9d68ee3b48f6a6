/*
 * Runs the SQL for one Documents table on SQLite, PostgreSQL or SQL Server, with rows told apart
 * by document type. Reads and table creation open their own connection. Writes and deletes run on
 * the connection of the transaction the caller passes, so a whole batch commits or rolls back
 * together. The caller checks concurrency rules in memory; the table backs them with its primary
 * key on type and id, its unique index on type and key, and a timestamp condition on updates.
 */
using System.Data.Common;
using Microsoft.Data.SqlClient;
using Microsoft.Data.Sqlite;
using Npgsql;
using Oblatix.ManicTime.Shared.Databases;
using ConnectionInfo = Oblatix.ManicTime.Shared.Databases.ConnectionInfo;

namespace Oblatix.ManicTime.Shared.DocumentDb;

/// <summary>
/// The documents table of one database on its provider (SQLite, PostgreSql or MsSql). Only the
/// connection and the table creation differ between providers; every other statement is shared.
/// </summary>
internal class DocumentStore
{
	/// <summary>
	/// (DocType, DocId) is the primary key and (DocType, DocKey) is unique, so ids and keys need
	/// only be unique within one document type; UpdatedUtc holds DateTime ticks.
	/// </summary>
	private const string CreateTableSql =
		"CREATE TABLE IF NOT EXISTS Documents (DocType VARCHAR(50) NOT NULL, DocId VARCHAR(400) NOT NULL, Owner VARCHAR(400), " +
		"DocKey VARCHAR(400) NOT NULL, DocTimestamp VARCHAR(100), UpdatedUtc BIGINT NOT NULL, Body TEXT NOT NULL, PRIMARY KEY (DocType, DocId)); " +
		"CREATE UNIQUE INDEX IF NOT EXISTS UX_Documents_DocKey ON Documents (DocType, DocKey)";

	/// <summary>
	/// SQL Server has no CREATE TABLE IF NOT EXISTS, so the table and index are created only when
	/// OBJECT_ID finds no user table named Documents.
	/// </summary>
	private const string MsSqlCreateTableSql =
		"IF OBJECT_ID(N'Documents', N'U') IS NULL BEGIN " +
		"CREATE TABLE Documents (DocType NVARCHAR(50) NOT NULL, DocId NVARCHAR(400) NOT NULL, Owner NVARCHAR(400) NULL, " +
		"DocKey NVARCHAR(400) NOT NULL, DocTimestamp NVARCHAR(100) NULL, UpdatedUtc BIGINT NOT NULL, Body NVARCHAR(MAX) NOT NULL, " +
		"CONSTRAINT PK_Documents PRIMARY KEY (DocType, DocId)); " +
		"CREATE UNIQUE INDEX UX_Documents_DocKey ON Documents (DocType, DocKey); END";

	private const string SelectSql = "SELECT DocId, Owner, DocKey, DocTimestamp, UpdatedUtc, Body FROM Documents WHERE DocType = @type";

	private const string InsertSql =
		"INSERT INTO Documents (DocType, DocId, Owner, DocKey, DocTimestamp, UpdatedUtc, Body) VALUES (@type, @id, @owner, @key, @timestamp, @updated, @body)";

	/// <summary>
	/// Ends in its WHERE clause so that WriteAsync can append a timestamp condition.
	/// </summary>
	private const string UpdateSql =
		"UPDATE Documents SET Owner = @owner, DocKey = @key, DocTimestamp = @timestamp, UpdatedUtc = @updated, Body = @body WHERE DocType = @type AND DocId = @id";

	private const string DeleteSql = "DELETE FROM Documents WHERE DocType = @type AND DocId = @id";

	private readonly string _provider;
	private readonly string _connectionString;

	/// <summary>
	/// Without a connection string, SQLite uses the file {database type}.db in the data folder.
	/// </summary>
	public DocumentStore(ConnectionInfo connectionInfo, DatabaseTypes databaseType, string dataDir)
	{
		// Lower-cased so that settings names such as "PostgreSql" and "MsSql" match the switch in
		// OpenAsync.
		_provider = connectionInfo.Provider.ToLowerInvariant();
		// For SQLite the default file is named after the database type, for example Core.db in the
		// data folder. Other providers require a connection string.
		_connectionString = connectionInfo.ConnectionString
			?? (_provider == "sqlite"
				? new SqliteConnectionStringBuilder { DataSource = Path.Combine(dataDir, databaseType + ".db") }.ToString()
				: throw new InvalidOperationException($"No connection string is set for the {databaseType} database."));
	}

	public async Task<DbConnection> OpenAsync(CancellationToken cancellationToken)
	{
		// A new, opened connection on every call; the caller disposes it.
		DbConnection connection = _provider switch
		{
			"sqlite" => new SqliteConnection(_connectionString),
			"postgresql" => new NpgsqlConnection(_connectionString),
			"mssql" => new SqlConnection(_connectionString),
			_ => throw new InvalidOperationException($"Unknown database provider '{_provider}'.")
		};
		await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
		return connection;
	}

	public async Task CreateTableAsync(CancellationToken cancellationToken)
	{
		await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
		await ExecuteAsync(connection, null, _provider == "mssql" ? MsSqlCreateTableSql : CreateTableSql, cancellationToken).ConfigureAwait(false);
	}

	public async Task<List<(DocumentMetadata Metadata, string Body)>> ReadAllAsync(string documentType, CancellationToken cancellationToken)
	{
		await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
		await using var command = CreateCommand(connection, null, SelectSql, ("@type", documentType));
		await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
		var documents = new List<(DocumentMetadata, string)>();
		while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
		{
			// Ordinals follow the column order of SelectSql. Owner and DocTimestamp may be NULL,
			// and UpdatedUtc ticks come back as a UTC DateTime.
			documents.Add((new DocumentMetadata(
					reader.GetString(0),
					reader.IsDBNull(1) ? null : reader.GetString(1),
					reader.GetString(2),
					reader.IsDBNull(3) ? null : reader.GetString(3),
					new DateTime(reader.GetInt64(4), DateTimeKind.Utc)),
				reader.GetString(5)));
		}
		return documents;
	}

	/// <summary>
	/// Inserts or updates one document; an update with an expected timestamp changes the row only
	/// while it still has that timestamp. False when no row was written.
	/// </summary>
	public async Task<bool> WriteAsync(DbTransaction transaction, string documentType, DocumentMetadata metadata, string body,
		bool create, bool checkTimestamp, string? expectedTimestamp, CancellationToken cancellationToken)
	{
		var parameters = new List<(string, object?)>
		{
			("@type", documentType), ("@id", metadata.Id), ("@owner", metadata.Owner), ("@key", metadata.Key),
			("@timestamp", metadata.Timestamp), ("@updated", metadata.UpdatedUtcTime.Ticks), ("@body", body)
		};
		var sql = create ? InsertSql : UpdateSql;
		// Only updates of timestamped types are conditional; a create relies on the primary key
		// and the unique index.
		if (!create && checkTimestamp)
		{
			sql += " AND DocTimestamp = @expected";
			parameters.Add(("@expected", expectedTimestamp));
		}
		// Exactly one affected row counts as written. An update whose id or timestamp no longer
		// matches affects none and returns false.
		return await ExecuteAsync(transaction.Connection!, transaction, sql, cancellationToken, parameters.ToArray()).ConfigureAwait(false) == 1;
	}

	public Task<int> DeleteAsync(DbTransaction transaction, string documentType, string id, CancellationToken cancellationToken)
	{
		return ExecuteAsync(transaction.Connection!, transaction, DeleteSql, cancellationToken, ("@type", documentType), ("@id", id));
	}

	private static async Task<int> ExecuteAsync(DbConnection connection, DbTransaction? transaction, string sql, CancellationToken cancellationToken,
		params (string Name, object? Value)[] parameters)
	{
		await using var command = CreateCommand(connection, transaction, sql, parameters);
		return await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
	}

	private static DbCommand CreateCommand(DbConnection connection, DbTransaction? transaction, string sql, params (string Name, object? Value)[] parameters)
	{
		var command = connection.CreateCommand();
		command.CommandText = sql;
		// Commands must be enlisted in the open transaction, or providers such as SqlClient reject
		// them.
		command.Transaction = transaction;
		foreach (var (name, value) in parameters)
		{
			var parameter = command.CreateParameter();
			parameter.ParameterName = name;
			// ADO.NET providers need DBNull.Value, not null, to send SQL NULL.
			parameter.Value = value ?? DBNull.Value;
			command.Parameters.Add(parameter);
		}
		return command;
	}
}
