/*
 * Connects the integrator's NFS-e request objects to a municipal REST web service and converts the
 * replies back into the standard NFS-e response XML the integrator expects. Each public operation
 * logs in first, and the text the login returns goes verbatim into the AUTHORIZATION header of the
 * later call. Sending turns the first RPS of the lot into a serialized notafiscal document, posts
 * it, and writes a small cache file per issued note under a relative lotes folder. Cancellation
 * depends on that file, so a note must have been sent through this code before it can be
 * cancelled. Every operation also sets the process-wide ServicePointManager options before making
 * its request.
 */
using System;
using System.Text;
using System.Xml.Serialization;
using nfsetipos;
using System.Net;
using System.IO;
using nfsecomum;
using System.Xml;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;

namespace plugins
{
    /// <summary>
    /// Implements the solution plugin interface for one municipal web service. It keeps no instance
    /// state, so every call depends only on its arguments, the process-wide HTTP settings and the
    /// lotes cache files on disk.
    /// </summary>
    public class plugin_sigiss_valinhos_rtc : nfsecomum.IPluginSolucao
    {
        /// <summary>
        /// Value handed back by Versao. The longer VERSAO string below is used only in log lines.
        /// </summary>
        private const string VERSAONOVA = "1";
        /// <summary>
        /// Appears at the start of every operation's log entry, so log output can be matched to
        /// this build of the plugin.
        /// </summary>
        private const string VERSAO = "v1 27/01/2026";
   
   
        #region IPluginSolucao Members


        /// <summary>
        /// Reports the plugin version to the host by writing VERSAONOVA into the ref parameter.
        /// </summary>
        public void Versao(ref string versao)
        {
            versao = VERSAONOVA;
        }

        /// <summary>
        /// Supplies the production and homologation base addresses. Every request method appends a
        /// /rest/... path to whichever of these the host passes back in as url.
        /// </summary>
        public void RetornaURLs(ref string producao, ref string homologacao)
        {
            producao = "https://wsmunicipio.sigissweb.com/";
            homologacao = "https://wshml.sigissweb.com/";
        }

        /// <summary>
        /// Has the RemoteCertificateValidationCallback signature. It logs the certificate subject
        /// and accepts the certificate only when the TLS stack reported no policy errors.
        /// </summary>
        private static bool ValidaCertificado(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            Log.WriteLine("Validando certificado: " + certificate.GetName());
            return sslPolicyErrors == SslPolicyErrors.None;
        }

            
        /// <summary>
        /// Full send flow: convert, serialize, log in, post, parse the reply, then cache the note
        /// data. The returned Protocolo joins the RPS number and series with a dot, for example rps
        /// 15 and serie A give 15.A, and BeltaroConsultarLoteRps splits that exact format to build
        /// its query. The certificate argument is not used here, because authorization comes from
        /// the login text.
        /// </summary>
        public void BeltaroEnviarLoteRps(BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            nfsecomum.Log.WriteLine($"plugin_sigiss_valinhos_rtc BeltaroEnviarLoteRps {VERSAO}");


            // Only the first RPS of the lot is converted, so any further RPS in the same lot are
            // not sent.
            nfse_sigiss_valinhos_rtc.notafiscal nota = ConverteEnviarLoteRpsEnvio(envio); 

            // XmlSerializer writes into a memory buffer, and the bytes are then decoded as UTF-8
            // so the text can be rewritten with string replacements before it is posted.
            Stream stream_envio = new MemoryStream(512000);
            XmlSerializer s = new XmlSerializer(typeof(nfse_sigiss_valinhos_rtc.notafiscal));
            s.Serialize(stream_envio, nota);
            stream_envio.Seek(0, SeekOrigin.Begin);
            byte[] bytesEnvio = new byte[stream_envio.Length];
            stream_envio.Read(bytesEnvio, 0, (int)stream_envio.Length);
            string xmlEnvio = System.Text.Encoding.UTF8.GetString(bytesEnvio);
            // Removes the XML declaration and the xsi and xsd namespace attributes from the root
            // element. Both attribute orders are handled, because the serializer may emit either
            // one, so the posted root is always a bare <notafiscal>.
            xmlEnvio = xmlEnvio.Replace("<?xml version=\"1.0\"?>", "");
            xmlEnvio = xmlEnvio.Replace("<notafiscal xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\">", "<notafiscal>");
            xmlEnvio = xmlEnvio.Replace("<notafiscal xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\">", "<notafiscal>");
            // The serializer writes empty elements with a space before the slash. These four are
            // rewritten to the <x/> form, which is the form the posted text then carries for them.
            xmlEnvio = xmlEnvio.Replace("<ie_destinatario />", "<ie_destinatario/>");
            xmlEnvio = xmlEnvio.Replace("<pais_destinatario />", "<pais_destinatario/>");
            xmlEnvio = xmlEnvio.Replace("<im_destinatario />", "<im_destinatario/>");
            xmlEnvio = xmlEnvio.Replace("<complemento_ende_destinatario />", "<complemento_ende_destinatario/>");
            nfsecomum.Log.WriteLine($"ENVIO convertido\r\n{xmlEnvio}");

            // Para acesso via https
            System.Net.ServicePointManager.Expect100Continue = false;
            // These ServicePointManager settings are static and apply to every request in the
            // process. Turning off Expect100Continue makes POST bodies go out at once, without
            // waiting for a 100-Continue reply from the server.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

            // faz o "login" no sistema do fornecedor
            var login_sistema = LoginSistema(envio.Credenciais.Usuario, envio.Credenciais.Senha, url);
            // A failed login throws out of LoginSistema, and this call sits outside the try below,
            // so the exception leaves this method and no resposta is set.
            Log.WriteLine("resposta login: " + login_sistema);

            // Transmite never throws for HTTP errors. It returns the response body, a status
            // description or an exception message, so the parsing step below must cope with text
            // that is not XML.
            var retorno = Transmite(url, xmlEnvio, login_sistema, envio);
            Log.WriteLine("Resposta: " + retorno + "\n");
            // Strips an image tag and an uppercase ISO-8859-1 XML declaration that can surround
            // the reply, so that what remains can be loaded as XML.
            retorno = retorno.Replace("<img src=./img/arrow_right.png class=seta>", "").Replace("<?xml version=\"1.0\" encoding=\"ISO-8859-1\" standalone=\"yes\"?>", "");
            Log.WriteLine("Resposta Alterada: " + retorno);
            try
            {
                var str = retorno;
                // Also removes the lowercase form of the declaration, and then every apostrophe
                // and every space in the whole text, including spaces inside element values. Any
                // text that still fails to parse goes to the catch, which reports the untouched
                // retorno.
                str = str.Replace("<?xml version=\"1.0\" encoding=\"iso-8859-1\" standalone=\"yes\"?>", "").Replace("'", "").Replace(" ", "");
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(str);
                // Each lookup takes the first matching element anywhere in the reply. When a tag
                // is missing, indexing [0] on its XmlNodeList yields null, and the InnerText
                // access that follows throws into the catch.
                XmlNodeList nodeEmissao = doc.GetElementsByTagName("data_emissao");
                XmlNodeList nodeSerieRps = doc.GetElementsByTagName("serie_rps");
                XmlNodeList nodeRps = doc.GetElementsByTagName("rps");
                XmlNodeList nodeNumeroNfse = doc.GetElementsByTagName("numero_nf");
                XmlNodeList nodecnpj = doc.GetElementsByTagName("cnpj_cpf_prestador");
                XmlNodeList nodeim = doc.GetElementsByTagName("im_prestador");
                // Convert.ToDateTime reads data_emissao using the current culture. Only the date
                // part is kept, and midnight is appended as a fixed T00:00:00.
                resposta = $"<EnviarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><NumeroLote>{envio.EnviarLoteRpsEnvio.LoteRps.NumeroLote}</NumeroLote><DataRecebimento>{Convert.ToDateTime(nodeEmissao[0].InnerText).ToString("yyyy-MM-dd")}T00:00:00</DataRecebimento><Protocolo>{nodeRps[0].InnerText}.{nodeSerieRps[0].InnerText}</Protocolo></EnviarLoteRpsResposta>";

                // Relative path, so the folder is created under the process working directory. The
                // cancel code reads from the same relative path.
                if (!Directory.Exists("lotes"))
                    Directory.CreateDirectory("lotes");

                // The cache file name is the lot's CpfCnpj, a dot, and the numero_nf returned by
                // the service, for example 12345678000199.123. BeltaroCancelarNfse and Cancela
                // rebuild this same name from the cancel request, so both sides must produce the
                // same digits.
                string chave = envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item + "." + nodeNumeroNfse[0].InnerText;
                // Six lines, in a fixed order: note number, RPS series, provider CNPJ/CPF,
                // municipal registration, municipality code, emission date. Cancela and
                // BeltaroCancelarNfse read them back by position, so the order must not change.
                using (StreamWriter fil_cache = new StreamWriter($@"lotes\{chave}"))
                {
                    fil_cache.WriteLine(nodeNumeroNfse[0].InnerText);
                    fil_cache.WriteLine(nodeSerieRps[0].InnerText);
                    fil_cache.WriteLine(nodecnpj[0].InnerText);
                    fil_cache.WriteLine(nodeim[0].InnerText);
                    fil_cache.WriteLine(envio.ComplementoLote.DadosPrestador.Endereco.CodigoMunicipio);
                    fil_cache.WriteLine(Convert.ToDateTime(nodeEmissao[0].InnerText).ToString("yyyy-MM-dd") + "T00:00:00");
                }

            }
            catch(Exception erro)
            {
                Log.WriteLine("Erro: "+erro.Message);
                // Any failure in parsing or caching lands here, including a failure after resposta
                // was already built, which replaces that success reply with this E99 message
                // carrying the raw service reply.
                resposta = $"<EnviarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo><Mensagem>{retorno}</Mensagem><Correcao>Verficiar Log do integrador para identificar erro.</Correcao></MensagemRetorno></ListaMensagemRetorno></EnviarLoteRpsResposta>";
            }
        }

        /// <summary>
        /// The synchronous send is not offered; the reply is whatever
        /// Rotinas.OperacaoNaoImplementada builds for EnviarLoteRps.
        /// </summary>
        public void BeltaroEnviarLoteRpsSincrono(BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, int tentativas, int intervalo, ref string resposta)
        {
            nfsecomum.Log.WriteLine($"plugin_sigiss_valinhos_rtc BeltaroEnviarLoteRpsSincrono {VERSAO}");
            // Solução não implementa
            resposta = Rotinas.OperacaoNaoImplementada("EnviarLoteRps");
        }

        /// <summary>
        /// Looks up a lot by the protocol that BeltaroEnviarLoteRps returned, then maps the first
        /// note found into a ConsultarLoteRpsResposta with Situacao 4, or builds an E99 reply with
        /// Situacao 1.
        /// </summary>
        public void BeltaroConsultarLoteRps(BeltaroConsultarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            nfsecomum.Log.WriteLine($"plugin_sigiss_valinhos_rtc BeltaroConsultarLoteRps {VERSAO}");

            // Same process-wide HTTP settings as the send path. They are set again because any of
            // the operations may be the first to run.
            System.Net.ServicePointManager.Expect100Continue = false;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

            // faz o "login" no sistema do fornecedor
            var login_sistema = LoginSistema(envio.Credenciais.Usuario, envio.Credenciais.Senha, url);
            Log.WriteLine("resposta login: " + login_sistema);

            // ConsultarLote splits the protocol before its own try block. A protocol with no dot
            // makes cod[1] throw there, and since this call is outside the try below, that
            // exception leaves this method.
            var retorno = ConsultarLote(url, login_sistema, envio);
            nfsecomum.Log.WriteLine($"Resposta: {retorno}");
            try
            {
                XmlDocument doc = new XmlDocument();
                // Unlike the send path, the reply is parsed without stripping declarations or
                // spaces. A non-XML reply such as Nota não encontrada throws here and ends in the
                // Situacao 1 error reply.
                doc.LoadXml(retorno);
                XmlNodeList nodeNfse = doc.GetElementsByTagName("numero_nf");
                XmlNodeList nodeEmissao = doc.GetElementsByTagName("data_emissao");
                XmlNodeList nodeCodigo = doc.GetElementsByTagName("codigo");
                XmlNodeList nodeRps = doc.GetElementsByTagName("rps");
                XmlNodeList nodeSerieRps = doc.GetElementsByTagName("serie_rps");
                // Only the presence of numero_nf is checked. A missing codigo, data_emissao, rps
                // or serie_rps element still throws while the string is built, and goes to the
                // catch.
                if (nodeNfse != null && nodeNfse.Count > 0)
                    resposta = $"<ConsultarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xsi:schemaLocation=\"nfse.xsd\"><Situacao>4</Situacao><ListaNfse>\n<CompNfse><Nfse><InfNfse><Numero>{nodeNfse[0].InnerText}</Numero><CodigoVerificacao>{nodeCodigo[0].InnerText}</CodigoVerificacao><DataEmissao>{Convert.ToDateTime(nodeEmissao[0].InnerText).ToString("yyyy-MM-dd")}T00:00:00</DataEmissao><DeclaracaoPrestacaoServico><InfDeclaracaoPrestacaoServico><Rps><IdentificacaoRps><Numero>{nodeRps[0].InnerText}</Numero><Serie>{nodeSerieRps[0].InnerText}</Serie><Tipo>1</Tipo></IdentificacaoRps><DataEmissao>{Convert.ToDateTime(nodeEmissao[0].InnerText).ToString("yyyy-MM-dd")}T00:00:00</DataEmissao> <Status>0</Status></Rps><Competencia>{Convert.ToDateTime(nodeEmissao[0].InnerText).ToString("yyyy-MM-dd")}T00:00:00</Competencia></InfDeclaracaoPrestacaoServico></DeclaracaoPrestacaoServico></InfNfse></Nfse></CompNfse></ListaNfse></ConsultarLoteRpsResposta>";
                else
                    throw new Exception("numero_nf não encontrado no retorno");
            }
            catch (Exception erro)
            {
                nfsecomum.Log.WriteLine("Erro: "+erro.Message);
                // The Mensagem carries the raw service text, so the reason for the failure can be
                // read from the reply as well as from the log.
                resposta = $"<ConsultarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><Situacao>1</Situacao><ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo><Mensagem>{retorno}</Mensagem><Correcao>Verficiar Log do integrador para identificar erro.</Correcao></MensagemRetorno></ListaMensagemRetorno></ConsultarLoteRpsResposta>";
            }
        }

        /// <summary>
        /// Queries a note by RPS number and series, using the same endpoint as ConsultarLote but
        /// taking its values straight from the request rather than from a protocol string.
        /// </summary>
        public void BeltaroConsultarNfseRps(BeltaroConsultarNfseRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            nfsecomum.Log.WriteLine($"plugin_sigiss_valinhos_rtc BeltaroConsultarNfseRps {VERSAO}");
            System.Net.ServicePointManager.Expect100Continue = false;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

            // faz o "login" no sistema do fornecedor
            var token = LoginSistema(envio.Credenciais.Usuario, envio.Credenciais.Senha, url);
            Log.WriteLine("resposta login: " + token);
            // The RPS number and series are passed to the URL as given, with no FormataNumero
            // step, unlike the queries by note number.
            var numeroRps = envio.ConsultarNfseRpsEnvio.IdentificacaoRps.Numero;
            var serieRps = envio.ConsultarNfseRpsEnvio.IdentificacaoRps.Serie;
            try
            {
                // ConsultarRps turns HTTP failures into text that starts with Erro ao efetuar
                // consulta, WebException Erro or Exception Erro. Each of these contains erro, so
                // they are caught by the substring check below.
                var retorno = ConsultarRps(url, token, numeroRps, serieRps);
                Log.WriteLine("resposta \n " + retorno);
                // The check is a case-insensitive substring test on the whole reply, so any
                // successful XML that contains erro anywhere, for example inside a description, is
                // also reported as an E99 error.
                if (retorno.ToLower().Contains("erro"))
                {
                    resposta = $"<ConsultarNfseRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo><Mensagem>{retorno}</Mensagem><Correcao>{retorno}</Correcao></MensagemRetorno></ListaMensagemRetorno></ConsultarNfseRpsResposta>";
                }
                else
                {
                    XmlDocument doc = new XmlDocument();

                    doc.LoadXml(retorno);
                    // The * namespace argument matches these local names in any namespace, so a
                    // reply with or without a default namespace is read the same way.
                    XmlNodeList nodeNfse = doc.GetElementsByTagName("numero_nf", "*");
                    XmlNodeList nodeCodigo = doc.GetElementsByTagName("codigo", "*");
                    XmlNodeList nodeEmissao = doc.GetElementsByTagName("data_emissao", "*");
                    XmlNodeList nodeRps = doc.GetElementsByTagName("rps", "*");
                    XmlNodeList nodeSerieRps = doc.GetElementsByTagName("serie_rps", "*");
                    // data_emissao must be exactly dd/MM/yyyy. Any other shape, such as a value
                    // with a time part, makes ParseExact throw a FormatException, which the catch
                    // reports as E99.
                    var dataEmissao = FormatDateTime(nodeEmissao[0].InnerText, "dd/MM/yyyy");
                    resposta = $"<ConsultarNfseRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><CompNfse><Nfse><InfNfse><Numero>{nodeNfse[0].InnerText}</Numero><CodigoVerificacao>{nodeCodigo[0].InnerText}</CodigoVerificacao><DataEmissao>{dataEmissao}</DataEmissao><DeclaracaoPrestacaoServico><InfDeclaracaoPrestacaoServico><Rps><IdentificacaoRps><Numero>{nodeRps[0].InnerText}</Numero><Serie>{nodeSerieRps[0].InnerText}</Serie><Tipo>1</Tipo></IdentificacaoRps><DataEmissao>{dataEmissao}</DataEmissao><Status>1</Status></Rps><Competencia>{dataEmissao}</Competencia></InfDeclaracaoPrestacaoServico></DeclaracaoPrestacaoServico></InfNfse></Nfse></CompNfse></ConsultarNfseRpsResposta>";
                }

            }
            catch (Exception erro)
            {
                resposta = $"<ConsultarNfseRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo><Mensagem>{erro.Message}</Mensagem><Correcao>Verficiar Log do integrador para identificar erro.</Correcao></MensagemRetorno></ListaMensagemRetorno></ConsultarNfseRpsResposta>";
            }
        }

        /// <summary>
        /// Queries one note by number for a range request and maps it into a
        /// ConsultarNfseFaixaResposta. The NFS-e series comes from the configurator's SerieNFSE
        /// entry for the provider, uppercased.
        /// </summary>
        public void BeltaroConsultarNfse(BeltaroConsultarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            nfsecomum.Log.WriteLine($"plugin_sigiss_valinhos_rtc BeltaroConsultarNfse {VERSAO}");
            System.Net.ServicePointManager.Expect100Continue = false;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

            //Busca serie NFSe configurador
            //parte que busca a serie NFSE 
            string Serie = Funcoes.FunGenericas.BuscaComplementosConfigurador(envio.ConsultarNfseFaixaEnvio.Prestador.CpfCnpj.Item, "SerieNFSE").ToUpper();

            // faz o "login" no sistema do fornecedor
            var token = LoginSistema(envio.Credenciais.Usuario, envio.Credenciais.Senha, url);
            Log.WriteLine("resposta login: " + token);
            // Only the initial number of the range is queried, so a range request returns at most
            // one note.
            var numeroNfse = envio.ConsultarNfseFaixaEnvio.Faixa.NumeroNfseInicial;
            try
            {

                // ConsultarNota runs FormataNumero on the number before it goes into the URL, so a
                // number longer than nine characters loses its first four characters and its
                // leading zeros.
                var retorno = ConsultarNota(url, token, numeroNfse, Serie);
                Log.WriteLine("resposta \n " + retorno);
                // Same case-insensitive erro test as the RPS query, with the same effect on
                // successful replies that contain that word.
                if (retorno.ToLower().Contains("erro"))
                {
                    resposta = $"<ConsultarNfseFaixaResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo><Mensagem>{retorno}</Mensagem><Correcao>{retorno}</Correcao></MensagemRetorno></ListaMensagemRetorno></ConsultarNfseFaixaResposta>";
                }
                else
                {
                    XmlDocument doc = new XmlDocument();

                    doc.LoadXml(retorno);
                    XmlNodeList nodeNfse = doc.GetElementsByTagName("numero_nf", "*");
                    XmlNodeList nodeCodigo = doc.GetElementsByTagName("codigo", "*");
                    var nodeEmissao = doc.GetElementsByTagName("data_emissao", "*");
                    XmlNodeList nodeRps = doc.GetElementsByTagName("rps", "*");
                    XmlNodeList nodeSerieRps = doc.GetElementsByTagName("serie_rps", "*");
                    // Same exact dd/MM/yyyy rule as the RPS query. The converted value fills the
                    // note, RPS and competence dates alike.
                    var dataEmissao = FormatDateTime(nodeEmissao[0].InnerText, "dd/MM/yyyy");
                    resposta = $"<?xml version=\"1.0\" encoding=\"UTF-8\"?><ConsultarNfseFaixaResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaNfse><CompNfse><Nfse><InfNfse><Numero>{nodeNfse[0].InnerText}</Numero><CodigoVerificacao>{nodeCodigo[0].InnerText}</CodigoVerificacao><DataEmissao>{dataEmissao}</DataEmissao><DeclaracaoPrestacaoServico><InfDeclaracaoPrestacaoServico><Rps><IdentificacaoRps><Numero>{nodeRps[0].InnerText}</Numero><Serie>{nodeSerieRps[0].InnerText}</Serie><Tipo>1</Tipo></IdentificacaoRps><DataEmissao>{dataEmissao}</DataEmissao><Status>1</Status></Rps><Competencia>{dataEmissao}</Competencia></InfDeclaracaoPrestacaoServico></DeclaracaoPrestacaoServico></InfNfse></Nfse></CompNfse></ListaNfse></ConsultarNfseFaixaResposta>";
                }

            }
            catch (Exception erro)
            {
                // Here the exception message goes into Correcao, and Mensagem holds fixed text.
                resposta = $"<ConsultarNfseFaixaResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo><Mensagem>Erro de exceção no plugin_issintegra</Mensagem><Correcao>{erro.Message}</Correcao></MensagemRetorno></ListaMensagemRetorno></ConsultarNfseFaixaResposta>";
            }
        }

        /// <summary>
        /// Cancels a note through Cancela and then builds the reply from the cache file written at
        /// send time. The cache therefore has to exist for both the cancel request and the success
        /// reply.
        /// </summary>
        public void BeltaroCancelarNfse(BeltaroCancelarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            nfsecomum.Log.WriteLine($"plugin_sigiss_valinhos_rtc BeltaroCancelarNfse {VERSAO}");
            System.Net.ServicePointManager.Expect100Continue = false;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

            // faz o "login" no sistema do fornecedor
            var login_sistema = LoginSistema(envio.Credenciais.Usuario, envio.Credenciais.Senha, url);
            Log.WriteLine("resposta login: " + login_sistema);

            // Cancela reports every failure, including a missing cache file, as returned text and
            // not as an exception. Its result only decides, further down, between the success
            // reply and the error reply.
            var retorno = Cancela(url, login_sistema, envio);
            Log.WriteLine("Resposta: " + retorno);
            try
            {
                // Rebuilds the same file name that BeltaroEnviarLoteRps wrote. For example, a
                // number 000000123 has nine characters, so FormataNumero keeps it, and TrimStart
                // then gives 123, matching a cached numero_nf of 123.
                string chave = envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item + "." + FormataNumero(envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero).TrimStart('0');
                // If no cache file exists the constructor throws, and the catch replies with the
                // exception message, even if the service had already accepted the cancellation.
                StreamReader fil_cache = new StreamReader($@"lotes\{chave}");
                string numero_nfse = fil_cache.ReadLine();
                string serie_nfse = fil_cache.ReadLine();
                string cnpj = fil_cache.ReadLine();
                string im = fil_cache.ReadLine();
                string cod_mun = fil_cache.ReadLine();
                string data_emissao = fil_cache.ReadLine();
                fil_cache.Close();
                // Success is recognised only by the word sucesso, in any case, appearing in the
                // service reply. The success reply fills the note identity from the cache and uses
                // the cached emission date as DataHora.
                if (retorno.ToLower().Contains("sucesso"))
                    resposta = $"<?xml version=\"1.0\" ?><CancelarNfseResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><RetCancelamento><NfseCancelamento versao=\"2.00\"><Confirmacao><Pedido><InfPedidoCancelamento><IdentificacaoNfse><Numero>{numero_nfse}</Numero><CpfCnpj><Cnpj>{cnpj}</Cnpj></CpfCnpj><InscricaoMunicipal>{im}</InscricaoMunicipal><CodigoMunicipio>{cod_mun}</CodigoMunicipio></IdentificacaoNfse><CodigoCancelamento>2</CodigoCancelamento></InfPedidoCancelamento></Pedido><DataHora>{data_emissao}</DataHora></Confirmacao></NfseCancelamento></RetCancelamento></CancelarNfseResposta>";
                else
                    resposta = $"<CancelarNfseResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo><Mensagem>{retorno}</Mensagem><Correcao>Verficiar Log do integrador para identificar erro</Correcao></MensagemRetorno></ListaMensagemRetorno></CancelarNfseResposta>";

            }
            catch (Exception erro)
            {
                // Reached when the cache file is missing or unreadable.
                resposta = $"<CancelarNfseResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo><Mensagem>{erro.Message}</Mensagem><Correcao>Verficiar Log do integrador para identificar erro</Correcao></MensagemRetorno></ListaMensagemRetorno></CancelarNfseResposta>";
            }
        }

        #endregion

        #region geral
        /// <summary>
        /// Maps the first RPS of the lot and its complements onto the service's notafiscal fields.
        /// Amounts go out as decimal.ToString() with the current culture, so the decimal separator
        /// follows the machine settings.
        /// </summary>
        private nfse_sigiss_valinhos_rtc.notafiscal ConverteEnviarLoteRpsEnvio(BeltaroEnviarLoteRpsEnvio envio)
        {
            var nota = new nfse_sigiss_valinhos_rtc.notafiscal();
            // Only ListaRps[0] is read, and likewise only ComplementoRps[0] further down, which
            // matches the single-note send above.
            tcInfDeclaracaoPrestacaoServico infNfse = envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico;
            // The full service value, before deductions, is the base for every rate computed
            // below.
            decimal bcBase = infNfse.Servico.Valores.ValorServicos;

            nota.cnpj_cpf_prestador = infNfse.Prestador.CpfCnpj.Item;
            // A taker state of EX marks a foreign taker and sets exterior_dest to 1. Any other
            // state, including null, gives 0.
            nota.exterior_dest = infNfse.Tomador.Endereco.Uf != "EX" ? "0" : "1";
            nota.cnpj_cpf_destinatario = infNfse.Tomador.IdentificacaoTomador.CpfCnpj.Item;
            // A 14-character document is treated as a company (J), and any other length as a
            // person (F).
            nota.pessoa_destinatario = infNfse.Tomador.IdentificacaoTomador.CpfCnpj.Item.Length == 14 ? "J" : "F";
            nota.ie_destinatario = infNfse.Tomador.IdentificacaoTomador.CpfCnpj.Item;
            nota.ie_destinatario = envio.ComplementoRps[0].InscricaoEstadualTomador;
            if (infNfse.Tomador.IdentificacaoTomador.InscricaoMunicipal != null)
            {
                // The taker's municipal registration is trimmed and fitted to nine characters by
                // num: shorter values are zero-padded on the left and longer ones are cut.
                nota.im_destinatario = num(infNfse.Tomador.IdentificacaoTomador.InscricaoMunicipal, 9);
            }
            else
            {
                nota.im_destinatario = "";
            }

            
            var codigo_nbs = Funcoes.FunGenericas.BuscaCampoComplementoRps(envio, "codigoNBS", infNfse.Rps.IdentificacaoRps.Numero, infNfse.Rps.IdentificacaoRps.Serie, infNfse.Rps.IdentificacaoRps.Tipo);
            // Expects at least nine digits. For example, 123456789 becomes 1.2345.67.89, while a
            // shorter non-empty value makes Substring throw.
            if (!string.IsNullOrEmpty(codigo_nbs))
            {
                nota.codigo_nbs = codigo_nbs.Substring(0,1)+"."+codigo_nbs.Substring(1,4)+ "." + codigo_nbs.Substring(5, 2) + "." + codigo_nbs.Substring(7, 2);
            }

            // A code in Servico.CodigoNbs overrides the one from the RPS complement, so the
            // complement is used only when this field is null or empty. The same nine-digit format
            // rule applies.
            if (!string.IsNullOrEmpty(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Servico.CodigoNbs))
            {
                nota.codigo_nbs = infNfse.Servico.CodigoNbs.Substring(0, 1) + "." + infNfse.Servico.CodigoNbs.Substring(1,4)+ "." + infNfse.Servico.CodigoNbs.Substring(5, 2) + "." + infNfse.Servico.CodigoNbs.Substring(7, 2);
            }

            nota.uf_local_prest = envio.ComplementoLote.DadosPrestador.Endereco.Uf;
            nota.cidade_local_prest = envio.ComplementoLote.NomeMunicipioPrestador;

            nota.razao_social_destinatario = infNfse.Tomador.RazaoSocial;
            nota.endereco_destinatario = infNfse.Tomador.Endereco.Endereco;
            nota.numero_ende_destinatario = infNfse.Tomador.Endereco.Numero;
            if (infNfse.Tomador.Endereco.Complemento != null)
            {
                nota.complemento_ende_destinatario = infNfse.Tomador.Endereco.Complemento;
            }
            else
            {
                nota.complemento_ende_destinatario = "";
            }
            
            nota.bairro_destinatario = infNfse.Tomador.Endereco.Bairro;
            nota.cep_destinatario = infNfse.Tomador.Endereco.Cep;
            nota.cidade_destinatario = envio.ComplementoRps[0].NomeMunicipioTomador;
            nota.uf_destinatario = infNfse.Tomador.Endereco.Uf;
            
            String codpais = Funcoes.FunGenericas.BuscaCampoComplementoRps(envio, "NomePaisTomador", envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero, envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie, envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Tipo);

            // A country code of 1058 sends the literal Brasil. Any other code sends the
            // NomePaisTomador value from the RPS complement instead.
            nota.pais_destinatario = infNfse.Tomador.Endereco.CodigoPais == 1058 ? "Brasil" : codpais;
            nota.fone_destinatario = infNfse.Tomador.Contato.Telefone;
            nota.email_destinatario = infNfse.Tomador.Contato.Email;
            nota.valor_nf = infNfse.Servico.Valores.ValorServicos.ToString();
            nota.deducao = infNfse.Servico.Valores.ValorDeducoes.ToString();
            // The service value after deductions, for example 1000 minus 200 gives 800. valor_nf
            // keeps the full 1000.
            nota.valor_servico = (infNfse.Servico.Valores.ValorServicos - infNfse.Servico.Valores.ValorDeducoes).ToString();
            // The emission date is sent as dd/MM/yyyy, which is the same pattern the query paths
            // later parse back with ParseExact.
            nota.data_emissao = envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.DataEmissao.ToString("dd/MM/yyyy");
            nota.forma_de_pagamento = " ";
            nota.descricao = infNfse.Servico.Discriminacao;
            nota.id_codigo_servico = infNfse.Servico.ItemListaServico;
            nota.cancelada = "N";
            // Four outcomes, chosen by whether ISS is withheld (IssRetido 1) and whether the
            // service municipality equals the provider's municipality. Withheld and same gives S,
            // withheld and different gives F, not withheld and same gives N, not withheld and
            // different gives D.
            if (infNfse.Servico.IssRetido == 1)
            {
                if (envio.ComplementoLote.DadosPrestador.Endereco.CodigoMunicipio == infNfse.Servico.CodigoMunicipio)
                {
                    nota.iss_retido = "S";
                }
                else
                {
                    nota.iss_retido = "F";
                }
            }
            else
            {
                if (envio.ComplementoLote.DadosPrestador.Endereco.CodigoMunicipio == infNfse.Servico.CodigoMunicipio)
                {
                    nota.iss_retido = "N";
                }
                else
                {
                    nota.iss_retido = "D";
                }
            }
            // Each rate is the tax over the full service value, rounded to two places. For
            // example, an ISS of 50 on 1000 gives 5.00, and a zero tax gives 0.
            nota.aliq_iss = calculaAliquota(bcBase, infNfse.Servico.Valores.ValorIss).ToString();
            nota.valor_iss = infNfse.Servico.Valores.ValorIss.ToString();
            nota.bc_pis = bcBase.ToString();
            nota.aliq_pis = calculaAliquota(bcBase, infNfse.Servico.Valores.ValorPis).ToString();
            nota.valor_pis = infNfse.Servico.Valores.ValorPis.ToString();
            nota.bc_cofins = bcBase.ToString();
            nota.aliq_cofins = calculaAliquota(bcBase, infNfse.Servico.Valores.ValorCofins).ToString();
            nota.valor_cofins = infNfse.Servico.Valores.ValorCofins.ToString();
            nota.bc_csll = bcBase.ToString();
            nota.aliq_csll = calculaAliquota(bcBase, infNfse.Servico.Valores.ValorCsll).ToString();
            nota.valor_csll = infNfse.Servico.Valores.ValorCsll.ToString();
            nota.bc_irrf = bcBase.ToString();
            nota.aliq_irrf = calculaAliquota(bcBase, infNfse.Servico.Valores.ValorIr).ToString();
            nota.valor_irrf = infNfse.Servico.Valores.ValorIr.ToString();
            nota.bc_inss = bcBase.ToString();
            nota.aliq_inss = calculaAliquota(bcBase, infNfse.Servico.Valores.ValorInss).ToString();
            nota.valor_inss = infNfse.Servico.Valores.ValorInss.ToString();
            nota.sistema_gerador = "Beltaro Integrador";
            nota.serie_rps = infNfse.Rps.IdentificacaoRps.Serie;
            nota.rps = infNfse.Rps.IdentificacaoRps.Numero;
            // The IBS/CBS fields are filled only when the RPS carries that group. The place of
            // operation copies the place of provision set above, and the provision country copies
            // the taker's country.
            if (infNfse.IBSCBS != null)
            {
                nota.exterior_prestacao_servico = "0";
                nota.pais_local_prest = nota.pais_destinatario;
                // cClassTrib is copied only when both trib and gIBSCBS are present; otherwise
                // c_classtrib stays unset.
                if (infNfse.IBSCBS.valores.trib != null && infNfse.IBSCBS.valores.trib.gIBSCBS != null)
                {
                    nota.c_classtrib = infNfse.IBSCBS.valores.trib.gIBSCBS.cClassTrib;
                }
                nota.ind_op = infNfse.IBSCBS.cIndOp;
                nota.exterior_op = infNfse.Tomador.Endereco.Uf != "EX" ? "0" : "1";
                nota.uf_local_op = nota.uf_local_prest;
                nota.cidade_local_op = nota.cidade_local_prest;
                nota.consumo_pessoal = "0";
                // The destination document uses the same length rule as the taker: 14 characters
                // gives J, anything else gives F.
                if (infNfse.IBSCBS.dest != null)
                {
                    nota.pessoa_destinatario_cbsibs = infNfse.IBSCBS.dest.Item.Length == 14 ? "J" : "F";
                    nota.cnpj_cpf_destinatario_cbsibs = infNfse.IBSCBS.dest.Item;
                }
                if (infNfse.IBSCBS.dest != null)
                {
                    nota.razao_social_destinatario_cbsibs = infNfse.IBSCBS.dest.xNome;
                    if (infNfse.IBSCBS.dest.end!=null)
                    {
                        nota.endereco_destinatario_cbsibs = infNfse.IBSCBS.dest.end.xLgr;
                        nota.numero_ende_destinatario_cbsibs = infNfse.IBSCBS.dest.end.nro;
                        nota.complemento_ende_destinatario_cbsibs= infNfse.IBSCBS.dest.end.xCpl;
                        nota.bairro_destinatario_cbsibs = infNfse.IBSCBS.dest.end.xBairro;
                        // The address is a choice type. A foreign address (endExt) supplies the
                        // country and city, a national address (endNac) supplies only the CEP, and
                        // fields from the other branch stay unset.
                        if(infNfse.IBSCBS.dest.end.ItemElementName==tcEndChoice.endExt)
                        {
                            var endereco = (tcEndExt)infNfse.IBSCBS.dest.end.Item;
                            nota.pais_destinatario_cbsibs = endereco.cPais;
                            nota.cidade_destinatario_cbsibs = endereco.xCidade;
                        }
                        else
                        if (infNfse.IBSCBS.dest.end.ItemElementName == tcEndChoice.endNac)
                        {
                            var endereco = (tcEndNac)infNfse.IBSCBS.dest.end.Item;
                            nota.cep_destinatario_cbsibs = endereco.CEP;
                        }

                    }

                    nota.email_destinatario_cbsibs = infNfse.IBSCBS.dest.email;
                    }
                    
                }
            // The returned object is serialized and rewritten as text by BeltaroEnviarLoteRps.
            return nota;
        }

        /// <summary>
        /// Posts the credentials as JSON to the /rest/login path and returns the response body
        /// unchanged. Callers use that text as the AUTHORIZATION header. HTTP or network errors are
        /// not caught here, so they reach the caller as exceptions.
        /// </summary>
        public string LoginSistema(string cnpj_cliente, string senha, string url)
        {
            string retorno = "";
            // The JSON is built by string concatenation, with the first parameter sent as login
            // and the second as senha.
            string login = @"{ ""login"": """ + cnpj_cliente + @""",""senha"":""" + senha + @"""}";
            // Only a masked copy of the body, with the password replaced by asterisks, goes to the
            // log.
            Log.WriteLine(@"Json: { ""login"": """ + cnpj_cliente + @""",""senha"":""***""}");
            // url is a local copy of the argument, so appending the path here does not change the
            // caller's value.
            url += "/rest/login";
            Log.WriteLine("Url Login: " + url);
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "POST";
            request.ContentType = "application/json; charset=utf-8";
            Stream stream_post = request.GetRequestStream();
            using (var streamWriter = new StreamWriter(request.GetRequestStream()))
            {
                streamWriter.Write(login);
                streamWriter.Flush();
            }
            // GetResponse throws a WebException on any non-success status, and the body is read
            // only for a successful response.
            using (var response = request.GetResponse())
            {
                using (var streamReader = new StreamReader(response.GetResponseStream()))
                {
                    retorno = streamReader.ReadToEnd();
                }
            }
            stream_post.Close();
            // The login body is returned as-is, so any surrounding quotes or whitespace in it end
            // up in the header too.
            return retorno;
        }

        /// <summary>
        /// Posts the prepared notafiscal XML to the /rest/nfes path. It returns the body on 200,
        /// the status description on any other non-error status, the error body when the server
        /// answered with an error status, and the exception message otherwise.
        /// </summary>
        private string Transmite(string url, string xml, string login_sistema, BeltaroEnviarLoteRpsEnvio envio)
        {
            url += "/rest/nfes";
            Log.WriteLine("Url nfes: " + url);
            string retorno = "";
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            // The login text goes into the header verbatim, with nothing added to it.
            request.Headers.Add("AUTHORIZATION", $"{login_sistema}");
            request.Method = "POST";
            request.ContentType = "application/xml";
            Stream stream_post = request.GetRequestStream();
            using (var streamWriter = new StreamWriter(request.GetRequestStream()))
            {
                streamWriter.Write(xml);
                streamWriter.Flush();
            }

            try
            {
                // Error statuses make GetResponse throw a WebException, so the else branch below
                // only sees non-error statuses other than 200.
                HttpWebResponse response = (HttpWebResponse)request.GetResponse();

                if (response.StatusCode == System.Net.HttpStatusCode.OK)
                {
                    using (var streamReader = new StreamReader(response.GetResponseStream()))
                    {
                        retorno = streamReader.ReadToEnd();
                        return retorno;
                    }
                }
                else
                {
                    // Only the status text is returned here, and the response body is not read.
                    return response.StatusDescription;
                }
            }
            catch (WebException we) when (we.Response != null)
            {
                Console.WriteLine("\r\nWebException Raised. The following error occurred : {0}", we.Status);
                // When the server answered with an error status, its body is returned, so the
                // caller's parse and the E99 message both work with the service's own error text.
                using (var streamReader = new StreamReader(we.Response.GetResponseStream()))
                {
                    retorno = streamReader.ReadToEnd();
                }

            }
            catch (Exception e)
            {
                retorno = e.Message;
            }

            return retorno;
        }

        /// <summary>
        /// Splits the protocol on dots and uses the first part as the RPS number and the second as
        /// the RPS series, the same shape BeltaroEnviarLoteRps produced. For example, 15.A queries
        /// /rest/nfes/pegaxml/15/serierps/A.
        /// </summary>
        private string ConsultarLote(string url, string login_sistema, BeltaroConsultarLoteRpsEnvio orig)
        {
            // Runs before the try block, so a protocol without a dot throws an
            // IndexOutOfRangeException at cod[1] that this method does not catch.
            string[] cod = orig.ConsultarLoteRpsEnvio.Protocolo.Split('.');
            string retorno = "";
            // Parts after the second dot are ignored.
            url += $"/rest/nfes/pegaxml/{cod[0]}/serierps/{cod[1]}";
            Log.WriteLine("Url consulta: " + url);
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Headers.Add("AUTHORIZATION", $"{login_sistema}");
            request.Method = "GET";
            request.ContentType = "text/xml; charset=utf-8";
            try
            {
                // GET request; the ContentType header is set, but no body is sent.
                WebResponse response = request.GetResponse();
                StreamReader reader = new StreamReader(response.GetResponseStream());
                retorno = reader.ReadToEnd();
                reader.Close();
            }
            catch (WebException ex)
            {
                Log.WriteLine("Erro: " +ex.Message);
                // Every WebException, including an error status with a body, collapses to this
                // fixed text, which the caller then fails to parse as XML and reports as an error.
                retorno = "Nota não encontrada";
            }
            return retorno;
        }

        /// <summary>
        /// Fetches a note by NFS-e number and series. Failures come back as text starting with Erro
        /// or Exception, which the caller's erro check catches.
        /// </summary>
        private string ConsultarNota(string url, string token, string numeroNfse, string serieNfse)
        {
            // Numbers of up to nine characters pass unchanged. Longer ones lose their first four
            // characters and their leading zeros, so 202500000123 becomes 123.
            numeroNfse = FormataNumero(numeroNfse);
            var retorno = "";
            url += $"/rest/nfes/pegaxmlpelonumeronf/{numeroNfse}/serienf/{serieNfse}";
            Log.WriteLine("Url consulta: " + url);
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Headers.Add("AUTHORIZATION", $"{token}");
            request.Method = "GET";
            request.ContentType = "text/xml; charset=utf-8";
            try
            {
                WebResponse response = request.GetResponse();
                StreamReader reader = new StreamReader(response.GetResponseStream());
                retorno = reader.ReadToEnd();
                reader.Close();
            }
            catch (WebException ex)
            {
                string mensagem;
                // When the server answered, its error body is kept behind the Erro ao efetuar
                // consulta prefix; without a response, only the exception message is kept.
                if (ex.Response != null)
                {
                    using (var stream = ex.Response.GetResponseStream())
                    using (var reader = new StreamReader(stream))
                    {
                        var errorStr = reader.ReadToEnd();
                        mensagem = "Erro ao efetuar consulta: " + errorStr;
                    }
                }
                else
                {
                    mensagem = "WebException Erro: " + ex.Message;
                }

                retorno = mensagem;
                Log.WriteLine(mensagem);
            }
            catch (Exception ex)
            {
                var mensagem = "Exception Erro: " + ex.Message;
                Log.WriteLine(mensagem);
                retorno = mensagem;
            }
            return retorno;
        }

        /// <summary>
        /// Fetches a note by RPS number and series through the same endpoint ConsultarLote uses,
        /// with the same error-to-text handling as ConsultarNota.
        /// </summary>
        private string ConsultarRps(string url, string token, string numeroRps, string serieRps)
        {
            var retorno = "";
            // The values are inserted into the URL exactly as given, with no number formatting.
            url += $"/rest/nfes/pegaxml/{numeroRps}/serierps/{serieRps}";
            Log.WriteLine("Url consulta: " + url);
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Headers.Add("AUTHORIZATION", $"{token}");
            request.Method = "GET";
            request.ContentType = "text/xml; charset=utf-8";
            try
            {
                WebResponse response = request.GetResponse();
                StreamReader reader = new StreamReader(response.GetResponseStream());
                retorno = reader.ReadToEnd();
                reader.Close();
            }
            catch (WebException ex)
            {
                string mensagem;
                if (ex.Response != null)
                {
                    using (var stream = ex.Response.GetResponseStream())
                    using (var reader = new StreamReader(stream))
                    {
                        var errorStr = reader.ReadToEnd();
                        mensagem = "Erro ao efetuar consulta: " + errorStr;
                    }
                }
                else
                {
                    mensagem = "WebException Erro: " + ex.Message;
                }

                retorno = mensagem;
                Log.WriteLine(mensagem);
            }
            catch (Exception ex)
            {
                var mensagem = "Exception Erro: " + ex.Message;
                Log.WriteLine(mensagem);
                retorno = mensagem;
            }
            return retorno;
        }

        /// <summary>
        /// Sends the cancel request for a note previously cached by BeltaroEnviarLoteRps. Every
        /// failure, including a missing cache file, is returned as text beginning with Erro or
        /// Exception, so this method does not throw.
        /// </summary>
        private string Cancela(string url, string login_sistema, BeltaroCancelarNfseEnvio orig)
        {

            // The configured SerieNFSE, uppercased, takes priority over the series stored in the
            // cache file.
            string Serie = Funcoes.FunGenericas.BuscaComplementosConfigurador(orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item, "SerieNFSE").ToUpper();
            string retorno = "";
            // Same file name rule as in BeltaroCancelarNfse: CpfCnpj, a dot, then the formatted
            // number without leading zeros.
            string chave = orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item + "." + FormataNumero(orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero).TrimStart('0');
            try
            {
                StreamReader fil_cache = new StreamReader($@"lotes\{chave}");
                string numero = fil_cache.ReadLine();
                // The second cache line is read only when no configured series exists. The first
                // line is always the note number.
                string serie = string.IsNullOrEmpty(Serie) ? fil_cache.ReadLine() : Serie;
                fil_cache.Close();
                // The cancel reason is a fixed text built into the path, and the request is a GET.
                url += $"/rest/nfes/cancela/{ numero}/serie/{serie}/motivo/Erro na emissao";
                Log.WriteLine("Url Cancelamento: " + url);
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Headers.Add("AUTHORIZATION", $"{login_sistema}");
                request.Method = "GET";
                request.ContentType = "text/xml; charset=utf-8";
                // The cache file must exist and the service must accept the request for this line
                // to be reached; any earlier failure jumps to the catches below.
                WebResponse response = request.GetResponse();
                StreamReader reader = new StreamReader(response.GetResponseStream());
                retorno = reader.ReadToEnd();
                reader.Close();
            }
            catch (WebException ex)
            {
                string mensagem;
                if (ex.Response != null)
                {
                    using (var stream = ex.Response.GetResponseStream())
                    using (var reader = new StreamReader(stream))
                    {
                        var errorStr = reader.ReadToEnd();
                        mensagem = "Erro ao efetuar cancelamento: " + errorStr;
                    }
                }
                else
                {
                    mensagem = "WebException Erro: " + ex.Message;
                }

                retorno = mensagem;
                Log.WriteLine(mensagem);
            }
            catch (Exception ex)
            {
                // A missing cache file arrives here as a FileNotFoundException. The resulting text
                // does not contain sucesso, so the caller builds its error reply.
                var mensagem = "Exception Erro: " + ex.Message;
                Log.WriteLine(mensagem);
                retorno = mensagem;
            }
            return retorno;
        }

        /// <summary>
        /// Parses a date string in the given pattern with the invariant culture and returns it as
        /// yyyy-MM-ddTHH:mm:ss. A value that does not match the pattern throws a FormatException.
        /// </summary>
        public static string FormatDateTime(string originalString, string inputFormat)
        {

            // ParseExact needs the whole string to match. For dd/MM/yyyy, a value with any time
            // part or extra text fails.
            DateTime dateTime = DateTime.ParseExact(originalString, inputFormat, System.Globalization.CultureInfo.InvariantCulture);

            // A date-only input gives a time of 00:00:00 in the output.
            return dateTime.ToString("yyyy-MM-dd'T'HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Fits a string to exactly tam characters, for example 12345 with tam 9 gives 000012345. A
        /// null input returns null.
        /// </summary>
        private string num(string entrada, int tam)
        {
            if (entrada == null)
                return null;

            entrada = entrada.Trim();

            // Longer values keep their leading tam characters, and the rest is dropped.
            if (entrada.Length > tam)
                return entrada.Substring(0, tam);

            // Zero padding on the left also pads values that are not digits, since the content is
            // not checked.
            return entrada.PadLeft(tam, '0');
        }

        /// <summary>
        /// Returns the tax as a percentage of the base, rounded to two places. For example, 6.5 on
        /// 1000 gives 0.65.
        /// </summary>
        public static decimal calculaAliquota(decimal vlrBase, decimal vlrImposto)
        {
            decimal aliquota = 0.00m;
            // A tax of zero or less returns 0 without dividing, so a zero base is safe only when
            // the tax is zero as well; a positive tax with a zero base throws
            // DivideByZeroException.
            if (vlrImposto > 0)
            {
                // The rounding is done by formatting to N2 and parsing back. Both steps use the
                // current culture, so the separators stay consistent with each other.
                aliquota = Convert.ToDecimal((vlrImposto * 100 / vlrBase).ToString("N2"));

            }
            return aliquota;
         }

        /// <summary>
        /// Normalises a note number for the URLs and cache file names. Longer numbers have their
        /// first four characters dropped; a null input throws on Length.
        /// </summary>
        private string FormataNumero(string psnumero)
        {
            string numero;
            // Up to nine characters pass unchanged, leading zeros included; callers that need them
            // removed trim them afterwards.
            if (psnumero.Length <= 9)
            {
                numero = psnumero;
            }
            else
            {
                // Drops the first four characters and then the leading zeros, for example
                // 202500000123 becomes 00000123 and then 123.
                numero = psnumero.Substring(4).TrimStart('0');
            }

            return numero;
        }    
       
        #endregion

    }
}
