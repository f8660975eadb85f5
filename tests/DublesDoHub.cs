using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;
using PelraLia.Hub.Comum;
using PelraLia.Hub.Journal;
using PelraLia.Hub.Sincronizacao;
using PelraLia.Hub.Tef;

namespace PelraLia.Tests;

/// <summary>Guarda a chave do journal como veio: os testes do hub abrem o SQLCipher sem o DPAPI.</summary>
internal sealed class ProtetorQueNaoProtege : IProtetorDeChave
{
    public byte[] Proteger(byte[] chave) => chave;
    public byte[] Desproteger(byte[] protegida) => protegida;
}

/// <summary>Um token que a nuvem de mentira não confere.</summary>
internal sealed class TokenFixo : ITokenDoHub
{
    public Task<string> Obter(CancellationToken ct) => Task.FromResult("token");
    public void Invalidar() { }
}

/// <summary>
/// O journal de negócio de verdade (SQLCipher numa pasta temporária) com a identidade de um hub pareado já gravada;
/// Dispose fecha o journal e apaga a pasta.
/// </summary>
internal sealed class JournalDeTeste : IDisposable
{
    private readonly string _pasta = Directory.CreateTempSubdirectory("pelralia-hub-").FullName;

    private JournalDeTeste() =>
        Journal = JournalDeNegocio.Abrir(new OpcoesDoJournal { Pasta = _pasta, Protetor = new ProtetorQueNaoProtege() });

    public JournalDeNegocio Journal { get; }

    public IdentidadeDoHub Identidade { get; } = new()
    {
        HubId = Guid.NewGuid().ToString(), TenantId = Guid.NewGuid().ToString(), LojaId = Guid.NewGuid().ToString(),
        FusoDaLoja = "America/Sao_Paulo", PareadoEm = DateTimeOffset.UtcNow,
    };

    public static async Task<JournalDeTeste> Abrir()
    {
        var teste = new JournalDeTeste();
        await RepositorioDaIdentidade.Gravar(teste.Journal, teste.Identidade);
        return teste;
    }

    /// <summary>Uma venda de R$ 10,50 no débito no caixa dado, gravada em CREATED e levada pelo caminho dado.</summary>
    public static string Venda(SqliteConnection c, SqliteTransaction tx, string caixa, MarcaDeTempo marca, params EstadoDaTentativa[] caminho)
    {
        var op = Guid.CreateVersion7().ToString();
        var pedido = new JsonObject { ["amount"] = "10.50" };
        RepositorioTef.Inserir(c, tx, new NovaTentativa
        {
            OperationId = op, Tipo = TipoDeOperacaoTef.Venda, PagamentoId = op, TerminalId = caixa,
            VendaId = Guid.NewGuid().ToString(), IdempotencyKey = "venda-" + op, PayloadHash = TextoCanonico.Hash(pedido),
            Pedido = pedido, DeviceOperationId = Guid.CreateVersion7().ToString(), Valor = 10.50m, Forma = FormaTef.Debito,
        }, marca);
        var de = EstadoDaTentativa.Created;
        foreach (var para in caminho)
        {
            RepositorioTef.Transitar(c, tx, op, de, para, "teste", marca);
            de = para;
        }
        return op;
    }

    public void Dispose()
    {
        Journal.Dispose();
        SqliteConnection.ClearAllPools();
        Directory.Delete(_pasta, recursive: true);
    }
}
