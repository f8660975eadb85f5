/*
 * Keeps the hub's ECDSA P-256 key pair, which signs challenge text and is stored on disk only
 * after passing through an IProtetorDeChave. A key comes either from Gerar or from Carregar, which
 * reads what Gravar wrote; callers then use ChavePublica and Assinar and must dispose the instance
 * to release the ECDsa.
 */
using System.Security.Cryptography;
using System.Text;
using PelraLia.Hub.Journal;

namespace PelraLia.Hub.Pareamento;

/// <summary>A chave do lado do hub: uma ECDSA P-256, protegida em repouso como qualquer outra.</summary>
public sealed class ChaveDoHub : IDisposable
{
    public const string NomeDoArquivo = "hub.chave-privada";
    public const string Algoritmo = "ECDSA_P256_SHA256";
    public const string Proposito = "pelralia:hub-token:v1";

    private readonly ECDsa _ecdsa;

    private ChaveDoHub(ECDsa ecdsa)
    {
        _ecdsa = ecdsa;
    }

    public static ChaveDoHub Gerar()
    {
        // Each call creates a new random key, so any previously published public key no longer
        // matches.
        return new ChaveDoHub(ECDsa.Create(ECCurve.NamedCurves.nistP256));
    }

    /// <summary>
    /// The public key is exported as DER SubjectPublicKeyInfo and then turned into base64url text.
    /// </summary>
    public string ChavePublica => Base64Url(_ecdsa.ExportSubjectPublicKeyInfo());

    /// <summary>O texto que se assina: os quatro campos separados por LF.</summary>
    public static string TextoDoDesafio(string hubId, string challengeId, string nonce)
    {
        // For hubId "h", challengeId "c" and nonce "n", the signed text is
        // "pelralia:hub-token:v1\nh\nc\nn".
        return string.Join("\n", Proposito, hubId, challengeId, nonce);
    }

    public string Assinar(string texto)
    {
        // The fixed-field format gives 64 bytes (r then s) for P-256, so Base64Url yields 86
        // characters.
        return Base64Url(_ecdsa.SignData(Encoding.UTF8.GetBytes(texto),
            HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation));
    }

    public void Gravar(string pasta, IProtetorDeChave protetor)
    {
        Directory.CreateDirectory(pasta);
        var caminho = Path.Combine(pasta, NomeDoArquivo);
        // These are the unprotected private key bytes; the finally block zeroes them even if
        // protecting or writing throws.
        var pkcs8 = _ecdsa.ExportPkcs8PrivateKey();
        try
        {
            // Escreve e troca o arquivo: uma queda não deixa meio arquivo para ler.
            var temporario = caminho + ".novo";
            using (var fs = new FileStream(temporario, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            {
                fs.Write(protetor.Proteger(pkcs8));
                // Flushing to the disk before the move means the renamed file already holds the
                // whole content.
                fs.Flush(true);
            }
            // With overwrite set, the move replaces an existing key file.
            File.Move(temporario, caminho, overwrite: true);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(pkcs8);
        }
    }

    /// <summary>A chave guardada, ou nulo se não houver nenhuma.</summary>
    public static ChaveDoHub? Carregar(string pasta, IProtetorDeChave protetor)
    {
        var caminho = Path.Combine(pasta, NomeDoArquivo);
        if (!File.Exists(caminho))
        {
            return null;
        }
        // If Desproteger throws, the exception propagates and there are no decrypted bytes to
        // zero.
        var pkcs8 = protetor.Desproteger(File.ReadAllBytes(caminho));
        try
        {
            var ecdsa = ECDsa.Create();
            ecdsa.ImportPkcs8PrivateKey(pkcs8, out _);
            // Only the key size is checked here.
            if (ecdsa.KeySize != 256)
            {
                ecdsa.Dispose();
                throw new CryptographicException("a chave do hub nao e ECDSA P-256");
            }
            return new ChaveDoHub(ecdsa);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(pkcs8);
        }
    }

    /// <summary>
    /// For example, "ab+/==" becomes "ab-_".
    /// </summary>
    public static string Base64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    public void Dispose()
    {
        _ecdsa.Dispose();
    }
}
