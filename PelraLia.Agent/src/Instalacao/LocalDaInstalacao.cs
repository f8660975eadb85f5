namespace PelraLia.Agent.Instalacao;

/// <summary>
/// Onde o Conector se instala: em <c>%LocalAppData%\PelraLia\Conector</c>. Cada usuário do
/// computador tem o seu — sem administrador, não há Conector em <c>Program Files</c> —, e o
/// Iniciar, o registro e o "Desinstalar" são de quem instalou.
/// </summary>
public sealed record LocalDaInstalacao(string Pasta)
{
    /// <summary>O nome do executável instalado.</summary>
    public const string NomeDoExecutavel = "ZaldaNia.exe";

    /// <summary>
    /// The path is per user under LocalApplicationData, so no administrator rights are needed.
    /// </summary>
    public static LocalDaInstalacao DoUsuario() => new(Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.LocalApplicationData), "PelraLia", "Conector"));

    public string Bin => Path.Combine(Pasta, "bin");

    public string Executavel => Path.Combine(Bin, NomeDoExecutavel);
}
