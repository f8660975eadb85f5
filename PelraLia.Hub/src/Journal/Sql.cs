using Microsoft.Data.Sqlite;

namespace PelraLia.Hub.Journal;

/// <summary>
/// Os comandos do journal, sempre com os valores como parâmetros, nunca concatenados no
/// SQL.
/// </summary>
internal static class Sql
{
    /// <summary>
    /// No row, or a NULL in the first column, gives C# null rather than DBNull, so callers can
    /// test the result with "is string" or "??".
    /// </summary>
    public static object? Escalar(SqliteConnection c, SqliteTransaction? tx, string sql, params (string Nome, object? Valor)[] parametros)
    {
        using var cmd = Comando(c, tx, sql, parametros);
        return cmd.ExecuteScalar() is { } valor and not DBNull ? valor : null;
    }

    /// <returns>As linhas que o comando mudou.</returns>
    public static int Executar(SqliteConnection c, SqliteTransaction? tx, string sql, params (string Nome, object? Valor)[] parametros)
    {
        using var cmd = Comando(c, tx, sql, parametros);
        return cmd.ExecuteNonQuery();
    }

    public static List<T> Consultar<T>(SqliteConnection c, SqliteTransaction? tx, string sql,
        Func<SqliteDataReader, T> mapear, params (string Nome, object? Valor)[] parametros)
    {
        using var cmd = Comando(c, tx, sql, parametros);
        using var leitor = cmd.ExecuteReader();
        var linhas = new List<T>();
        while (leitor.Read()) linhas.Add(mapear(leitor));
        return linhas;
    }

    /// <summary>Um NULL do banco volta como <c>null</c>.</summary>
    public static string? Texto(SqliteDataReader r, string coluna)
    {
        var indice = r.GetOrdinal(coluna);
        return r.IsDBNull(indice) ? null : r.GetString(indice);
    }

    /// <summary>Um NULL do banco volta como <c>null</c>.</summary>
    public static long? Inteiro(SqliteDataReader r, string coluna)
    {
        var indice = r.GetOrdinal(coluna);
        return r.IsDBNull(indice) ? null : r.GetInt64(indice);
    }

    /// <summary>
    /// The command joins the caller's transaction, which Microsoft.Data.Sqlite demands while one
    /// is open. A null value is bound as SQL NULL.
    /// </summary>
    private static SqliteCommand Comando(SqliteConnection c, SqliteTransaction? tx, string sql, (string Nome, object? Valor)[] parametros)
    {
        var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = sql;
        foreach (var (nome, valor) in parametros)
            cmd.Parameters.AddWithValue(nome, valor ?? DBNull.Value);
        return cmd;
    }
}
