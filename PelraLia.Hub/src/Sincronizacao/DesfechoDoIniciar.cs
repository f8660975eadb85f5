using System.Text.Json;
using System.Text.Json.Nodes;
using PelraLia.Hub.Tef;

namespace PelraLia.Hub.Sincronizacao;

/// <summary>
/// O que voltou de <c>tef.iniciar</c> e <c>tef.cancelamento.iniciar</c>: aceitou, ou recusou.
/// </summary>
public sealed record DesfechoDoIniciar
{
    public required TipoDeDesfechoDoIniciar Tipo { get; init; }

    /// <summary>A recusa da nuvem, com codigo e mensagem.</summary>
    public CodigoEMensagem? Recusa { get; init; }

    /// <summary>A impressora do caixa informada pela nuvem no aceite de <c>tef.iniciar</c>.</summary>
    public ImpressoraDoCaixa? Impressora { get; init; }

    /// <summary>A operacao original do cancelamento, fixada no aceite (<c>cancellation.original</c>).</summary>
    public OriginalDoCancelamento? Original { get; init; }

    public static DesfechoDoIniciar SemResposta(string codigo, string mensagem) => new()
    {
        Tipo = TipoDeDesfechoDoIniciar.SemResposta,
        Recusa = CodigoEMensagem.Saneado(codigo, mensagem),
    };

    public static DesfechoDoIniciar Recusado(string codigo, string mensagem) => new()
    {
        Tipo = TipoDeDesfechoDoIniciar.Recusado,
        Recusa = CodigoEMensagem.Saneado(codigo, mensagem),
    };

    /// <summary>Le o resultado; um resultado fora da forma do contrato vira <see cref="FormatException"/>.</summary>
    public static DesfechoDoIniciar DoResultado(string tipo, JsonObject data)
        => TentarLer(tipo, data) ?? throw new FormatException($"o resultado do {tipo} nao tem a forma do contrato");

    /// <summary>O mesmo que <see cref="DoResultado"/>, sem o <c>throw</c>: <c>null</c> devolve "voltou, mas nao e do
    /// contrato" para quem sabe o que significa.</summary>
    public static DesfechoDoIniciar? TentarLer(string tipo, JsonObject data)
    {
        // Only parse and type errors are turned into null; anything else still propagates.
        try { return Ler(tipo, data); }
        catch (Exception e) when (e is InvalidOperationException or FormatException or OverflowException) { return null; }
    }

    private static DesfechoDoIniciar? Ler(string tipo, JsonObject data)
    {
        // A missing or non-boolean "accepted" means the body is not from the contract, which is
        // different from a refusal.
        if (data["accepted"] is not JsonValue { } aceito || aceito.GetValueKind() is not (JsonValueKind.True or JsonValueKind.False))
            return null;

        if (!aceito.GetValue<bool>())
        {
            var recusa = data["refusal"] as JsonObject;
            // A refusal without a code or message still yields a refusal, with default text.
            return Recusado(recusa?["code"]?.GetValue<string>() ?? "refused",
                            recusa?["message"]?.GetValue<string>() ?? "a nuvem recusou");
        }

        if (tipo == TiposDeComando.TefIniciar)
        {
            if (data["payment"] is not JsonObject pag) return null;
            ImpressoraDoCaixa? impressora = null;
            // The printer is optional, but if present it must be fully valid or the whole result
            // is rejected.
            if (pag["receiptPrinter"] is { } p)
            {
                // Name 1 to 256 characters, paper width exactly 58 or 80 mm.
                if (p is not JsonObject { } impressoraJson
                    || impressoraJson["printerName"]?.GetValue<string>() is not { Length: >= 1 and <= 256 } nome
                    || impressoraJson["paperWidthMm"] is not JsonValue { } largura || !largura.TryGetValue<int>(out var mm) || mm is not (58 or 80))
                    return null;
                impressora = new ImpressoraDoCaixa(nome, mm);
            }
            return new() { Tipo = TipoDeDesfechoDoIniciar.Aceito, Impressora = impressora };
        }
        else
        {
            // For a cancellation, every field of the original must be present and valid, or the
            // result is treated as out of contract.
            return data["cancellation"] is JsonObject cancelamento && cancelamento["original"] is JsonObject original
                && original["nsu"]?.GetValue<string>() is { } nsu && RegistroTef.LinhaValida(nsu, 40)
                && original["amount"]?.GetValue<string>() is { } valor && Comum.Dinheiro.TentarLerPositivo(valor) is { } total
                && original["providerLocalDateTime"]?.GetValue<string>() is { } dt && RegistroTef.DataHoraLocalValida(dt)
                ? new() { Tipo = TipoDeDesfechoDoIniciar.Aceito, Original = new OriginalDoCancelamento(nsu, total, dt) }
                : null;
        }
    }
}
