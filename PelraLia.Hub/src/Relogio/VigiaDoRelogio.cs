namespace PelraLia.Hub.Relogio;

/// <summary>O desvio entre o relógio do hub e o da nuvem. Passou do limite, nada
/// se COMEÇA; o que já começou segue, porque um pagamento não pode morrer no meio
/// por causa de uma medida errada.</summary>
public sealed class VigiaDoRelogio
{
    /// <summary>
    /// Above one minute of drift in either direction the clock is only a warning; payments may
    /// still start.
    /// </summary>
    public static readonly TimeSpan LimiteDeAviso = TimeSpan.FromMinutes(1);
    /// <summary>
    /// Only drift strictly above five minutes blocks new payments; exactly five still counts as a
    /// warning.
    /// </summary>
    public static readonly TimeSpan LimiteDeBloqueio = TimeSpan.FromMinutes(5);

    private TimeProvider _relogio;
    private readonly Lock _trava = new();
    private TimeSpan? _desvio;
    private DateTimeOffset? _medidoEm;

    public VigiaDoRelogio(TimeProvider relogio)
    {
        _relogio = relogio;
    }

    public TimeSpan? Desvio
    {
        get { using (_trava.EnterScope()) return _desvio; }
    }

    public DateTimeOffset? MedidoEm
    {
        get { using (_trava.EnterScope()) return _medidoEm; }
    }

    public SituacaoDoRelogio Situacao => Classificar(Desvio);

    public bool PermiteComecarTef => Situacao != SituacaoDoRelogio.ForaDoLimite;

    /// <param name="horaDoServidor">A hora informada pela nuvem.</param>
    /// <param name="enviadoEm">Quando a requisição saiu, na hora do hub.</param>
    /// <param name="recebidoEm">Quando a resposta voltou, na hora do hub.</param>
    public void Registrar(DateTimeOffset horaDoServidor, DateTimeOffset enviadoEm, DateTimeOffset recebidoEm)
    {
        // Assumes the request and the response took equal time, so the server read its clock at
        // the midpoint. Example: sent at 10:00:00, received at 10:00:02, server said 10:00:31, so
        // the drift is +30 s.
        var aoMeioDoCaminho = enviadoEm + (recebidoEm - enviadoEm) / 2;
        using (_trava.EnterScope())
        {
            _desvio = horaDoServidor - aoMeioDoCaminho;
            // The time of measurement is taken from the injected provider, not from the times
            // passed in.
            _medidoEm = _relogio.GetUtcNow();
        }
    }

    public static SituacaoDoRelogio Classificar(TimeSpan? desvio)
    {
        if (desvio is not { } d)
        {
            // With no measurement yet, payments are still allowed to start.
            return SituacaoDoRelogio.SemMedida;
        }

        // Duration drops the sign, so a hub running ahead is judged the same as one running
        // behind.
        var grau = d.Duration();
        if (grau > LimiteDeBloqueio)
        {
            return SituacaoDoRelogio.ForaDoLimite;
        }
        return grau > LimiteDeAviso ? SituacaoDoRelogio.Aviso : SituacaoDoRelogio.Certo;
    }
}
