// Stand-in for the municipal NFS-e web service: starts ServidorNfse on 127.0.0.1 until stopped.
if (args.Length < 2)
{
    Console.Error.WriteLine("uso: dotnet run --project stubs/webservice -- <porta> <login>:<senha>:<inscrição municipal> [mais contas]");
    return 1;
}
new webservice.ServidorNfse(int.Parse(args[0]), args.Skip(1)).Iniciar();
Console.WriteLine($"Web service NFS-e (stand-in) ouvindo em http://127.0.0.1:{args[0]}/ até ser parado (Ctrl+C)");
Thread.Sleep(Timeout.Infinite);
return 0;
