/*
 * Tests the Quasar plugin in two ways. Some tests call it through IPluginSolucao and check only
 * the reply string or the ref outputs. Others hand hand-written Quasar response XML to its
 * Converte methods and check the standard nfsetipos objects they return. Request objects come from
 * sample files, and response objects are deserialized from inline strings. The synchronous-send
 * and schema tests aim at loopback port 1 and assert only on what the plugin returns or throws.
 */
using System;
using System.IO;
using System.Xml.Schema;
using System.Xml.Serialization;
using nfsecomum;
using Xunit;

namespace plugin_quasar.Tests
{
    public class PluginQuasarTests
    {
        /// <summary>
        /// The ABRASF namespace. The inline responses declare it as their default namespace, and
        /// the assertions use it to check the namespace of the plugin's reply root and to find its
        /// messages.
        /// </summary>
        private const string NS = "http://www.abrasf.org.br/nfse.xsd";

        /// <summary>
        /// Reads a request sample from the exemplo folder under the test assembly's base directory
        /// and deserializes it with XmlSerializer for type T, so the sample's root must match T's
        /// XML mapping.
        /// </summary>
        internal static T Carrega<T>(string arquivo)
        {
            using (StreamReader leitor = new StreamReader(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "exemplo", arquivo)))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(leitor);
            }
        }

        /// <summary>
        /// Builds the plugin's own Quasar response types from an XML string, so each test can state
        /// the service reply inline.
        /// </summary>
        private static T LeResposta<T>(string xml)
        {
            return (T)new XmlSerializer(typeof(T)).Deserialize(new StringReader(xml));
        }

        [Fact]
        public void IdentificaVersaoEEnderecos()
        {
            IPluginSolucao plugin = new plugins.plugin_quasar();
            string versao = null, producao = null, homologacao = null;
            plugin.Versao(ref versao);
            plugin.RetornaURLs(ref producao, ref homologacao);
            // The plugin reports its version as "3". It has no homologation address and returns
            // the literal text "não possui" instead of a URL.
            Assert.Equal("3", versao);
            Assert.StartsWith("https://", producao);
            Assert.Equal("não possui", homologacao);
        }

        [Fact]
        public void EnvioSincronoRespondeOperacaoNaoImplementada()
        {
            IPluginSolucao plugin = new plugins.plugin_quasar();
            string resposta = null;
            // The assertions check only the reply's XML: its root name, the ABRASF namespace and
            // exactly one MensagemRetorno.
            plugin.BeltaroEnviarLoteRpsSincrono(Carrega<BeltaroEnviarLoteRpsEnvio>("enviar-lote.xml"), "http://127.0.0.1:1/", null, 1, 1, ref resposta);

            var doc = new System.Xml.XmlDocument();
            doc.LoadXml(resposta);
            Assert.Equal("EnviarLoteRpsSincronoResposta", doc.DocumentElement.LocalName);
            Assert.Equal(NS, doc.DocumentElement.NamespaceURI);
            Assert.Single(doc.GetElementsByTagName("MensagemRetorno", NS));
        }

        [Fact]
        public void ConverteRespostaDoLoteComNfse()
        {
            // This reply has no Situacao. It also has prefixed identifiers (P15, T15), an empty
            // Complemento, RPS status 2, and ISS and CNAE given as text, so each conversion rule
            // below has input to act on.
            var quasar = LeResposta<nfse_quasar.ConsultarLoteRpsResposta>(
                "<ConsultarLoteRpsResposta xmlns=\"" + NS + "\"><ListaNfse><CompNfse><Nfse><InfNfse Id=\"T15\">" +
                "<Numero>P15</Numero><CodigoVerificacao>AB12</CodigoVerificacao><DataEmissao>2026-12-18T10:00:00</DataEmissao>" +
                "<PrestadorServico><Endereco><Endereco>Rua A</Endereco><Numero>10</Numero><Complemento></Complemento><Uf>MG</Uf></Endereco></PrestadorServico>" +
                "<DeclaracaoPrestacaoServico><InfDeclaracaoPrestacaoServico><Rps><IdentificacaoRps><Numero>7</Numero><Serie>NFS</Serie><Tipo>1</Tipo></IdentificacaoRps>" +
                "<DataEmissao>2026-12-18</DataEmissao><Status>2</Status></Rps><Competencia>2026-12-18</Competencia>" +
                "<Servico><Valores><ValorServicos>100.00</ValorServicos><ValorIss>2.50</ValorIss></Valores><IssRetido>2</IssRetido>" +
                "<ItemListaServico>01.07</ItemListaServico><CodigoCnae>6209100</CodigoCnae><Discriminacao>Suporte</Discriminacao><CodigoMunicipio>3147105</CodigoMunicipio><ExigibilidadeISS>1</ExigibilidadeISS></Servico>" +
                "</InfDeclaracaoPrestacaoServico></DeclaracaoPrestacaoServico></InfNfse></Nfse></CompNfse></ListaNfse></ConsultarLoteRpsResposta>");

            nfsetipos.ConsultarLoteRpsResposta padrao = new plugins.plugin_quasar().ConverteConsultarLoteRpsResposta(quasar);

            // Situacao is expected to be 4 even though the Quasar reply has no Situacao element.
            Assert.Equal(4, padrao.Situacao);
            nfsetipos.tcInfNfse nfse = Assert.Single(((nfsetipos.ConsultarLoteRpsRespostaListaNfse)padrao.Item).CompNfse).Nfse.InfNfse;
            // Both the number P15 and the Id T15 are expected to come out as "015".
            Assert.Equal("015", nfse.Numero);
            Assert.Equal("015", nfse.Id);
            Assert.Equal("AB12", nfse.CodigoVerificacao);
            // The empty Complemento element must become null, not an empty string.
            Assert.Null(nfse.EnderecoPrestadorServico.Complemento);
            var inf = nfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico;
            Assert.Equal("7", inf.Rps.IdentificacaoRps.Numero);
            // RPS status 2 in the Quasar reply is expected as status 1 in the standard type.
            Assert.Equal(1, inf.Rps.Status);
            Assert.Equal(2.50m, inf.Servico.Valores.ValorIss);
            Assert.Equal(6209100, inf.Servico.CodigoCnae);
        }

        [Fact]
        public void ConverteRespostaDaFaixaComMensagens()
        {
            // The second message has no Correcao. This checks that messages keep their order and
            // that a missing optional field does not drop the message.
            var quasar = LeResposta<nfse_quasar.ConsultarNfseFaixaResposta>(
                "<ConsultarNfseFaixaResposta xmlns=\"" + NS + "\"><ListaMensagemRetorno>" +
                "<MensagemRetorno><Codigo>E10</Codigo><Mensagem>Nenhuma NFS-e</Mensagem><Correcao>Revise a faixa</Correcao></MensagemRetorno>" +
                "<MensagemRetorno><Codigo>E11</Codigo><Mensagem>Outra</Mensagem></MensagemRetorno></ListaMensagemRetorno></ConsultarNfseFaixaResposta>");

            nfsetipos.ConsultarNfseFaixaResposta padrao = new plugins.plugin_quasar().ConverteConsultarNfseResposta(quasar);

            // When the reply carries messages, Item holds a ListaMensagemRetorno rather than a
            // list of NFS-e.
            var mensagens = ((nfsetipos.ListaMensagemRetorno)padrao.Item).MensagemRetorno;
            Assert.Equal(2, mensagens.Length);
            Assert.Equal("E10", mensagens[0].Codigo);
            Assert.Equal("Revise a faixa", mensagens[0].Correcao);
            Assert.Equal("Outra", mensagens[1].Mensagem);
        }

        [Fact]
        public void RequisicaoRecusadaPeloSchemaNaoEEnviada()
        {
            BeltaroConsultarLoteRpsEnvio envio = Carrega<BeltaroConsultarLoteRpsEnvio>("consultar-lote.xml");
            // Clearing Protocolo makes the request invalid against the schema.
            envio.ConsultarLoteRpsEnvio.Protocolo = null;
            string resposta = null;

            // Schema validation has to throw before anything is sent. The error message must name
            // the Protocolo element, and the ref reply must stay null.
            var erro = Assert.Throws<XmlSchemaValidationException>(() => new plugins.plugin_quasar().BeltaroConsultarLoteRps(envio, "http://127.0.0.1:1/", null, ref resposta));
            Assert.Contains("Protocolo", erro.Message);
            Assert.Null(resposta);
        }
    }
}
