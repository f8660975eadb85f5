// Stand-in program: serves, on 127.0.0.1, what ZaldaNia calls of the Elgin E1_Connect (E1Connect.cs) and
// of the PelraLia cloud (Nuvem.cs), neither of which is on this machine.
//   dotnet run --project stubs/Servicos -- --e1-porta 2001 --nuvem-porta 5081 --codigos ABCD-2345
using System.Net;
using PelraLia.Stubs;

string Opcao(string nome, string padrao)
{
    var i = Array.IndexOf(args, nome);
    return i >= 0 && i + 1 < args.Length ? args[i + 1] : padrao;
}

WebApplication Servidor(int porta)
{
    var builder = WebApplication.CreateSlimBuilder();
    builder.WebHost.ConfigureKestrel(o => o.Listen(IPAddress.Loopback, porta));
    builder.Logging.SetMinimumLevel(LogLevel.Warning);
    return builder.Build();
}

var e1 = Servidor(int.Parse(Opcao("--e1-porta", "2001")));
E1Connect.Mapear(e1);

var nuvem = Servidor(int.Parse(Opcao("--nuvem-porta", "5081")));
Nuvem.Mapear(nuvem, Opcao("--codigos", "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));

await Task.WhenAll(e1.StartAsync(), nuvem.StartAsync());
Console.WriteLine($"E1_Connect em {e1.Urls.First()}/tef/v1/, nuvem em {nuvem.Urls.First()}");
await Task.WhenAll(e1.WaitForShutdownAsync(), nuvem.WaitForShutdownAsync());
