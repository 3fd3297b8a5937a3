// Stand-in for the municipal NFS-e web service that the plug-in calls, which can't be reached from here:
// login, sending a note, querying it by RPS or by its number, and cancelling it, with the notes kept in memory.
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace webservice;

public class ServidorNfse
{
    private class Conta
    {
        public string Login = "", Senha = "", InscricaoMunicipal = "";
        public List<XElement> Notas = new();
    }

    private static readonly string[] obrigatorios = { "rps", "serie_rps", "data_emissao", "cnpj_cpf_destinatario", "razao_social_destinatario", "valor_nf", "id_codigo_servico", "descricao" };
    private const string naoEncontrada = "Erro: nota não encontrada";

    private readonly Dictionary<string, Conta> contas = new();
    private readonly Dictionary<string, Conta> tokens = new();
    private readonly HttpListener ouvinte = new();

    // cada conta: "login:senha:inscrição municipal"
    public ServidorNfse(int porta, IEnumerable<string> contasLoginSenhaIm)
    {
        foreach (var partes in contasLoginSenhaIm.Select(c => c.Split(':')))
            contas[partes[0]] = new Conta { Login = partes[0], Senha = partes[1], InscricaoMunicipal = partes[2] };
        ouvinte.Prefixes.Add($"http://127.0.0.1:{porta}/");
    }

    public void Iniciar()
    {
        ouvinte.Start();
        new Thread(Atender) { IsBackground = true }.Start();
    }

    public void Parar() => ouvinte.Close();

    private void Atender()
    {
        while (true)
        {
            HttpListenerContext contexto;
            try { contexto = ouvinte.GetContext(); }
            catch (Exception erro) when (erro is HttpListenerException || erro is ObjectDisposedException) { return; }
            var (status, corpo) = Responder(contexto.Request);
            contexto.Response.StatusCode = status;
            contexto.Response.ContentType = (corpo.StartsWith("<") ? "application/xml" : "text/plain") + "; charset=utf-8";
            contexto.Response.OutputStream.Write(Encoding.UTF8.GetBytes(corpo));
            contexto.Response.Close();
        }
    }

    private (int, string) Responder(HttpListenerRequest pedido)
    {
        var caminho = Regex.Replace(pedido.Url!.AbsolutePath, "/+", "/");
        var corpo = new StreamReader(pedido.InputStream, Encoding.UTF8).ReadToEnd();
        if (pedido.HttpMethod == "POST" && caminho == "/rest/login")
            return Login(corpo);
        if (!tokens.TryGetValue(pedido.Headers["AUTHORIZATION"] ?? "", out var conta))
            return (401, "Erro: token ausente ou inválido");
        if (pedido.HttpMethod == "POST" && caminho == "/rest/nfes")
            return Emitir(conta, corpo);
        if (pedido.HttpMethod != "GET")
            return (404, "Erro: caminho desconhecido");
        string[]? valores;
        if ((valores = Rota(caminho, "/rest/nfes/pegaxml/([^/]+)/serierps/([^/]+)")) != null)
            return Mostrar(Buscar(conta, "rps", valores[0], valores[1]));
        if ((valores = Rota(caminho, "/rest/nfes/pegaxmlpelonumeronf/([^/]+)/serienf/([^/]+)")) != null)
            return Mostrar(Buscar(conta, "numero_nf", valores[0], valores[1]));
        if ((valores = Rota(caminho, "/rest/nfes/cancela/([^/]+)/serie/([^/]+)/motivo/([^/]+)")) != null)
            return Cancelar(Buscar(conta, "numero_nf", valores[0], valores[1]));
        return (404, "Erro: caminho desconhecido");
    }

    private static string[]? Rota(string caminho, string modelo)
    {
        var achado = Regex.Match(caminho, "^" + modelo + "$");
        return achado.Success ? achado.Groups.Values.Skip(1).Select(g => Uri.UnescapeDataString(g.Value)).ToArray() : null;
    }

    private (int, string) Login(string corpo)
    {
        Dictionary<string, string>? dados = null;
        try { dados = JsonSerializer.Deserialize<Dictionary<string, string>>(corpo); }
        catch (JsonException) { }
        if (dados == null || !dados.TryGetValue("login", out var login) || !contas.TryGetValue(login, out var conta)
            || !dados.TryGetValue("senha", out var senha) || senha != conta.Senha)
            return (401, "Erro: login ou senha inválidos");
        var token = Guid.NewGuid().ToString("N");
        tokens[token] = conta;
        return (200, token);
    }

    private (int, string) Emitir(Conta conta, string corpo)
    {
        XElement nota;
        try { nota = XElement.Parse(corpo); }
        catch (XmlException erro) { return (400, "Erro: XML inválido: " + erro.Message); }
        string Campo(string nome) => nota.Element(nome)?.Value ?? "";
        if (Campo("cnpj_cpf_prestador") != conta.Login)
            return (400, $"Erro: o prestador {Campo("cnpj_cpf_prestador")} não é o do login {conta.Login}");
        var faltando = obrigatorios.Where(c => Campo(c) == "").ToList();
        if (faltando.Count > 0)
            return (400, "Erro: campos obrigatórios não informados: " + string.Join(", ", faltando));
        if (Buscar(conta, "rps", Campo("rps"), Campo("serie_rps")) != null)
            return (400, $"Erro: RPS {Campo("rps")} série {Campo("serie_rps")} já enviado");
        nota.SetElementValue("numero_nf", conta.Notas.Count + 1);
        nota.SetElementValue("codigo", Guid.NewGuid().ToString("N").Substring(0, 8).ToUpperInvariant());
        nota.SetElementValue("cancelada", "N");
        conta.Notas.Add(nota);
        var retorno = new XElement("retorno", new[] { "numero_nf", "serie_rps", "rps", "data_emissao", "cnpj_cpf_prestador" }.Select(c => nota.Element(c)),
            new XElement("im_prestador", conta.InscricaoMunicipal));
        return (200, retorno.ToString(SaveOptions.DisableFormatting));
    }

    // a nota da conta com esse rps ou numero_nf e a série do seu RPS (esta imitação dá à nota a série do RPS)
    private static XElement? Buscar(Conta conta, string campo, string valor, string serie) =>
        conta.Notas.FirstOrDefault(n => n.Element(campo)?.Value == valor && string.Equals(n.Element("serie_rps")?.Value, serie, StringComparison.OrdinalIgnoreCase));

    private static (int, string) Mostrar(XElement? nota) =>
        nota == null ? (404, naoEncontrada) : (200, nota.ToString(SaveOptions.DisableFormatting));

    private static (int, string) Cancelar(XElement? nota)
    {
        if (nota == null)
            return (404, naoEncontrada);
        if (nota.Element("cancelada")?.Value == "S")
            return (400, "Erro: nota já cancelada");
        nota.SetElementValue("cancelada", "S");
        return (200, "Nota cancelada com sucesso");
    }
}
