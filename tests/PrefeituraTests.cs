/*
 * Integration tests that drive the plugin's Beltaro calls against a local prefeitura.Servidor over
 * HTTP on the loopback. Each helper loads a sample request through PluginQuasarTests.Carrega and
 * overwrites only the fields that must vary. It then calls the plugin, which fills the response
 * string by ref, and parses that string into an XmlDocument. Tests that need an issued NFS-e must
 * first send a lot and then query it by the returned protocol to learn the note number. The RPS
 * numbers come from a static counter shared by every test in the class.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using nfsecomum;
using Xunit;

namespace plugin_quasar.Tests
{
    // Sobe o substituto do webservice do municipio numa porta livre do loopback.
    public class PrefeituraFixture : IDisposable
    {
        /// <summary>
        /// Endpoint the tests call; it sits under the server's root prefix, which ends with a
        /// slash.
        /// </summary>
        public readonly string Url;
        private readonly prefeitura.Servidor servidor;

        public PrefeituraFixture()
        {
            // Port 0 makes the OS choose a free loopback port. The listener is stopped at once so
            // that the server built below can bind that same port.
            TcpListener livre = new TcpListener(IPAddress.Loopback, 0);
            livre.Start();
            int porta = ((IPEndPoint)livre.LocalEndpoint).Port;
            livre.Stop();
            servidor = new prefeitura.Servidor("http://127.0.0.1:" + porta + "/");
            servidor.Inicia();
            Url = "http://127.0.0.1:" + porta + "/nfse";
        }

        public void Dispose()
        {
            // xUnit disposes a class fixture after the last test of the class, so one server
            // instance serves all the tests.
            servidor.Dispose();
        }
    }

    public class PrefeituraTests : IClassFixture<PrefeituraFixture>
    {
        private readonly string url;
        private readonly IPluginSolucao plugin = new plugins.plugin_quasar();
        /// <summary>
        /// Next unused RPS number minus one, starting at 100; each EnviaLote reserves two
        /// consecutive numbers from it.
        /// </summary>
        private static int proximoRps = 100;

        public PrefeituraTests(PrefeituraFixture prefeitura)
        {
            url = prefeitura.Url;
        }

        private static XmlDocument Xml(string resposta)
        {
            XmlDocument doc = new XmlDocument();
            // Strips a leading U+FEFF byte order mark from the response so that it does not come
            // before the XML content that LoadXml parses.
            doc.LoadXml(resposta.TrimStart('\uFEFF'));
            return doc;
        }

        private static string Valor(XmlDocument doc, string nome, int indice = 0)
        {
            // The namespace "*" matches elements by local name in any namespace, and indice picks
            // the nth match in document order. If no element sits at that position, the list
            // yields null and InnerText throws NullReferenceException.
            return doc.GetElementsByTagName(nome, "*")[indice].InnerText;
        }

        private static X509Certificate2 Certificado()
        {
            // Loads certificado.pfx from the test output directory; the Exportable flag keeps the
            // private key exportable.
            return new X509Certificate2(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "certificado.pfx"), "1234", X509KeyStorageFlags.Exportable);
        }

        // Envia o lote de exemplo com dois RPS de numeros novos e devolve a resposta padrao.
        private XmlDocument EnviaLote(out string rps, string senha = "senha123", X509Certificate2 certificado = null)
        {
            BeltaroEnviarLoteRpsEnvio envio = PluginQuasarTests.Carrega<BeltaroEnviarLoteRpsEnvio>("enviar-lote.xml");
            // Interlocked.Add returns the new total, so the reserved pair is always distinct. For
            // example, 100 becomes 102, the first RPS is 101 and the second is 102; the next call
            // gives 103 and 104.
            rps = (System.Threading.Interlocked.Add(ref proximoRps, 2) - 1).ToString();
            envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero = rps;
            // The second RPS always gets the number right after the first, so both fit inside the
            // reserved pair.
            envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[1].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero = (int.Parse(rps) + 1).ToString();
            envio.Credenciais.Senha = senha;
            string resposta = null;
            // Passing a null certificate sends the lot unsigned;
            // LoteECancelamentoAssinadosSaoAceitos passes a real one.
            plugin.BeltaroEnviarLoteRps(envio, url, certificado, ref resposta);
            return Xml(resposta);
        }

        private XmlDocument ConsultaLote(string protocolo)
        {
            BeltaroConsultarLoteRpsEnvio envio = PluginQuasarTests.Carrega<BeltaroConsultarLoteRpsEnvio>("consultar-lote.xml");
            envio.ConsultarLoteRpsEnvio.Protocolo = protocolo;
            string resposta = null;
            plugin.BeltaroConsultarLoteRps(envio, url, null, ref resposta);
            return Xml(resposta);
        }

        private XmlDocument ConsultaRps(string rps)
        {
            BeltaroConsultarNfseRpsEnvio envio = PluginQuasarTests.Carrega<BeltaroConsultarNfseRpsEnvio>("consultar-nfse-rps.xml");
            envio.ConsultarNfseRpsEnvio.IdentificacaoRps.Numero = rps;
            string resposta = null;
            plugin.BeltaroConsultarNfseRps(envio, url, null, ref resposta);
            return Xml(resposta);
        }

        // Envia um lote e devolve o numero da primeira NFS-e gerada.
        private string EmiteNfse(out string rps)
        {
            // The first Numero in the lot query is the issued NFS-e number.
            // LoteConsultadoPeloProtocolo shows that the RPS number comes second.
            return Valor(ConsultaLote(Valor(EnviaLote(out rps), "Protocolo")), "Numero");
        }

        private XmlDocument Cancela(string numero, X509Certificate2 certificado = null)
        {
            BeltaroCancelarNfseEnvio envio = PluginQuasarTests.Carrega<BeltaroCancelarNfseEnvio>("cancelar-nfse.xml");
            // The short note number is turned into a 14-character identifier: "2026000" plus the
            // number left-padded to 7 digits. For example, "5" becomes "20260000000005".
            envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero = "2026000" + numero.PadLeft(7, '0');
            string resposta = null;
            plugin.BeltaroCancelarNfse(envio, url, certificado, ref resposta);
            return Xml(resposta);
        }

        [Fact]
        public void LoteDeDoisRpsEAceitoComProtocolo()
        {
            string rps;
            XmlDocument resposta = EnviaLote(out rps);

            Assert.Equal("EnviarLoteRpsResposta", resposta.DocumentElement.LocalName);
            Assert.NotEmpty(Valor(resposta, "Protocolo"));
            Assert.Equal("1", Valor(resposta, "NumeroLote"));
            Assert.Empty(resposta.GetElementsByTagName("ListaMensagemRetorno", "*"));

            // Sem certificado, o lote segue para um endereco https como para um http.
            string semCertificado = null;
            // Nothing listens on loopback port 1, so the connection itself fails with
            // WebException. The test thereby shows that a null certificate does not stop an https
            // call from being attempted.
            Assert.Throws<WebException>(() => plugin.BeltaroEnviarLoteRps(PluginQuasarTests.Carrega<BeltaroEnviarLoteRpsEnvio>("enviar-lote.xml"), "https://127.0.0.1:1/nfse", null, ref semCertificado));
        }

        [Fact]
        public void LoteConsultadoPeloProtocolo()
        {
            string rps;
            XmlDocument resposta = ConsultaLote(Valor(EnviaLote(out rps), "Protocolo"));

            // The lot is queried right after sending, so the server must already report situation
            // "4" together with the issued note.
            Assert.Equal("4", Valor(resposta, "Situacao"));
            Assert.True(long.Parse(Valor(resposta, "Numero", 0)) > 0);
            // Index 1 is the first RPS of the lot, the odd number of the reserved pair.
            Assert.Equal(rps, Valor(resposta, "Numero", 1));
            Assert.NotEmpty(Valor(resposta, "CodigoVerificacao"));
        }

        [Fact]
        public void NfseConsultadaPeloRps()
        {
            string rps;
            string numero = EmiteNfse(out rps);
            XmlDocument doc = ConsultaRps(rps);
            Assert.Equal(numero, Valor(doc, "Numero", 0));
            Assert.Equal(rps, Valor(doc, "Numero", 1));
            Assert.NotEmpty(Valor(doc, "CodigoVerificacao"));
        }

        [Fact]
        public void NfseConsultadaPorFaixa()
        {
            string rps;
            string numero = EmiteNfse(out rps);
            BeltaroConsultarNfseEnvio envio = PluginQuasarTests.Carrega<BeltaroConsultarNfseEnvio>("consultar-nfse.xml");
            envio.ConsultarNfseFaixaEnvio.Faixa.NumeroNfseInicial = "2026000" + numero.PadLeft(7, '0');
            // The range ends one past the issued note; for example, number 7 gives 20260000000007
            // to 20260000000008.
            envio.ConsultarNfseFaixaEnvio.Faixa.NumeroNfseFinal = "2026000" + (long.Parse(numero) + 1).ToString().PadLeft(7, '0');
            string resposta = null;
            plugin.BeltaroConsultarNfse(envio, url, null, ref resposta);

            XmlDocument doc = Xml(resposta);
            Assert.Equal("ConsultarNfseFaixaResposta", doc.DocumentElement.LocalName);
            Assert.Equal(numero, Valor(doc, "Numero"));
            Assert.NotEmpty(Valor(doc, "CodigoVerificacao"));
        }

        [Fact]
        public void NfseCanceladaComConfirmacao()
        {
            string rps;
            string numero = EmiteNfse(out rps);
            XmlDocument doc = Cancela(numero);

            Assert.Empty(doc.GetElementsByTagName("MensagemRetorno", "*"));
            Assert.Equal(numero, Valor(doc, "Numero"));
            // The confirmation is expected to echo these prestador and municipality identifiers
            // along with cancellation code "1".
            Assert.Equal("11222333000181", Valor(doc, "Cnpj"));
            Assert.Equal("12345", Valor(doc, "InscricaoMunicipal"));
            Assert.Equal("3147105", Valor(doc, "CodigoMunicipio"));
            Assert.Equal("1", Valor(doc, "CodigoCancelamento"));
            Assert.NotEmpty(Valor(doc, "DataHora"));
        }

        [Fact]
        public void LoteECancelamentoAssinadosSaoAceitos()
        {
            string rps;
            X509Certificate2 certificado = Certificado();
            XmlDocument lote = EnviaLote(out rps, certificado: certificado);
            string numero = Valor(ConsultaLote(Valor(lote, "Protocolo")), "Numero");
            // The same certificate signs both the lot and the cancellation request.
            XmlDocument cancelamento = Cancela(numero, certificado);

            Assert.Empty(cancelamento.GetElementsByTagName("MensagemRetorno", "*"));
            Assert.Equal(numero, Valor(cancelamento, "Numero"));
        }

        [Fact]
        public void SenhaErradaTrazAMensagemDoMunicipio()
        {
            string rps;
            XmlDocument resposta = EnviaLote(out rps, "errada");

            // A rejected password must yield no protocol, only the municipality's E157 message.
            Assert.Empty(resposta.GetElementsByTagName("Protocolo", "*"));
            Assert.Equal("E157", Valor(resposta, "Codigo"));
            Assert.Contains("senha", Valor(resposta, "Mensagem"));
        }

        [Fact]
        public void ProtocoloDesconhecidoDaSituacao3()
        {
            // This protocol is unknown to the server, so the query reports situation "3" with
            // error E92.
            XmlDocument resposta = ConsultaLote("999999");

            Assert.Equal("3", Valor(resposta, "Situacao"));
            Assert.Equal("E92", Valor(resposta, "Codigo"));
            Assert.Contains("999999", Valor(resposta, "Mensagem"));
        }

        [Fact]
        public void RpsDesconhecidoTrazSoAMensagemDoMunicipio()
        {
            // The counter reaches 999 only after 449 sends (101 + 2×449), far more lots than this
            // class sends, so RPS 999 stays unknown.
            XmlDocument doc = ConsultaRps("999");
            Assert.Equal("ConsultarNfseRpsResposta", doc.DocumentElement.LocalName);
            // Exactly one response element and one message are required, so the municipality reply
            // must come through without being wrapped or repeated.
            Assert.Single(doc.GetElementsByTagName("ConsultarNfseRpsResposta", "*"));
            Assert.Single(doc.GetElementsByTagName("MensagemRetorno", "*"));
            Assert.Equal("E92", Valor(doc, "Codigo"));
            Assert.Equal("RPS 999 não encontrado para o prestador", Valor(doc, "Mensagem"));
        }

        [Fact]
        public void SegundoCancelamentoTrazListaDeErros()
        {
            string rps;
            string numero = EmiteNfse(out rps);
            // The first cancellation succeeds; only the repeated one must fail with E80.
            Cancela(numero);
            XmlDocument doc = Cancela(numero);

            Assert.Equal("E80", Valor(doc, "Codigo"));
            Assert.Contains("cancelada", Valor(doc, "Mensagem"));
        }
    }
}
