namespace PelraLia.Agent.Http;

/// <summary>CORS e a barreira contra DNS rebinding.
///
/// O conector escuta em 127.0.0.1, então nenhuma rede chega até ele; mas o navegador do
/// caixa pode mandar o pedido e ler a resposta dele. O host é conferido na mão, com a
/// porta; a origem tem que ser aceita pela <see cref="PoliticaDeOrigens"/>.</summary>
public static class GuardaDeOrigem
{
    public static void Aplicar(WebApplication app, PoliticaDeOrigens politica, int porta)
    {
        app.Use(async (contexto, proximo) =>
        {
            var pedido = contexto.Request;
            var resposta = contexto.Response;

            // O DNS rebinding aponta um domínio mau para 127.0.0.1 e o navegador manda o
            // pedido com esse domínio no Host. Por isso só passa o Host que for 127.0.0.1,
            // localhost ou [::1], na porta do conector (ou na porta local da conexão,
            // quando a porta não foi dada).
            var portaEsperada = porta > 0 ? porta : contexto.Connection.LocalPort;
            // The host check runs before anything else, including preflight, so a rebound domain
            // never gets CORS headers.
            if (!HostPermitido(pedido.Host, portaEsperada))
            {
                resposta.StatusCode = StatusCodes.Status403Forbidden;
                await resposta.WriteAsJsonAsync(new ProblemView(
                    "host_not_allowed",
                    "o Vital Conector so atende por 127.0.0.1, localhost ou [::1], na porta dele"));
                return;
            }

            var origem = pedido.Headers.Origin.ToString();
            var temOrigem = !string.IsNullOrEmpty(origem);
            // No Origin header is not a refusal by itself; only a present but rejected origin is
            // refused here.
            var permitida = temOrigem && politica.Permite(origem);

            if (temOrigem && !permitida)
            {
                resposta.StatusCode = StatusCodes.Status403Forbidden;
                await resposta.WriteAsJsonAsync(new ProblemView(
                    "origin_not_allowed",
                    $"a origem {origem} nao pode usar o agente do caixa"));
                return;
            }

            if (permitida)
            {
                // The exact origin is echoed, never "*", and Vary tells caches the answer differs
                // per origin.
                resposta.Headers.AccessControlAllowOrigin = origem;
                resposta.Headers.Vary = "Origin";
                if (pedido.Headers.ContainsKey("Access-Control-Request-Private-Network"))
                    resposta.Headers["Access-Control-Allow-Private-Network"] = "true";
                if (pedido.Headers.ContainsKey("Access-Control-Request-Local-Network"))
                    resposta.Headers["Access-Control-Allow-Local-Network"] = "true";
            }

            if (HttpMethods.IsOptions(pedido.Method))
            {
                // A preflight without an allowed origin, including one with no Origin, is refused
                // with an empty 403.
                if (!permitida)
                {
                    resposta.StatusCode = StatusCodes.Status403Forbidden;
                    return;
                }

                resposta.Headers.AccessControlAllowMethods = "GET, POST, DELETE, OPTIONS";
                resposta.Headers.AccessControlAllowHeaders = "content-type, idempotency-key";
                // Browsers may cache this preflight answer for 600 seconds.
                resposta.Headers.AccessControlMaxAge = "600";
                resposta.StatusCode = StatusCodes.Status204NoContent;
                return;
            }

            // imprimir e cancelar são ações do caixa: pedido sem Origin (depurador,
            // script) fica de fora. O que só consulta — trabalho, impressoras,
            // balança — continua valendo sem a origem do navegador.
            if (!temOrigem && (HttpMethods.IsPost(pedido.Method) || HttpMethods.IsDelete(pedido.Method)))
            {
                resposta.StatusCode = StatusCodes.Status403Forbidden;
                await resposta.WriteAsJsonAsync(new ProblemView(
                    "origin_required",
                    "imprimir e cancelar so a partir da frente de caixa (o pedido veio sem origem)"));
                return;
            }

            await proximo(contexto);
        });
    }

    public static bool HostPermitido(HostString host, int porta) =>
        host.HasValue
        && host.Port == porta
        && (host.Host.Equals("127.0.0.1", StringComparison.Ordinal)
            || host.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase)
            || host.Host.Equals("[::1]", StringComparison.Ordinal));
}
