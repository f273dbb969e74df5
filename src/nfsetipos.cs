/*
 * Gives the host side's messages as classes for XmlSerializer. Each Beltaro class is a root that
 * wraps one plain ABRASF request under a child element named after it. The lot request also
 * carries ComplementoServicos. These wrappers are what example.Program deserializes. The Resposta
 * classes and ListaMensagemRetorno are roots too, so they can be read or written as whole
 * documents. The plain request classes have no XmlRoot and appear only inside a wrapper. The
 * shapes resemble nfse_vitoria but differ in places such as CodigoPais, the date types and the
 * cancellation list.
 */
using System;
using System.Xml.Serialization;

// The common ABRASF layout: the requests the host program hands to the plug-in and the replies
// it gets back, in the namespace http://www.abrasf.org.br/nfse.xsd.
namespace nfsetipos
{
    /// <summary>
    /// Member names must equal the Cnpj and Cpf element names, because XmlChoiceIdentifier maps by
    /// name.
    /// </summary>
    public enum ItemChoiceType
    {
        Cnpj,
        Cpf,
    }

    public enum ItemsChoiceType3
    {
        NumeroLote,
        DataRecebimento,
        Protocolo,
        ListaMensagemRetorno,
    }

    public class tcCpfCnpj
    {
        /// <summary>
        /// The element written follows ItemElementName, which defaults to Cnpj. A CPF therefore
        /// needs ItemElementName set to Cpf.
        /// </summary>
        [XmlElement("Cnpj", typeof(string))]
        [XmlElement("Cpf", typeof(string))]
        [XmlChoiceIdentifier("ItemElementName")]
        public string Item;
        [XmlIgnore]
        public ItemChoiceType ItemElementName;
    }

    public class tcEndereco
    {
        public string Endereco;
        public string Numero;
        public string Complemento;
        public string Bairro;
        public int CodigoMunicipio;
        [XmlIgnore]
        public bool CodigoMunicipioSpecified;
        public string Uf;
        /// <summary>
        /// CodigoPais is an int here and is written only when CodigoPaisSpecified is true. Text
        /// that is not an integer makes deserialization fail.
        /// </summary>
        public int CodigoPais;
        [XmlIgnore]
        public bool CodigoPaisSpecified;
        public string Cep;
    }

    public class tcContato
    {
        public string Telefone;
        public string Email;
    }

    public class tcIdentificacaoRps
    {
        public string Numero;
        public string Serie;
        public sbyte Tipo;
    }

    public class tcInfRps
    {
        public tcIdentificacaoRps IdentificacaoRps;
        /// <summary>
        /// Without a DataType, DataEmissao is an xs:dateTime. Its Kind decides whether an offset, Z
        /// or no zone is written.
        /// </summary>
        public DateTime DataEmissao;
        public sbyte Status;
        /// <summary>
        /// A null RpsSubstituido is left out.
        /// </summary>
        public tcIdentificacaoRps RpsSubstituido;
        [XmlAttribute]
        public string Id;
    }

    public class tcValoresDeclaracaoServico
    {
        public decimal ValorServicos;
        public decimal ValorDeducoes;
        [XmlIgnore]
        public bool ValorDeducoesSpecified;
        public decimal ValorPis;
        [XmlIgnore]
        public bool ValorPisSpecified;
        public decimal ValorCofins;
        [XmlIgnore]
        public bool ValorCofinsSpecified;
        public decimal ValorInss;
        [XmlIgnore]
        public bool ValorInssSpecified;
        public decimal ValorIr;
        [XmlIgnore]
        public bool ValorIrSpecified;
        public decimal ValorCsll;
        [XmlIgnore]
        public bool ValorCsllSpecified;
        public decimal OutrasRetencoes;
        [XmlIgnore]
        public bool OutrasRetencoesSpecified;
        public decimal ValorIss;
        [XmlIgnore]
        public bool ValorIssSpecified;
        public decimal Aliquota;
        [XmlIgnore]
        public bool AliquotaSpecified;
        public decimal DescontoIncondicionado;
        [XmlIgnore]
        public bool DescontoIncondicionadoSpecified;
        public decimal DescontoCondicionado;
        [XmlIgnore]
        public bool DescontoCondicionadoSpecified;
    }

    public class tcDadosServico
    {
        public tcValoresDeclaracaoServico Valores;
        public sbyte IssRetido;
        public sbyte ResponsavelRetencao;
        [XmlIgnore]
        public bool ResponsavelRetencaoSpecified;
        public string ItemListaServico;
        public int CodigoCnae;
        [XmlIgnore]
        public bool CodigoCnaeSpecified;
        public string CodigoTributacaoMunicipio;
        public string Discriminacao;
        public int CodigoMunicipio;
        /// <summary>
        /// CodigoPais is text here, unlike the int in tcEndereco.
        /// </summary>
        public string CodigoPais;
        public sbyte ExigibilidadeISS;
        public int MunicipioIncidencia;
        [XmlIgnore]
        public bool MunicipioIncidenciaSpecified;
        public string NumeroProcesso;
    }

    public class tcIdentificacaoPrestador
    {
        public tcCpfCnpj CpfCnpj;
        public string InscricaoMunicipal;
    }

    public class tcIdentificacaoTomador
    {
        public tcCpfCnpj CpfCnpj;
        public string InscricaoMunicipal;
    }

    public class tcDadosTomador
    {
        public tcIdentificacaoTomador IdentificacaoTomador;
        public string RazaoSocial;
        public tcEndereco Endereco;
        public tcContato Contato;
    }

    public class tcDadosIntermediario
    {
        public tcIdentificacaoPrestador IdentificacaoIntermediario;
        public string RazaoSocial;
    }

    public class tcDadosConstrucaoCivil
    {
        public string CodigoObra;
        public string Art;
    }

    public class tcInfDeclaracaoPrestacaoServico
    {
        public tcInfRps Rps;
        /// <summary>
        /// Competencia is written with its time as well, unlike the date-only field in
        /// nfse_vitoria.
        /// </summary>
        public DateTime Competencia;
        public tcDadosServico Servico;
        public tcIdentificacaoPrestador Prestador;
        public tcDadosTomador Tomador;
        public tcDadosIntermediario Intermediario;
        /// <summary>
        /// ConstrucaoCivil is left out when null.
        /// </summary>
        public tcDadosConstrucaoCivil ConstrucaoCivil;
        public sbyte RegimeEspecialTributacao;
        [XmlIgnore]
        public bool RegimeEspecialTributacaoSpecified;
        public sbyte OptanteSimplesNacional;
        public sbyte IncentivoFiscal;
    }

    public class tcDeclaracaoPrestacaoServico
    {
        public tcInfDeclaracaoPrestacaoServico InfDeclaracaoPrestacaoServico;
    }

    public class tcLoteRps
    {
        public string NumeroLote;
        public tcCpfCnpj CpfCnpj;
        public string InscricaoMunicipal;
        public int QuantidadeRps;
        /// <summary>
        /// Written as a ListaRps wrapper holding one Rps element per entry.
        /// </summary>
        [XmlArrayItem("Rps")]
        public tcDeclaracaoPrestacaoServico[] ListaRps;
        [XmlAttribute]
        public string Id;
        [XmlAttribute]
        public string versao;
    }

    /// <summary>
    /// With no XmlRoot, this class appears only as the EnviarLoteRpsEnvio child of
    /// BeltaroEnviarLoteRpsEnvio, named after that field.
    /// </summary>
    public class EnviarLoteRpsEnvio
    {
        public tcLoteRps LoteRps;
    }

    /// <summary>
    /// What the host adds to each RPS of a lot, at the same index as ListaRps: the service's
    /// country.
    /// </summary>
    public class tcComplementoServico
    {
        /// <summary>
        /// Carries a complete tcDadosServico, with the same Specified rules as the one inside the
        /// RPS.
        /// </summary>
        public tcDadosServico Servico;
    }

    [XmlRoot(Namespace = "http://www.abrasf.org.br/nfse.xsd", IsNullable = false)]
    public class BeltaroEnviarLoteRpsEnvio
    {
        /// <summary>
        /// Field names double as element names, so this reads the child element EnviarLoteRpsEnvio.
        /// </summary>
        public EnviarLoteRpsEnvio EnviarLoteRpsEnvio;
        /// <summary>
        /// Written as a ComplementoServicos element with one ComplementoServico per entry. A null
        /// array leaves the element out.
        /// </summary>
        [XmlArrayItem("ComplementoServico")]
        public tcComplementoServico[] ComplementoServicos;
    }

    public class ConsultarLoteRpsEnvio
    {
        public tcIdentificacaoPrestador Prestador;
        public string Protocolo;
    }

    [XmlRoot(Namespace = "http://www.abrasf.org.br/nfse.xsd", IsNullable = false)]
    public class BeltaroConsultarLoteRpsEnvio
    {
        /// <summary>
        /// The wrapped request sits in a ConsultarLoteRpsEnvio child element.
        /// </summary>
        public ConsultarLoteRpsEnvio ConsultarLoteRpsEnvio;
    }

    public class ConsultarNfseRpsEnvio
    {
        public tcIdentificacaoRps IdentificacaoRps;
        public tcIdentificacaoPrestador Prestador;
    }

    [XmlRoot(Namespace = "http://www.abrasf.org.br/nfse.xsd", IsNullable = false)]
    public class BeltaroConsultarNfseRpsEnvio
    {
        /// <summary>
        /// The wrapped request sits in a ConsultarNfseRpsEnvio child element.
        /// </summary>
        public ConsultarNfseRpsEnvio ConsultarNfseRpsEnvio;
    }

    public class ConsultarNfseFaixaEnvioFaixa
    {
        public string NumeroNfseInicial;
        public string NumeroNfseFinal;
    }

    public class ConsultarNfseFaixaEnvio
    {
        public tcIdentificacaoPrestador Prestador;
        public ConsultarNfseFaixaEnvioFaixa Faixa;
        public string Pagina;
    }

    [XmlRoot(Namespace = "http://www.abrasf.org.br/nfse.xsd", IsNullable = false)]
    public class BeltaroConsultarNfseEnvio
    {
        /// <summary>
        /// The root is named BeltaroConsultarNfseEnvio, but its child element is
        /// ConsultarNfseFaixaEnvio.
        /// </summary>
        public ConsultarNfseFaixaEnvio ConsultarNfseFaixaEnvio;
    }

    public class tcIdentificacaoNfse
    {
        public string Numero;
        public tcCpfCnpj CpfCnpj;
        public string InscricaoMunicipal;
        public int CodigoMunicipio;
    }

    public class tcInfPedidoCancelamento
    {
        public tcIdentificacaoNfse IdentificacaoNfse;
        public sbyte CodigoCancelamento;
        [XmlIgnore]
        public bool CodigoCancelamentoSpecified;
        [XmlAttribute]
        public string Id;
    }

    public class tcPedidoCancelamento
    {
        public tcInfPedidoCancelamento InfPedidoCancelamento;
    }

    public class CancelarNfseEnvio
    {
        public tcPedidoCancelamento Pedido;
    }

    [XmlRoot(Namespace = "http://www.abrasf.org.br/nfse.xsd", IsNullable = false)]
    public class BeltaroCancelarNfseEnvio
    {
        /// <summary>
        /// The wrapped request sits in a CancelarNfseEnvio child element.
        /// </summary>
        public CancelarNfseEnvio CancelarNfseEnvio;
    }

    public class tcMensagemRetorno
    {
        public string Codigo;
        public string Mensagem;
        public string Correcao;
    }

    /// <summary>
    /// Unlike its counterpart in nfse_vitoria, this class is also a root, so a ListaMensagemRetorno
    /// can stand alone as a document.
    /// </summary>
    [XmlRoot(Namespace = "http://www.abrasf.org.br/nfse.xsd", IsNullable = false)]
    public class ListaMensagemRetorno
    {
        [XmlElement("MensagemRetorno")]
        public tcMensagemRetorno[] MensagemRetorno;
    }

    public class tcMensagemRetornoLote
    {
        public tcIdentificacaoRps IdentificacaoRps;
        public string Codigo;
        public string Mensagem;
    }

    public class ListaMensagemRetornoLote
    {
        [XmlElement("MensagemRetorno")]
        public tcMensagemRetornoLote[] MensagemRetorno;
    }

    public class tcValoresNfse
    {
        public decimal BaseCalculo;
        [XmlIgnore]
        public bool BaseCalculoSpecified;
        public decimal Aliquota;
        [XmlIgnore]
        public bool AliquotaSpecified;
        public decimal ValorIss;
        [XmlIgnore]
        public bool ValorIssSpecified;
        public decimal ValorLiquidoNfse;
    }

    public class tcIdentificacaoOrgaoGerador
    {
        public int CodigoMunicipio;
        public string Uf;
    }

    public class tcInfNfse
    {
        public string Numero;
        public string CodigoVerificacao;
        public DateTime DataEmissao;
        /// <summary>
        /// NfseSubstituida is kept as text and left out when null.
        /// </summary>
        public string NfseSubstituida;
        public string OutrasInformacoes;
        public tcValoresNfse ValoresNfse;
        public decimal ValorCredito;
        [XmlIgnore]
        public bool ValorCreditoSpecified;
        /// <summary>
        /// The provider's address sits directly here rather than under a PrestadorServico element.
        /// </summary>
        public tcEndereco EnderecoPrestadorServico;
        public tcIdentificacaoOrgaoGerador OrgaoGerador;
        public tcDeclaracaoPrestacaoServico DeclaracaoPrestacaoServico;
        [XmlAttribute]
        public string Id;
    }

    public class tcNfse
    {
        public tcInfNfse InfNfse;
        /// <summary>
        /// The versao attribute is written only when it is non-null.
        /// </summary>
        [XmlAttribute]
        public string versao;
    }

    public class tcCompNfse
    {
        public tcNfse Nfse;
    }

    [XmlRoot(Namespace = "http://www.abrasf.org.br/nfse.xsd", IsNullable = false)]
    public class EnviarLoteRpsResposta
    {
        /// <summary>
        /// NumeroLote and Protocolo are both strings, so ItemsElementName at the same index is what
        /// distinguishes them.
        /// </summary>
        [XmlElement("NumeroLote", typeof(string), DataType = "nonNegativeInteger")]
        [XmlElement("DataRecebimento", typeof(DateTime))]
        [XmlElement("Protocolo", typeof(string))]
        [XmlElement("ListaMensagemRetorno", typeof(ListaMensagemRetorno))]
        [XmlChoiceIdentifier("ItemsElementName")]
        public object[] Items;
        [XmlIgnore]
        public ItemsChoiceType3[] ItemsElementName;
    }

    public class ConsultarLoteRpsRespostaListaNfse
    {
        [XmlElement("CompNfse")]
        public tcCompNfse[] CompNfse;
    }

    [XmlRoot(Namespace = "http://www.abrasf.org.br/nfse.xsd", IsNullable = false)]
    public class ConsultarLoteRpsResposta
    {
        /// <summary>
        /// Situacao is 0 when the element is missing.
        /// </summary>
        public sbyte Situacao;
        [XmlElement("ListaNfse", typeof(ConsultarLoteRpsRespostaListaNfse))]
        [XmlElement("ListaMensagemRetorno", typeof(ListaMensagemRetorno))]
        [XmlElement("ListaMensagemRetornoLote", typeof(ListaMensagemRetornoLote))]
        public object Item;
    }

    [XmlRoot(Namespace = "http://www.abrasf.org.br/nfse.xsd", IsNullable = false)]
    public class ConsultarNfseRpsResposta
    {
        [XmlElement("CompNfse", typeof(tcCompNfse))]
        [XmlElement("ListaMensagemRetorno", typeof(ListaMensagemRetorno))]
        public object Item;
    }

    public class ConsultarNfseFaixaRespostaListaNfse
    {
        [XmlElement("CompNfse")]
        public tcCompNfse[] CompNfse;
    }

    [XmlRoot(Namespace = "http://www.abrasf.org.br/nfse.xsd", IsNullable = false)]
    public class ConsultarNfseFaixaResposta
    {
        [XmlElement("ListaNfse", typeof(ConsultarNfseFaixaRespostaListaNfse))]
        [XmlElement("ListaMensagemRetorno", typeof(ListaMensagemRetorno))]
        public object Item;
    }

    public class tcConfirmacaoCancelamento
    {
        public tcPedidoCancelamento Pedido;
        public DateTime DataHora;
    }

    public class tcCancelamentoNfse
    {
        public tcConfirmacaoCancelamento Confirmacao;
        [XmlAttribute]
        public string versao;
    }

    public class RetCancelamento
    {
        /// <summary>
        /// The NfseCancelamento elements repeat directly under RetCancelamento. A null array writes
        /// an empty RetCancelamento.
        /// </summary>
        [XmlElement("NfseCancelamento")]
        public tcCancelamentoNfse[] NfseCancelamento;
    }

    [XmlRoot(Namespace = "http://www.abrasf.org.br/nfse.xsd", IsNullable = false)]
    public class CancelarNfseResposta
    {
        /// <summary>
        /// Item is a RetCancelamento or a ListaMensagemRetorno, told apart by its runtime type.
        /// </summary>
        [XmlElement("RetCancelamento", typeof(RetCancelamento))]
        [XmlElement("ListaMensagemRetorno", typeof(ListaMensagemRetorno))]
        public object Item;
    }
}
