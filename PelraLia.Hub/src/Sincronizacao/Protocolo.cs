namespace PelraLia.Hub.Sincronizacao;

/// <summary>
/// As versões do protocolo e do schema que o Hub fala com a nuvem.
/// </summary>
public static class Protocolo
{
    /// <summary>
    /// These are const, so they are copied into calling assemblies; changing them requires
    /// rebuilding every user.
    /// </summary>
    public const int Versao = 1;
    public const int VersaoDoSchema = 1;
}
