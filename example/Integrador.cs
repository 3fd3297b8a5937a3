// The host's part, as the integrator does it: creates the plug-in and calls it with a request read from an XML file.
using System;
using System.Globalization;
using System.IO;
using System.Xml.Serialization;
using nfsecomum;
using nfsetipos;

public static class Integrador
{
    /// <summary>
    /// Takes the operation alone, which is enough for Versao, or the operation, the XML file and
    /// the URL. Any other count prints the usage and exits with 1, and with one argument the file
    /// and URL are passed on as null.
    /// </summary>
    public static int Main(string[] args)
    {
        if (args.Length != 1 && args.Length != 3)
        {
            Console.Error.WriteLine("uso: dotnet run -- <operação> [<arquivo.xml> <url>]");
            return 1;
        }
        Console.WriteLine(Executar(args[0], args.Length == 3 ? args[1] : null, args.Length == 3 ? args[2] : null));
        return 0;
    }

    // o integrador roda em pt-BR
    public static IPluginSolucao CriarPlugin()
    {
        // Sets the current thread's culture before the plug-in exists, so culture-dependent
        // formatting inside it follows pt-BR: a decimal 0.65 printed with ToString() reads "0,65".
        CultureInfo.CurrentCulture = new CultureInfo("pt-BR");
        return new plugins.plugin_sigiss_valinhos_rtc();
    }

    /// <summary>
    /// The file's root element must match T's XML root, by default its type name such as
    /// BeltaroEnviarLoteRpsEnvio, or Deserialize throws. The using block closes the stream either
    /// way.
    /// </summary>
    public static T Ler<T>(string arquivo)
    {
        using (var leitor = File.OpenRead(arquivo))
            return (T)new XmlSerializer(typeof(T)).Deserialize(leitor);
    }

    /// <summary>
    /// A new plug-in serves each call, always with a null certificate. Versao and unknown names
    /// return their own text; the other operations return what the plug-in left in resposta, which
    /// stays empty if it is never assigned.
    /// </summary>
    public static string Executar(string operacao, string arquivo, string url)
    {
        IPluginSolucao plugin = CriarPlugin();
        string resposta = "";
        switch (operacao)
        {
            case "Versao":
                string versao = "", producao = "", homologacao = "";
                plugin.Versao(ref versao);
                plugin.RetornaURLs(ref producao, ref homologacao);
                return $"Versão: {versao}\nProdução: {producao}\nHomologação: {homologacao}";
            case "EnviarLoteRps":
                plugin.BeltaroEnviarLoteRps(Ler<BeltaroEnviarLoteRpsEnvio>(arquivo), url, null, ref resposta);
                break;
            case "EnviarLoteRpsSincrono":
                plugin.BeltaroEnviarLoteRpsSincrono(Ler<BeltaroEnviarLoteRpsEnvio>(arquivo), url, null, 3, 1000, ref resposta);
                break;
            case "ConsultarLoteRps":
                plugin.BeltaroConsultarLoteRps(Ler<BeltaroConsultarLoteRpsEnvio>(arquivo), url, null, ref resposta);
                break;
            case "ConsultarNfseRps":
                plugin.BeltaroConsultarNfseRps(Ler<BeltaroConsultarNfseRpsEnvio>(arquivo), url, null, ref resposta);
                break;
            case "ConsultarNfse":
                plugin.BeltaroConsultarNfse(Ler<BeltaroConsultarNfseEnvio>(arquivo), url, null, ref resposta);
                break;
            case "CancelarNfse":
                plugin.BeltaroCancelarNfse(Ler<BeltaroCancelarNfseEnvio>(arquivo), url, null, ref resposta);
                break;
            default:
                return "Operação desconhecida: " + operacao;
        }
        return resposta;
    }
}
