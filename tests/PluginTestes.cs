/*
 * Drives the plug-in through Integrador.Executar, the host's own path, against a ServidorNfse
 * started on a free loopback port. xUnit builds and disposes a new instance of this class for
 * every test, so each test starts with an empty server whose first note gets number 1. Checks run
 * on two sides: the answer text the plug-in returns, and, through NotaRecebida, the note as the
 * server stored it. Tests that query or cancel must send with EnviarLoteRps first, because the
 * server only knows notes sent in the same test.
 */
using System.Net;
using System.Net.Sockets;
using System.Xml.Linq;
using nfsetipos;
using webservice;
using Xunit;

// O plug-in chamado como o integrador o chama (example/Integrador), contra a imitação do web service
// iniciada a cada teste numa porta livre; os pedidos vêm dos arquivos de entrada do exemplo.
public class PluginTestes : IDisposable
{
    private readonly ServidorNfse servidor;
    private readonly string url;

    public PluginTestes()
    {
        // Binding to port 0 lets the system pick a free port, which is read and released so that
        // ServidorNfse can listen on it.
        var sonda = new TcpListener(IPAddress.Loopback, 0);
        sonda.Start();
        var porta = ((IPEndPoint)sonda.LocalEndpoint).Port;
        sonda.Stop();
        // The login equals the provider CNPJ because Emitir refuses a note whose
        // cnpj_cpf_prestador differs from the login; 0012345 comes back in the cancellation
        // confirmation.
        servidor = new ServidorNfse(porta, new[] { "11222333000181:segredo:0012345" });
        servidor.Iniciar();
        url = $"http://127.0.0.1:{porta}";
    }

    public void Dispose() => servidor.Parar();

    /// <summary>
    /// The request file is the operation name plus .xml, with Sincrono removed, so
    /// EnviarLoteRpsSincrono reads EnviarLoteRps.xml from the working directory.
    /// </summary>
    private string Executar(string operacao) => Integrador.Executar(operacao, operacao.Replace("Sincrono", "") + ".xml", url);

    // a nota como o web service a guardou
    private XElement NotaRecebida(string rps)
    {
        // Gets a token through the plug-in's own LoginSistema, then reads the note straight from
        // the server with series A. A missing note makes GetStringAsync fail, and .Result rethrows
        // that wrapped in an AggregateException.
        var token = new plugins.plugin_sigiss_valinhos_rtc().LoginSistema("11222333000181", "segredo", url);
        using var cliente = new HttpClient();
        cliente.DefaultRequestHeaders.Add("AUTHORIZATION", token);
        return XElement.Parse(cliente.GetStringAsync($"{url}/rest/nfes/pegaxml/{rps}/serierps/A").Result);
    }

    private XElement EnviarAlterado(string rps, Action<tcInfDeclaracaoPrestacaoServico> alterar)
    {
        var envio = Integrador.Ler<BeltaroEnviarLoteRpsEnvio>("EnviarLoteRps.xml");
        var inf = envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico;
        // The RPS and the first complement get the same number, since the complement is matched by
        // number, series and type. A new number per call also keeps the server from refusing a
        // repeated RPS within one test.
        inf.Rps.IdentificacaoRps.Numero = envio.ComplementoRps[0].Numero = rps;
        alterar(inf);
        string resposta = "";
        Integrador.CriarPlugin().BeltaroEnviarLoteRps(envio, url, null, ref resposta);
        Assert.Contains($"<Protocolo>{rps}.A</Protocolo>", resposta);
        return NotaRecebida(rps);
    }

    [Fact]
    public void EnviarLoteRps_da_o_protocolo_e_envia_a_nota_convertida()
    {
        Assert.Contains("<NumeroLote>1</NumeroLote><DataRecebimento>2026-12-13T00:00:00</DataRecebimento><Protocolo>1.A</Protocolo>", Executar("EnviarLoteRps"));
        var nota = NotaRecebida("1");
        Assert.Equal("11222333000181", nota.Element("cnpj_cpf_prestador").Value);
        Assert.Equal("Cliente Exemplo Ltda", nota.Element("razao_social_destinatario").Value);
        Assert.Equal("000004567", nota.Element("im_destinatario").Value);
        // The stored values show the formats the plug-in sends: the date as day/month/year and
        // amounts with a decimal comma and two places.
        Assert.Equal("13/12/2026", nota.Element("data_emissao").Value);
        Assert.Equal("1000,00", nota.Element("valor_nf").Value);
        Assert.Equal("0,65", nota.Element("aliq_pis").Value);
        Assert.Equal("Brasil", nota.Element("pais_destinatario").Value);
    }

    [Fact]
    public void EnviarLoteRpsSincrono_nao_e_implementado()
    {
        var resposta = Executar("EnviarLoteRpsSincrono");
        Assert.StartsWith("<EnviarLoteRpsResposta", resposta);
        Assert.Contains("não implementada", resposta);
    }

    [Fact]
    public void ConsultarLoteRps_acha_a_nota_pelo_protocolo()
    {
        Executar("EnviarLoteRps");
        // The verification code is random, eight characters of a new Guid drawn by the server, so
        // it is read back before the expected text is built. That text also holds a line break
        // after <ListaNfse>.
        var codigo = NotaRecebida("1").Element("codigo").Value;
        Assert.Contains($"<Situacao>4</Situacao><ListaNfse>\n<CompNfse><Nfse><InfNfse><Numero>1</Numero><CodigoVerificacao>{codigo}</CodigoVerificacao>", Executar("ConsultarLoteRps"));
    }

    [Fact]
    public void ConsultarNfseRps_acha_a_nota_pelo_rps()
    {
        Executar("EnviarLoteRps");
        var codigo = NotaRecebida("1").Element("codigo").Value;
        Assert.Contains($"<Numero>1</Numero><CodigoVerificacao>{codigo}</CodigoVerificacao><DataEmissao>2026-12-13T00:00:00</DataEmissao>", Executar("ConsultarNfseRps"));
    }

    [Fact]
    public void ConsultarNfse_acha_a_nota_pelo_numero_na_serie_configurada()
    {
        Executar("EnviarLoteRps");
        var codigo = NotaRecebida("1").Element("codigo").Value;
        Assert.Contains($"<ListaNfse><CompNfse><Nfse><InfNfse><Numero>1</Numero><CodigoVerificacao>{codigo}</CodigoVerificacao>", Executar("ConsultarNfse"));
    }

    [Fact]
    public void CancelarNfse_confirma_o_cancelamento()
    {
        Executar("EnviarLoteRps");
        Assert.Contains("<Confirmacao><Pedido><InfPedidoCancelamento><IdentificacaoNfse><Numero>1</Numero><CpfCnpj><Cnpj>11222333000181</Cnpj></CpfCnpj><InscricaoMunicipal>0012345</InscricaoMunicipal><CodigoMunicipio>3556206</CodigoMunicipio>", Executar("CancelarNfse"));
        Assert.Equal("S", NotaRecebida("1").Element("cancelada").Value);
    }

    [Fact]
    public void Versao_e_RetornaURLs()
    {
        Assert.Equal("Versão: 1\nProdução: https://wsmunicipio.sigissweb.com/\nHomologação: https://wshml.sigissweb.com/", Executar("Versao"));
    }

    [Fact]
    public void Nota_recusada_pelo_web_service_volta_como_E99_com_a_mensagem()
    {
        Executar("EnviarLoteRps");
        // The second send repeats RPS 1 series A, which the server refuses with status 400; its
        // message comes back inside an E99 entry.
        Assert.Contains("<Codigo>E99</Codigo><Mensagem>Erro: RPS 1 série A já enviado</Mensagem>", Executar("EnviarLoteRps"));
    }

    [Fact]
    public void Conexao_que_cai_no_envio_volta_como_E99()
    {
        // no lugar do web service, um que aceita o login e fecha a conexão do envio sem responder
        var ouvinte = new TcpListener(IPAddress.Loopback, 0);
        ouvinte.Start();
        // The thread serves exactly two connections. The first, taken as the login, gets a fixed
        // 200 reply whose five-byte body is the token; the second, the send, is closed with no
        // reply.
        new Thread(() =>
        {
            using (var login = ouvinte.AcceptSocket())
            {
                login.Send("HTTP/1.1 200 OK\r\nContent-Length: 5\r\nConnection: close\r\n\r\ntoken"u8);
                // Half-closing and then reading until the client closes lets the reply be
                // delivered rather than cut by a reset while request bytes are still unread.
                login.Shutdown(SocketShutdown.Send);
                while (login.Receive(new byte[4096]) > 0) { }
            }
            ouvinte.AcceptSocket().Close();
        }) { IsBackground = true }.Start();
        var resposta = Integrador.Executar("EnviarLoteRps", "EnviarLoteRps.xml", $"http://127.0.0.1:{((IPEndPoint)ouvinte.LocalEndpoint).Port}");
        ouvinte.Stop();
        Assert.Matches("<Codigo>E99</Codigo><Mensagem>.+</Mensagem>", resposta);
    }

    [Fact]
    public void Protocolo_rps_e_numero_desconhecidos_dao_E99()
    {
        // Nothing was sent, so each query misses. ConsultarLoteRps answers with its own message,
        // while the other two carry the server's 404 text after "Erro ao efetuar consulta: ".
        Assert.Contains("<Situacao>1</Situacao><ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo><Mensagem>Nota não encontrada", Executar("ConsultarLoteRps"));
        Assert.Contains("<Codigo>E99</Codigo><Mensagem>Erro ao efetuar consulta: Erro: nota não encontrada", Executar("ConsultarNfseRps"));
        Assert.Contains("<Codigo>E99</Codigo><Mensagem>Erro ao efetuar consulta: Erro: nota não encontrada", Executar("ConsultarNfse"));
    }

    [Fact]
    public void Cancelar_duas_vezes_ou_numero_nunca_emitido_da_E99()
    {
        Executar("EnviarLoteRps");
        Executar("CancelarNfse");
        Assert.Contains("<Codigo>E99</Codigo><Mensagem>Erro ao efetuar cancelamento: Erro: nota já cancelada", Executar("CancelarNfse"));

        var envio = Integrador.Ler<BeltaroCancelarNfseEnvio>("CancelarNfse.xml");
        envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero = "999";
        string resposta = "";
        Integrador.CriarPlugin().BeltaroCancelarNfse(envio, url, null, ref resposta);
        Assert.Contains("<Codigo>E99</Codigo>", resposta);
    }

    [Fact]
    public void Iss_retido_nos_quatro_casos_com_a_aliquota_calculada()
    {
        // Each tuple holds the RPS number, IssRetido, municipality code, ValorIss, the expected
        // iss_retido and the expected aliq_iss. The rates are ValorIss as a percentage of 1000,
        // the valor_nf of the first test: 33.333 / 1000 × 100 = 3.3333, stored as "3,33".
        var casos = new[] { ("1", 1, 3556206, 20m, "S", "2,00"), ("2", 1, 3509502, 0m, "F", "0,00"), ("3", 2, 3556206, 33.333m, "N", "3,33"), ("4", 2, 3509502, 50m, "D", "5,00") };
        foreach (var (rps, issRetido, municipio, valorIss, esperado, aliquota) in casos)
        {
            var nota = EnviarAlterado(rps, inf => { inf.Servico.IssRetido = issRetido; inf.Servico.CodigoMunicipio = municipio; inf.Servico.Valores.ValorIss = valorIss; });
            Assert.Equal(esperado, nota.Element("iss_retido").Value);
            Assert.Equal(aliquota, nota.Element("aliq_iss").Value);
        }
    }

    [Fact]
    public void Codigo_nbs_do_ComplementoRps_e_de_Servico_CodigoNbs()
    {
        Assert.Equal("1.1502.20.00", EnviarAlterado("1", inf => { }).Element("codigo_nbs").Value);
        // CodigoNbs "123456789" is stored as groups of one, four, two and two digits joined by
        // dots.
        Assert.Equal("1.2345.67.89", EnviarAlterado("2", inf => inf.Servico.CodigoNbs = "123456789").Element("codigo_nbs").Value);
    }

    [Fact]
    public void Destinatario_IBSCBS_com_endNac_e_com_endExt()
    {
        var nacional = EnviarAlterado("1", inf => { });
        Assert.Equal("13015000", nacional.Element("cep_destinatario_cbsibs").Value);
        Assert.Null(nacional.Element("pais_destinatario_cbsibs"));

        var exterior = EnviarAlterado("2", inf =>
        {
            // Item and ItemElementName change together, since XmlChoiceIdentifier pairs them on
            // tcEnderecoIBSCBS; here they make the address foreign.
            inf.IBSCBS.dest.end.Item = new tcEndExt { cPais = "AR", xCidade = "Buenos Aires" };
            inf.IBSCBS.dest.end.ItemElementName = tcEndChoice.endExt;
        });
        Assert.Equal("AR", exterior.Element("pais_destinatario_cbsibs").Value);
        Assert.Equal("Buenos Aires", exterior.Element("cidade_destinatario_cbsibs").Value);
        Assert.Null(exterior.Element("cep_destinatario_cbsibs"));
        Assert.Equal("J", exterior.Element("pessoa_destinatario_cbsibs").Value);
    }
}
