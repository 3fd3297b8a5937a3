// Stand-in for the integrator's library nfsetipos (the host program is not available here):
// the requests that the integrator hands to the plug-in, read with XmlSerializer,
// with only the members that the plug-in reads.
using System;
using System.Xml.Serialization;

namespace nfsetipos
{
    public class BeltaroEnviarLoteRpsEnvio
    {
        public tcCredenciais Credenciais;
        public tcEnviarLoteRpsEnvio EnviarLoteRpsEnvio;
        public tcComplementoLote ComplementoLote;
        [XmlElement("ComplementoRps")]
        public tcComplementoRps[] ComplementoRps;
    }

    public class BeltaroConsultarLoteRpsEnvio
    {
        public tcCredenciais Credenciais;
        public tcConsultarLoteRpsEnvio ConsultarLoteRpsEnvio;
    }

    public class BeltaroConsultarNfseRpsEnvio
    {
        public tcCredenciais Credenciais;
        public tcConsultarNfseRpsEnvio ConsultarNfseRpsEnvio;
    }

    public class BeltaroConsultarNfseEnvio
    {
        public tcCredenciais Credenciais;
        public tcConsultarNfseFaixaEnvio ConsultarNfseFaixaEnvio;
    }

    public class BeltaroCancelarNfseEnvio
    {
        public tcCredenciais Credenciais;
        public tcCancelarNfseEnvio CancelarNfseEnvio;
    }

    public class tcCredenciais
    {
        public string Usuario;
        public string Senha;
    }

    public class tcCpfCnpj
    {
        [XmlElement("Cnpj"), XmlElement("Cpf"), XmlChoiceIdentifier("ItemElementName")]
        public string Item;
        [XmlIgnore]
        public tcCpfCnpjChoice ItemElementName;
    }

    public enum tcCpfCnpjChoice { Cnpj, Cpf }

    public class tcEnviarLoteRpsEnvio
    {
        public tcLoteRps LoteRps;
    }

    public class tcLoteRps
    {
        public string NumeroLote;
        public tcCpfCnpj CpfCnpj;
        [XmlArrayItem("Rps")]
        public tcDeclaracaoPrestacaoServico[] ListaRps;
    }

    public class tcDeclaracaoPrestacaoServico
    {
        public tcInfDeclaracaoPrestacaoServico InfDeclaracaoPrestacaoServico;
    }

    public class tcInfDeclaracaoPrestacaoServico
    {
        public tcInfRps Rps;
        public tcDadosServico Servico;
        public tcIdentificacaoPrestador Prestador;
        public tcDadosTomador Tomador;
        public tcIBSCBS IBSCBS;
    }

    public class tcInfRps
    {
        public tcIdentificacaoRps IdentificacaoRps;
        public DateTime DataEmissao;
    }

    public class tcIdentificacaoRps
    {
        public string Numero;
        public string Serie;
        public string Tipo;
    }

    public class tcDadosServico
    {
        public tcValoresDeclaracaoServico Valores;
        public int IssRetido;
        public int CodigoMunicipio;
        public string ItemListaServico;
        public string CodigoNbs;
        public string Discriminacao;
    }

    public class tcValoresDeclaracaoServico
    {
        public decimal ValorServicos;
        public decimal ValorDeducoes;
        public decimal ValorIss;
        public decimal ValorPis;
        public decimal ValorCofins;
        public decimal ValorCsll;
        public decimal ValorIr;
        public decimal ValorInss;
    }

    public class tcIdentificacaoPrestador
    {
        public tcCpfCnpj CpfCnpj;
    }

    public class tcDadosTomador
    {
        public tcIdentificacaoTomador IdentificacaoTomador;
        public string RazaoSocial;
        public tcEndereco Endereco;
        public tcContato Contato;
    }

    public class tcIdentificacaoTomador
    {
        public tcCpfCnpj CpfCnpj;
        public string InscricaoMunicipal;
    }

    public class tcEndereco
    {
        public string Endereco;
        public string Numero;
        public string Complemento;
        public string Bairro;
        public int CodigoMunicipio;
        public string Uf;
        public int CodigoPais;
        public string Cep;
    }

    public class tcContato
    {
        public string Telefone;
        public string Email;
    }

    public class tcIBSCBS
    {
        public string cIndOp;
        public tcDestIBSCBS dest;
        public tcValoresIBSCBS valores;
    }

    public class tcDestIBSCBS
    {
        [XmlElement("CNPJ"), XmlElement("CPF"), XmlChoiceIdentifier("ItemElementName")]
        public string Item;
        [XmlIgnore]
        public tcDestChoice ItemElementName;
        public string xNome;
        public tcEnderecoIBSCBS end;
        public string email;
    }

    public enum tcDestChoice { CNPJ, CPF }

    public class tcEnderecoIBSCBS
    {
        [XmlElement("endExt", typeof(tcEndExt)), XmlElement("endNac", typeof(tcEndNac)), XmlChoiceIdentifier("ItemElementName")]
        public object Item;
        [XmlIgnore]
        public tcEndChoice ItemElementName;
        public string xLgr;
        public string nro;
        public string xCpl;
        public string xBairro;
    }

    public enum tcEndChoice { endExt, endNac }

    public class tcEndNac
    {
        public string CEP;
    }

    public class tcEndExt
    {
        public string cPais;
        public string xCidade;
    }

    public class tcValoresIBSCBS
    {
        public tcTribIBSCBS trib;
    }

    public class tcTribIBSCBS
    {
        public tcGIBSCBS gIBSCBS;
    }

    public class tcGIBSCBS
    {
        public string cClassTrib;
    }

    public class tcComplementoLote
    {
        public tcDadosPrestador DadosPrestador;
        public string NomeMunicipioPrestador;
    }

    public class tcDadosPrestador
    {
        public tcEndereco Endereco;
    }

    public class tcConsultarLoteRpsEnvio
    {
        public string Protocolo;
    }

    public class tcConsultarNfseRpsEnvio
    {
        public tcIdentificacaoRps IdentificacaoRps;
    }

    public class tcConsultarNfseFaixaEnvio
    {
        public tcIdentificacaoPrestador Prestador;
        public tcFaixaNfse Faixa;
    }

    public class tcFaixaNfse
    {
        public string NumeroNfseInicial;
    }

    public class tcCancelarNfseEnvio
    {
        public tcPedidoCancelamento Pedido;
    }

    public class tcPedidoCancelamento
    {
        public tcInfPedidoCancelamento InfPedidoCancelamento;
    }

    public class tcInfPedidoCancelamento
    {
        public tcIdentificacaoNfse IdentificacaoNfse;
    }

    public class tcIdentificacaoNfse
    {
        public tcCpfCnpj CpfCnpj;
        public string Numero;
    }

    // cada ComplementoRps completa o RPS que identifica (Numero, Serie, Tipo)
    public class tcComplementoRps
    {
        public string Numero;
        public string Serie;
        public string Tipo;
        public string InscricaoEstadualTomador;
        public string NomeMunicipioTomador;
        [XmlArrayItem("Campo")]
        public tcCampo[] Campos;
    }

    // um campo complementar: <Campo Nome="codigoNBS">115021000</Campo>
    public class tcCampo
    {
        [XmlAttribute]
        public string Nome;
        [XmlText]
        public string Valor;
    }
}
