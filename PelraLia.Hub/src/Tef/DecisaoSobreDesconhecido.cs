using System.Text.Json.Nodes;

namespace PelraLia.Hub.Tef;

/// <summary>
/// A decisão do gerente sobre um TEF desconhecido, já lida do request: adotar a transação que o portal da
/// Elgin mostra (com o NSU e o cartão do comprovante) ou desistir.
/// </summary>
public sealed record DecisaoSobreDesconhecido
{
    public required string OperationId { get; init; }
    public required string IdempotencyKey { get; init; }
    public required string AutorizacaoDoGerenteId { get; init; }
    public required string Motivo { get; init; }
    public required DecisaoDoGerente Decisao { get; init; }

    /// <summary>Only an adoption carries these; the cloud refuses an adoption without the card (adoption_incomplete).</summary>
    public string? NsuAdotado { get; init; }
    public string? AutorizacaoAdotada { get; init; }
    public string? CnpjDaCredenciadora { get; init; }
    public string? NomeDaBandeira { get; init; }
    public string? DataHoraLocal { get; init; }
    public FormaTef? Forma { get; init; }
    public int? Parcelas { get; init; }
    public FinanciamentoTef? Financiamento { get; init; }

    internal void Validar()
    {
        var erros = new List<string>();
        Regras.Chave(erros, IdempotencyKey);
        Regras.Uuid(erros, OperationId, "operationId");
        if (string.IsNullOrWhiteSpace(AutorizacaoDoGerenteId))
            erros.Add("managerAuthorizationId: a autorizacao do gerente");
        if (string.IsNullOrWhiteSpace(Motivo) || Motivo.Length > 500)
            erros.Add("reason: de 1 a 500 caracteres");

        if (Decisao == DecisaoDoGerente.Adotar)
        {
            // The same limits as the transaction record (RegistroTef.Saneado), checked instead of
            // cleaned: a manager's typo is refused, never dropped.
            if (NsuAdotado is null || !RegistroTef.LinhaValida(NsuAdotado, 40))
                erros.Add("nsu: o NSU do portal da Elgin, ate 40 caracteres");
            if (AutorizacaoAdotada is not null && !RegistroTef.LinhaValida(AutorizacaoAdotada, 40))
                erros.Add("authorizationCode: ate 40 caracteres");
            if (CnpjDaCredenciadora is not null && !(CnpjDaCredenciadora.Length == 14 && CnpjDaCredenciadora.All(char.IsAsciiDigit)))
                erros.Add("acquirerCnpj: quatorze algarismos");
            if (NomeDaBandeira is not null && !RegistroTef.LinhaValida(NomeDaBandeira, 60))
                erros.Add("brandName: ate 60 caracteres");
            if (DataHoraLocal is not null && !RegistroTef.DataHoraLocalValida(DataHoraLocal))
                erros.Add("providerLocalDateTime: aaaa-mm-ddThh:mm:ss, sem fuso");
            if (Forma != FormaTef.CreditoParcelado && (Parcelas is not null || Financiamento is not null))
                erros.Add("installments/financing: so no credito parcelado");
            else if (Parcelas is not null and not (>= 2 and <= 99))
                erros.Add("installments: o credito parcelado tem de 2 a 99 parcelas");
        }
        else if (NsuAdotado is not null || AutorizacaoAdotada is not null || CnpjDaCredenciadora is not null
                 || NomeDaBandeira is not null || DataHoraLocal is not null || Forma is not null
                 || Parcelas is not null || Financiamento is not null)
        {
            erros.Add("nsu/authorizationCode/acquirerCnpj/brandName/providerLocalDateTime/form/installments/financing: so na adocao");
        }

        Regras.Recusar(erros);
    }

    /// <summary>
    /// What the idempotency hash covers: the decision and the operation it is about, so the same key
    /// on another operation is a conflict.
    /// </summary>
    internal JsonObject Conteudo()
    {
        var conteudo = Payload();
        conteudo["kind"] = "RESOLUTION";
        conteudo["operationId"] = OperationId;
        return conteudo;
    }

    /// <summary>
    /// The payload of <c>tef.pendencia.resolver</c>; the operation goes in the envelope. The card
    /// fields use the names of RegistroTef.ParaJson.
    /// </summary>
    internal JsonObject Payload() => new()
    {
        ["decision"] = Vocabulario.Texto(Decisao),
        ["reason"] = Motivo,
        ["managerAuthorizationId"] = AutorizacaoDoGerenteId,
        ["adopted"] = Decisao == DecisaoDoGerente.Adotar ? new JsonObject
        {
            ["nsu"] = NsuAdotado,
            ["authorizationCode"] = AutorizacaoAdotada,
            ["acquirerCnpj"] = CnpjDaCredenciadora,
            ["brandName"] = NomeDaBandeira,
            ["providerLocalDateTime"] = DataHoraLocal,
            ["form"] = Forma is { } f ? Vocabulario.Texto(f) : null,
            ["installments"] = Parcelas,
            ["financing"] = Financiamento is { } fin ? Vocabulario.Texto(fin) : null,
        } : null,
    };
}
