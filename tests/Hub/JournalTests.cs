/*
 * Checks that the business journal opens encrypted and at the current schema version, and that it
 * refuses a key protected with a different mask. Each test instance gets its own temporary folder,
 * which Dispose deletes. Opcoes points the journal at that folder and uses an XOR protector.
 */
using System.Text;
using PelraLia.Hub.Journal;
using Xunit;

namespace PelraLia.Tests.Hub;

public sealed class JournalTests : IDisposable
{
    private readonly string _pasta = Directory.CreateTempSubdirectory("pelralia-journal-").FullName;

    public void Dispose() => Directory.Delete(_pasta, recursive: true);

    [Fact]
    public async Task AbreCifradoEMigrado()
    {
        using (var journal = JournalDeNegocio.Abrir(Opcoes(0x5A)))
        {
            Assert.False(string.IsNullOrWhiteSpace(journal.VersaoDaCifra));
            Assert.Equal(MigracoesDoJournal.VersaoAtual, await journal.VersaoDoSchema());
        }

        // Um SQLite sem cifra começa pelo cabeçalho em claro.
        var cabecalho = File.ReadAllBytes(Path.Combine(_pasta, "hub.db"))[..16];
        // A plain SQLite file starts with these 16 header bytes, so hub.db must not start with
        // them.
        Assert.NotEqual("SQLite format 3\0", Encoding.ASCII.GetString(cabecalho));
    }

    [Fact]
    public void OutraChaveERecusada()
    {
        // The first open stores the key protected with mask 0x5A. Reopening with mask 0x33
        // unprotects it into other bytes.
        JournalDeNegocio.Abrir(Opcoes(0x5A)).Dispose();

        var falha = Assert.Throws<JournalIndisponivel>(() => JournalDeNegocio.Abrir(Opcoes(0x33)));
        Assert.Equal(MotivoDoJournal.ChaveIlegivel, falha.Motivo);
    }

    private OpcoesDoJournal Opcoes(byte mascara) => new() { Pasta = _pasta, Protetor = new ProtetorDeTeste(mascara) };

    /// <summary>Protege com um XOR: outra máscara desprotege a mesma chave em outros bytes.</summary>
    private sealed class ProtetorDeTeste(byte mascara) : IProtetorDeChave
    {
        /// <summary>
        /// XOR is its own inverse, so Desproteger reuses Proteger. With mask 0x5A, byte 0x01
        /// becomes 0x5B and returns to 0x01. Mask 0x33 would turn 0x5B into 0x68 instead.
        /// </summary>
        public byte[] Proteger(byte[] chave) => chave.Select(b => (byte)(b ^ mascara)).ToArray();

        public byte[] Desproteger(byte[] protegida) => Proteger(protegida);
    }
}
