namespace PelraLia.Hub.Sincronizacao;

/// <summary>
/// A espera entre tentativas: dobra a cada falha, a partir de <see cref="Inicial"/>, ate o <see cref="Teto"/>.
/// </summary>
public static class EsperaCrescente
{
    public static readonly TimeSpan Inicial = TimeSpan.FromSeconds(1);
    public static readonly TimeSpan Teto = TimeSpan.FromMinutes(5);

    public static TimeSpan Depois(int tentativas)
    {
        // The exponent is clamped to 0..30, so zero or negative tries wait one second and huge
        // counts cannot overflow Math.Pow.
        var expoente = Math.Clamp(tentativas - 1, 0, 30);
        var milissegundos = Inicial.TotalMilliseconds * Math.Pow(2, expoente);
        // For example 3 tries gives 1s*2^2 = 4s; from 9 tries on, 256s*2 = 512s passes the
        // 5-minute cap.
        return milissegundos >= Teto.TotalMilliseconds ? Teto : TimeSpan.FromMilliseconds(milissegundos);
    }
}
