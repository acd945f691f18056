// Stand-in for the host's library nfsetipos: the standard ABRASF types that the plug-in reads and writes,
// only the members it uses, with the XmlSerializer attributes of the standard XML.
using System;
using System.Xml.Serialization;

namespace nfsetipos
{
    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd", IncludeInSchema = false)]
    public enum ItemChoiceType
    {
        Cnpj,
        Cpf,
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd", IncludeInSchema = false)]
    public enum ItemsChoiceType3
    {
        NumeroLote,
        DataRecebimento,
        Protocolo,
        ListaMensagemRetorno,
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class tcCpfCnpj
    {
        [XmlElement("Cnpj", typeof(string))]
        [XmlElement("Cpf", typeof(string))]
        [XmlChoiceIdentifier("ItemElementName")]
        public string Item;

        [XmlIgnore]
        public ItemChoiceType ItemElementName;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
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
        public int CodigoPais;
        [XmlIgnore]
        public bool CodigoPaisSpecified;
        public string Cep;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class tcContato
    {
        public string Telefone;
        public string Email;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class tcIdentificacaoRps
    {
        [XmlElement(DataType = "nonNegativeInteger")]
        public string Numero;
        public string Serie;
        public sbyte Tipo;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class tcIdentificacaoPrestador
    {
        public tcCpfCnpj CpfCnpj;
        public string InscricaoMunicipal;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class tcIdentificacaoTomador
    {
        public tcCpfCnpj CpfCnpj;
        public string InscricaoMunicipal;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class tcDadosTomador
    {
        public tcIdentificacaoTomador IdentificacaoTomador;
        public string RazaoSocial;
        public tcEndereco Endereco;
        public tcContato Contato;
    }

    /// <summary>
    /// Empty in this stub, so XmlSerializer writes a non-null Intermediario as an element with no
    /// children, unlike the ABRASF type, which has child elements.
    /// </summary>
    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class tcDadosIntermediario
    {
    }

    /// <summary>
    /// Empty in this stub, so XmlSerializer writes a non-null ConstrucaoCivil as an element with no
    /// children, unlike the ABRASF type, which has child elements.
    /// </summary>
    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class tcDadosConstrucaoCivil
    {
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class tcInfRps
    {
        [XmlAttribute]
        public string Id;
        public tcIdentificacaoRps IdentificacaoRps;
        [XmlElement(DataType = "date")]
        public DateTime DataEmissao;
        public sbyte Status;
        public tcIdentificacaoRps RpsSubstituido;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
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

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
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
        public string CodigoPais;
        public sbyte ExigibilidadeISS;
        public int MunicipioIncidencia;
        [XmlIgnore]
        public bool MunicipioIncidenciaSpecified;
        public string NumeroProcesso;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class tcInfDeclaracaoPrestacaoServico
    {
        public tcInfRps Rps;
        [XmlElement(DataType = "date")]
        public DateTime Competencia;
        public tcDadosServico Servico;
        public tcIdentificacaoPrestador Prestador;
        public tcDadosTomador Tomador;
        public tcDadosIntermediario Intermediario;
        public tcDadosConstrucaoCivil ConstrucaoCivil;
        public sbyte RegimeEspecialTributacao;
        [XmlIgnore]
        public bool RegimeEspecialTributacaoSpecified;
        public sbyte OptanteSimplesNacional;
        public sbyte IncentivoFiscal;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class tcDeclaracaoPrestacaoServico
    {
        public tcInfDeclaracaoPrestacaoServico InfDeclaracaoPrestacaoServico;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class tcLoteRps
    {
        [XmlAttribute]
        public string Id;
        [XmlElement(DataType = "nonNegativeInteger")]
        public string NumeroLote;
        public tcCpfCnpj CpfCnpj;
        public string InscricaoMunicipal;
        public int QuantidadeRps;
        [XmlArrayItem("Rps", IsNullable = false)]
        public tcDeclaracaoPrestacaoServico[] ListaRps;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class tcMensagemRetorno
    {
        public string Codigo;
        public string Mensagem;
        public string Correcao;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class tcMensagemRetornoLote
    {
        public tcIdentificacaoRps IdentificacaoRps;
        public string Codigo;
        public string Mensagem;
    }

    [XmlType(AnonymousType = true, Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    [XmlRoot(Namespace = "http://www.abrasf.org.br/nfse.xsd", IsNullable = false)]
    public class ListaMensagemRetorno
    {
        [XmlElement("MensagemRetorno")]
        public tcMensagemRetorno[] MensagemRetorno;
    }

    [XmlType(AnonymousType = true, Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    [XmlRoot(Namespace = "http://www.abrasf.org.br/nfse.xsd", IsNullable = false)]
    public class ListaMensagemRetornoLote
    {
        [XmlElement("MensagemRetorno")]
        public tcMensagemRetornoLote[] MensagemRetorno;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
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

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class tcIdentificacaoOrgaoGerador
    {
        public int CodigoMunicipio;
        public string Uf;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class tcInfNfse
    {
        [XmlAttribute]
        public string Id;
        [XmlElement(DataType = "nonNegativeInteger")]
        public string Numero;
        public string CodigoVerificacao;
        public DateTime DataEmissao;
        [XmlElement(DataType = "nonNegativeInteger")]
        public string NfseSubstituida;
        public string OutrasInformacoes;
        public tcValoresNfse ValoresNfse;
        public decimal ValorCredito;
        [XmlIgnore]
        public bool ValorCreditoSpecified;
        public tcEndereco EnderecoPrestadorServico;
        public tcIdentificacaoOrgaoGerador OrgaoGerador;
        public tcDeclaracaoPrestacaoServico DeclaracaoPrestacaoServico;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class tcNfse
    {
        [XmlAttribute]
        public string versao;
        public tcInfNfse InfNfse;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class tcCompNfse
    {
        public tcNfse Nfse;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class tcIdentificacaoNfse
    {
        [XmlElement(DataType = "nonNegativeInteger")]
        public string Numero;
        public tcCpfCnpj CpfCnpj;
        public string InscricaoMunicipal;
        public int CodigoMunicipio;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class tcInfPedidoCancelamento
    {
        [XmlAttribute]
        public string Id;
        public tcIdentificacaoNfse IdentificacaoNfse;
        public sbyte CodigoCancelamento;
        [XmlIgnore]
        public bool CodigoCancelamentoSpecified;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class tcPedidoCancelamento
    {
        public tcInfPedidoCancelamento InfPedidoCancelamento;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class tcConfirmacaoCancelamento
    {
        public tcPedidoCancelamento Pedido;
        public DateTime DataHora;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class tcCancelamentoNfse
    {
        [XmlAttribute]
        public string versao;
        public tcConfirmacaoCancelamento Confirmacao;
    }

    [XmlType(AnonymousType = true, Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    [XmlRoot(Namespace = "http://www.abrasf.org.br/nfse.xsd", IsNullable = false)]
    public class EnviarLoteRpsEnvio
    {
        public tcLoteRps LoteRps;
    }

    [XmlType(AnonymousType = true, Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    [XmlRoot(Namespace = "http://www.abrasf.org.br/nfse.xsd", IsNullable = false)]
    public class EnviarLoteRpsResposta
    {
        [XmlElement("NumeroLote", typeof(string), DataType = "nonNegativeInteger")]
        [XmlElement("DataRecebimento", typeof(DateTime))]
        [XmlElement("Protocolo", typeof(string))]
        [XmlElement("ListaMensagemRetorno", typeof(ListaMensagemRetorno))]
        [XmlChoiceIdentifier("ItemsElementName")]
        public object[] Items;

        [XmlIgnore]
        public ItemsChoiceType3[] ItemsElementName;
    }

    [XmlType(AnonymousType = true, Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    [XmlRoot(Namespace = "http://www.abrasf.org.br/nfse.xsd", IsNullable = false)]
    public class ConsultarLoteRpsEnvio
    {
        public tcIdentificacaoPrestador Prestador;
        public string Protocolo;
    }

    [XmlType(AnonymousType = true, Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class ConsultarLoteRpsRespostaListaNfse
    {
        [XmlElement("CompNfse")]
        public tcCompNfse[] CompNfse;
    }

    [XmlType(AnonymousType = true, Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    [XmlRoot(Namespace = "http://www.abrasf.org.br/nfse.xsd", IsNullable = false)]
    public class ConsultarLoteRpsResposta
    {
        public sbyte Situacao;

        [XmlElement("ListaMensagemRetorno", typeof(ListaMensagemRetorno))]
        [XmlElement("ListaNfse", typeof(ConsultarLoteRpsRespostaListaNfse))]
        public object Item;
    }

    [XmlType(AnonymousType = true, Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    [XmlRoot(Namespace = "http://www.abrasf.org.br/nfse.xsd", IsNullable = false)]
    public class ConsultarNfseRpsEnvio
    {
        public tcIdentificacaoRps IdentificacaoRps;
        public tcIdentificacaoPrestador Prestador;
    }

    [XmlType(AnonymousType = true, Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    [XmlRoot(Namespace = "http://www.abrasf.org.br/nfse.xsd", IsNullable = false)]
    public class ConsultarNfseRpsResposta
    {
        [XmlElement("CompNfse", typeof(tcCompNfse))]
        [XmlElement("ListaMensagemRetorno", typeof(ListaMensagemRetorno))]
        public object Item;
    }

    [XmlType(AnonymousType = true, Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class ConsultarNfseFaixaEnvioFaixa
    {
        [XmlElement(DataType = "nonNegativeInteger")]
        public string NumeroNfseInicial;
        [XmlElement(DataType = "nonNegativeInteger")]
        public string NumeroNfseFinal;
    }

    [XmlType(AnonymousType = true, Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    [XmlRoot(Namespace = "http://www.abrasf.org.br/nfse.xsd", IsNullable = false)]
    public class ConsultarNfseFaixaEnvio
    {
        public tcIdentificacaoPrestador Prestador;
        public ConsultarNfseFaixaEnvioFaixa Faixa;
        [XmlElement(DataType = "nonNegativeInteger")]
        public string Pagina;
    }

    [XmlType(AnonymousType = true, Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class ConsultarNfseFaixaRespostaListaNfse
    {
        [XmlElement("CompNfse")]
        public tcCompNfse[] CompNfse;
    }

    [XmlType(AnonymousType = true, Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    [XmlRoot(Namespace = "http://www.abrasf.org.br/nfse.xsd", IsNullable = false)]
    public class ConsultarNfseFaixaResposta
    {
        [XmlElement("ListaMensagemRetorno", typeof(ListaMensagemRetorno))]
        [XmlElement("ListaNfse", typeof(ConsultarNfseFaixaRespostaListaNfse))]
        public object Item;
    }

    [XmlType(AnonymousType = true, Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    [XmlRoot(Namespace = "http://www.abrasf.org.br/nfse.xsd", IsNullable = false)]
    public class CancelarNfseEnvio
    {
        public tcPedidoCancelamento Pedido;
    }

    [XmlType(AnonymousType = true, Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    [XmlRoot(Namespace = "http://www.abrasf.org.br/nfse.xsd", IsNullable = false)]
    public class CancelarNfseResposta
    {
        [XmlElement("ListaMensagemRetorno", typeof(ListaMensagemRetorno))]
        [XmlElement("RetCancelamento", typeof(tcCancelamentoNfse[]))]
        public object Item;
    }
}
