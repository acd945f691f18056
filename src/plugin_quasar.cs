/*
 * Adapts the program's common NFS-e request and response types to a SOAP web service. Each public
 * Beltaro method turns a common request into nfse_quasar schema classes through a private Converte
 * method and serializes it to UTF-8 XML. It then signs the XML with AssinadorXml where that
 * applies, validates it with ValidadorXml against nfse_quasar.xsd, and sends it through a new
 * proxy_quasar.IssDigitalControllerService pointed at the caller's url. Lot submission
 * deserializes the reply and converts it back to nfsetipos before serializing it into resposta,
 * while the query and cancellation methods read the reply with XmlDocument tag lookups, build
 * resposta by string concatenation and turn exceptions raised while reading it into an E99
 * message. A static constructor installs a process-wide certificate validation callback, and the
 * protocolo field keeps the last protocol seen in a converted lot response.
 */
using System;
using System.IO;
using System.Web;
using System.Xml;
using System.Xml.Serialization;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Net.Security;
using nfsetipos;
using nfsecomum;
using Funcoes;

namespace plugins
{
    /// <summary>
    /// Implements IPluginSolucao; apart from the constants and the static certificate callback, the
    /// only state an instance holds is the protocolo field, so the Beltaro methods can be called in
    /// any order.
    /// </summary>
    public class plugin_quasar : IPluginSolucao
    {
        /// <summary>
        /// Returned by Versao; VERSAO below is only written into the log banner at the start of
        /// each Beltaro method.
        /// </summary>
        private const string VERSAONOVA = "3";
        private const string VERSAO = "v3 24/05/2024";
        /// <summary>
        /// Target namespace passed to every ValidadorXml.ValidaXML call; the literal response roots
        /// built by hand below write the same URI as their default namespace.
        /// </summary>
        private const string NAMESPACE = "http://www.abrasf.org.br/nfse.xsd";

        private const string CABECALHO = "<cabecalho versao=\"1.00\"><versaoDados>1.00</versaoDados></cabecalho>";
        /// <summary>
        /// Set only by ConverteEnviarLoteRpsResposta when a deserialized lot reply contains a
        /// Protocolo item; it stays null until then and is overwritten by each later lot reply
        /// handled by the same instance.
        /// </summary>
        private string protocolo;

        /// <summary>
        /// Reports the plugin version through the ref parameter; whatever the caller passed in is
        /// discarded.
        /// </summary>
        public void Versao(ref string versao)
        {
            versao = VERSAONOVA;
        }

        /// <summary>
        /// Both outputs are overwritten: producao gets the fixed service address and homologacao
        /// gets a fixed text rather than an address, so a caller that expects a URL in homologacao
        /// will not get one.
        /// </summary>
        public void RetornaURLs(ref string producao, ref string homologacao)
        {
            producao = "https://issqn.parademinas.quasar.srv.br/nfe/snissdigitalsvc?wsdl";
            homologacao = "não possui";
        }

        /// <summary>
        /// Callback for ServicePointManager: it logs the server certificate name and accepts the
        /// connection only when SslPolicyErrors is None, so a chain error, a name mismatch or a
        /// missing certificate refuses the TLS handshake.
        /// </summary>
        private static bool ValidaCertificado(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            Log.WriteLine("Validando certificado: " + certificate.GetName());
            return sslPolicyErrors == SslPolicyErrors.None;
        }

        /// <summary>
        /// Runs once, before the first use of plugin_quasar. ServicePointManager is process-wide,
        /// so from then on every HttpWebRequest-based call in the process, not just this plugin's,
        /// goes through ValidaCertificado until something else replaces the callback.
        /// </summary>
        static plugin_quasar()
        {
            System.Net.ServicePointManager.ServerCertificateValidationCallback = ValidaCertificado;
        }

        /// <summary>
        /// Masks credentials before XML is written to the log. The pattern captures an optionally
        /// prefixed Senha or FraseSecreta tag name, and the backreference \1 requires the same
        /// closing tag. Example: &lt;ns2:Senha&gt;abc&lt;/ns2:Senha&gt; becomes
        /// &lt;ns2:Senha&gt;***&lt;/ns2:Senha&gt;. Elements that contain child markup are left
        /// alone, because [^&lt;]* stops at the first '&lt;'.
        /// </summary>
        private static string OcultaCredenciais(string xml)
        {
            return Regex.Replace(xml, "<((?:\\w+:)?(?:Senha|FraseSecreta))>[^<]*</\\1>", "<$1>***</$1>");
        }

        #region Metodos BELTARO

        /// <summary>
        /// Sends a lot of RPS. It converts the common envelope, serializes and signs it, validates
        /// it, calls RecepcionarLoteRps, deserializes the reply into
        /// nfse_quasar.EnviarLoteRpsResposta and re-serializes the converted nfsetipos response
        /// into resposta. No try/catch surrounds any step, so conversion, signing, validation,
        /// network or deserialization exceptions reach the caller and resposta keeps its previous
        /// value.
        /// </summary>
        public void BeltaroEnviarLoteRps(BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_quasar BeltaroEnviarLoteRps " + VERSAO);

            // ConverteEnviarLoteRpsEnvio writes the credentials and the Producao flag on every
            // RPS, so the serialized XML already carries the values that OcultaCredenciais masks
            // in the log.
            nfse_quasar.EnviarLoteRpsEnvio enviaQuasar = ConverteEnviarLoteRpsEnvio(envio);

            // Enviando o XML ja convertido para o WEBSERVICE
            Stream memoryStream = new MemoryStream(500 * 1024);
            // The 500 KB capacity is only an initial size; MemoryStream grows as the serializer
            // writes, and the whole stream is then copied into Buffer and decoded as UTF-8 to get
            // the request text.
            XmlSerializer xmlSerializer = new XmlSerializer(typeof(nfse_quasar.EnviarLoteRpsEnvio));
            xmlSerializer.Serialize(memoryStream, enviaQuasar);
            // Rewinding is required before Read; without it Read would start at the end of the
            // written data and return no bytes.
            memoryStream.Seek(0, SeekOrigin.Begin);
            byte[] Buffer = new byte[memoryStream.Length];
            // Length is cast to int, so a single Read copies everything; a MemoryStream returns
            // all remaining bytes up to the requested count in one call.
            memoryStream.Read(Buffer, 0, (int)memoryStream.Length);
            string Str = Encoding.UTF8.GetString(Buffer);
            // Exact-text replacement on the root tag. When the serialized root is
            // EnviarLoteRpsSincronoEnvio with xsi declared before xsd, the two declarations swap
            // order. Any other root text, including a root named EnviarLoteRpsEnvio, passes
            // through unchanged.
            Str = Str.Replace("<EnviarLoteRpsSincronoEnvio xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">", "<EnviarLoteRpsSincronoEnvio xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">");
            // Logging happens before signing, so this entry shows the unsigned request with Senha
            // and FraseSecreta masked.
            Log.WriteLine("ENVIO convertido\r\n" + OcultaCredenciais(Str));

            System.Xml.XmlDocument doc = new XmlDocument();
            // The text is parsed into an XmlDocument because AssinadorXml and ValidadorXml both
            // take the document object, not the string.
            doc.LoadXml(Str);

            // Without a certificate the request is sent unsigned, and no client certificate is
            // attached further down either.
            if (certificado != null)
            {
                Log.WriteLine("certificado versao: " + certificado.Version);
                Log.WriteLine("certificado expira: " + certificado.GetExpirationDateString());
                // The Rps-level signature is applied before the LoteRps-level one. Swapping these
                // calls changes which content already exists in the document when each signature
                // is computed.
                AssinadorXml.AssinaXML(certificado, "Rps", "Id", "InfDeclaracaoPrestacaoServico", ref doc);
                AssinadorXml.AssinaXML(certificado, "LoteRps", "Id", null, ref doc);
            }

            // Str is refreshed from the document so that the signed form, not the plain serialized
            // text, is logged and sent.
            Str = doc.OuterXml;
            Log.WriteLine("ENVIO assinado\r\n" + OcultaCredenciais(Str));

            // Validation runs on the signed document after logging; if ValidaXML throws, nothing
            // here catches it and no request is sent.
            ValidadorXml.ValidaXML(NAMESPACE, "nfse_quasar.xsd", doc);

            // A new proxy is built on every call, so Url and client certificates never carry over
            // from one call to the next.
            proxy_quasar.IssDigitalControllerService producaoinfqsr = new proxy_quasar.IssDigitalControllerService();

            producaoinfqsr.Url = url;
            // The client certificate is attached only for https URLs, and only when one is given.
            if (url.StartsWith("https") && certificado != null) // somente se for https
            {
                producaoinfqsr.ClientCertificates.Add(certificado);
            }
            // The signed XML goes out as a string argument and the reply comes back as a string.
            // Right after this call the reply's root tag is rewritten to a default-namespace root,
            // but only on an exact text match; any other form of the root reaches the deserializer
            // exactly as returned.
            string result = producaoinfqsr.RecepcionarLoteRps(Str);
            /////// > AJUSTE RETURN
            result = result.Replace("<EnviarLoteRpsResposta xmlns:ns2=\"http://www.w3.org/2000/09/xmldsig#\" xmlns:ns3=\"http://www.abrasf.org.br/nfse.xsd\">", "<EnviarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">");
            ////// < AJUSTE RETURN
            Log.WriteLine("RESPOSTA\r\n" + result);

            // doc is reused for the reply, discarding the signed request. GetElementsByTagName
            // with "*" matches by local name in any namespace, so prefixed and unprefixed elements
            // are both found.
            doc.LoadXml(result);
            XmlNodeList errosTag = doc.GetElementsByTagName("ListaMensagemRetorno", "*");
            XmlNodeList protoc = doc.GetElementsByTagName("Protocolo", "*");
            // When the reply carries a Protocolo anywhere, the first ListaMensagemRetorno is
            // emptied and the resulting empty tag is cut from the text, so a receipt with a
            // protocol is deserialized without a message list. The string Replace matches only an
            // unprefixed tag; replies without Protocolo keep their messages.
            if (protoc != null && protoc.Count > 0)
            {
                errosTag.Item(0).RemoveAll();
                result = doc.OuterXml;
                result = result.Replace("<ListaMensagemRetorno></ListaMensagemRetorno>", "");
            }

           
            // A fresh stream receives the reply as UTF-8 bytes and is rewound, so the deserializer
            // reads it from the first byte.
            memoryStream = new MemoryStream(500 * 1024);
            // conventendo de UTF-16 para UTF-8
            Buffer = Encoding.UTF8.GetBytes(result);

            memoryStream.Write(Buffer, 0, Buffer.Length);
            memoryStream.Seek(0, SeekOrigin.Begin);

            XmlSerializer x = new XmlSerializer(typeof(nfse_quasar.EnviarLoteRpsResposta));
            // XmlSerializer throws InvalidOperationException when the root element name or
            // namespace does not match what nfse_quasar.EnviarLoteRpsResposta declares, and that
            // exception reaches the caller.
            nfse_quasar.EnviarLoteRpsResposta enviaQuasarRetorno = (nfse_quasar.EnviarLoteRpsResposta)x.Deserialize(memoryStream);

            // Besides mapping the reply, this conversion stores any Protocolo item into the
            // protocolo field.
            nfsetipos.EnviarLoteRpsResposta enviaPadrao = ConverteEnviarLoteRpsResposta(enviaQuasarRetorno);

            // The converted response is serialized the same way as the request, so resposta holds
            // nfsetipos.EnviarLoteRpsResposta XML rather than the service's own reply text.
            memoryStream = new MemoryStream(500 * 1024);
            xmlSerializer = new XmlSerializer(typeof(nfsetipos.EnviarLoteRpsResposta));
            xmlSerializer.Serialize(memoryStream, enviaPadrao);
            memoryStream.Seek(0, SeekOrigin.Begin);
            Buffer = new byte[memoryStream.Length];

            memoryStream.Read(Buffer, 0, (int)memoryStream.Length);
            // resposta is assigned only here, at the very end, so it changes only when every
            // earlier step has succeeded.
            resposta = Encoding.UTF8.GetString(Buffer);
        }

        /// <summary>
        /// Synchronous submission is not sent. No conversion or network call happens, and resposta
        /// is whatever Rotinas.OperacaoNaoImplementada returns for the operation name.
        /// </summary>
        public void BeltaroEnviarLoteRpsSincrono(BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, int tentativas, int intervalo, ref string resposta)
        {
            Log.WriteLine("plugin_quasar BeltaroEnviarLoteRpsSincrono " + VERSAO);
            resposta = Rotinas.OperacaoNaoImplementada("EnviarLoteRpsSincrono");
        }

        /// <summary>
        /// Queries a lot by protocol. The request is converted, serialized and validated without
        /// signing, then sent through ConsultarLoteRps, and resposta is assembled by hand from tag
        /// lookups instead of by deserializing the reply. Exceptions before the try (conversion,
        /// validation, network) reach the caller; only reading the reply and building resposta are
        /// caught.
        /// </summary>
        public void BeltaroConsultarLoteRps(BeltaroConsultarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_quasar BeltaroConsultarLoteRps " + VERSAO);
            // The converted request carries FraseSecreta and Senha taken from Credenciais; they
            // are masked only in the log output.
            nfse_quasar.ConsultarLoteRpsEnvio enviaQuasar = ConverteConsultarLoteRpsEnvio(envio);

            // Enviando o XML ja convertido para o WEBSERVICE
            Stream memoryStream = new MemoryStream(500 * 1024);
            XmlSerializer xmlSerializer = new XmlSerializer(typeof(nfse_quasar.ConsultarLoteRpsEnvio));
            // This is the same serialize, rewind and copy sequence as in lot submission, but
            // without the root attribute swap.
            xmlSerializer.Serialize(memoryStream, enviaQuasar);
            memoryStream.Seek(0, SeekOrigin.Begin);
            byte[] Buffer = new byte[memoryStream.Length];
            memoryStream.Read(Buffer, 0, (int)memoryStream.Length);
            string Str = Encoding.UTF8.GetString(Buffer);

            Log.WriteLine("ENVIO convertido\r\n" + OcultaCredenciais(Str));

            System.Xml.XmlDocument doc = new XmlDocument();
            doc.LoadXml(Str);

            // > VALIDA XML
            ValidadorXml.ValidaXML(NAMESPACE, "nfse_quasar.xsd", doc);

            // < VALIDA XML
            proxy_quasar.IssDigitalControllerService producaoinfqsr = new proxy_quasar.IssDigitalControllerService();
            // This query has no signing step, so the certificate is used only as a TLS client
            // certificate, and only on https URLs.
            producaoinfqsr.Url = url;
            if (url.StartsWith("https") && certificado != null) // somente se for https
            {
                producaoinfqsr.ClientCertificates.Add(certificado);
            }
            // The raw reply is logged unmodified. No root rewrite is applied here because only
            // namespace-agnostic tag lookups read it.
            string result = producaoinfqsr.ConsultarLoteRps(Str);
            Log.WriteLine("RESPOSTA\r\n" + result);

            try
            {
                // A missing element makes an XmlNodeList indexer return null, and the InnerText
                // that follows then throws NullReferenceException. That lands in the catch and
                // produces a Situacao 1 error response.
                System.Xml.XmlDocument fdoc = new XmlDocument();
                fdoc.LoadXml(result);
                XmlNodeList CompNfse = fdoc.GetElementsByTagName("CompNfse", "*");
                // Lookups search the whole reply in document order, so an index picks the n-th
                // element with that local name anywhere, not inside a particular parent.
                XmlNodeList Nfse_Numero = fdoc.GetElementsByTagName("Numero", "*");
                XmlNodeList Nfse_CodigoVerificacao = fdoc.GetElementsByTagName("CodigoVerificacao", "*");
                XmlNodeList Nfse_DataEmissao = fdoc.GetElementsByTagName("DataEmissao", "*");
                // A CompNfse anywhere in the reply counts as success, and resposta becomes a
                // minimal Situacao 4 document. Serie NFS, Tipo 1 and Status 1 are fixed, and the
                // first DataEmissao is reused as NFS-e date, RPS date and Competencia.
                if (CompNfse != null && CompNfse.Count > 0)
                {
                    // The NFS-e number and code come from the first Numero and CodigoVerificacao.
                    // The RPS number is the third Numero element in document order, so a reply
                    // with fewer than three Numero elements takes the catch path.
                    resposta = "<ConsultarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><Situacao>4</Situacao><ListaNfse>" +
                        "<CompNfse><Nfse><InfNfse><Numero>" + Nfse_Numero[0].InnerText + "</Numero><CodigoVerificacao>" + Nfse_CodigoVerificacao[0].InnerText + "</CodigoVerificacao><DataEmissao>" + Nfse_DataEmissao[0].InnerText + "</DataEmissao>" +
                        "<DeclaracaoPrestacaoServico><InfDeclaracaoPrestacaoServico><Rps><IdentificacaoRps><Numero>" + Nfse_Numero[2].InnerText + "</Numero><Serie>NFS</Serie><Tipo>1</Tipo></IdentificacaoRps><DataEmissao>" + Nfse_DataEmissao[0].InnerText + "</DataEmissao><Status>1</Status></Rps><Competencia>" + Nfse_DataEmissao[0].InnerText + "</Competencia>" +
                        "</InfDeclaracaoPrestacaoServico></DeclaracaoPrestacaoServico></InfNfse></Nfse></CompNfse></ListaNfse></ConsultarLoteRpsResposta>";
                }
                else
                {
                    // Failure path: each MensagemRetorno node is read by child position, with the
                    // first child as Codigo, the second as Mensagem and the third as Correcao,
                    // whatever their tag names are.
                    XmlNodeList errosTag = fdoc.GetElementsByTagName("MensagemRetorno", "*");

                    result = "";
                    // These defaults are declared once, outside the loop. A message that lacks its
                    // second or third child therefore repeats the value from the previous message,
                    // or the default if it is the first. Example: messages (A,x,y) then (B,z) give
                    // Correcao y for both.
                    string Codigo = "E99",
                            Mensagem = "Erro retornado pela Prefeitura",
                            Correcao = "Verificar erro retornado da Prefeitura";


                    foreach (XmlNode _xmlNode in errosTag)
                    {
                        // Messages without any child node are skipped and add nothing to result.
                        if (_xmlNode.ChildNodes.Item(0) != null)
                        {
                            Codigo = (_xmlNode.ChildNodes.Item(0) != null) ? _xmlNode.ChildNodes.Item(0).InnerXml : Codigo;
                            Mensagem = (_xmlNode.ChildNodes.Item(1) != null) ? _xmlNode.ChildNodes.Item(1).InnerXml : Mensagem;
                            Correcao = (_xmlNode.ChildNodes.Item(2) != null) ? _xmlNode.ChildNodes.Item(2).InnerXml : Correcao;

                            // InnerXml is copied, so any markup inside a child is kept as markup
                            // rather than escaped into text.
                            result = result + "<MensagemRetorno><Codigo>" + Codigo + "</Codigo><Mensagem>" + Mensagem + "</Mensagem><Correcao>" + Correcao + "</Correcao></MensagemRetorno>";
                        }

                    }

                    // An empty result here means that no message had a child node, or that there
                    // were no messages at all; the single default E99 entry then stands in for the
                    // list.
                    if (result == "")
                    {
                        result = "<MensagemRetorno><Codigo>" + Codigo + "</Codigo><Mensagem>" + Mensagem + "</Mensagem><Correcao>" + Correcao + "</Correcao></MensagemRetorno>";
                    }

                    // Failure responses carry Situacao 3 and an XML declaration; the success
                    // document built above has no declaration.
                    resposta = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><ConsultarLoteRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><Situacao>3</Situacao><ListaMensagemRetorno>" + result + "</ListaMensagemRetorno></ConsultarLoteRpsResposta>";

                }
            }
            catch (Exception e)
            {
                // The full exception, including its stack trace, goes to the log, while only
                // e.Message reaches the caller, as raw text in Correcao under Situacao 1.
                Log.WriteLine("ERRO: " + e.ToString());
                resposta = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><ConsultarLoteRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><Situacao>1</Situacao><ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo><Mensagem>Erro de exceção no plugin_quasar</Mensagem><Correcao>" + e.Message + "</Correcao></MensagemRetorno></ListaMensagemRetorno></ConsultarLoteRpsResposta>";
            }
 
        }

        /// <summary>
        /// Queries one NFS-e by its RPS identification. The request is converted, validated without
        /// signing and sent through ConsultarNfsePorRps, and the reply becomes either a minimal
        /// ConsultarNfseRpsResposta or a message list. Only the reply handling is inside try/catch.
        /// </summary>
        public void BeltaroConsultarNfseRps(BeltaroConsultarNfseRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_quasar BeltaroConsultarNfseRps " + VERSAO);
            // ConverteConsultarNfseRpsEnvio left-pads the RPS number to five characters before
            // serialization.
            nfse_quasar.ConsultarNfseRpsEnvio enviaQuasar = ConverteConsultarNfseRpsEnvio(envio);

            // Enviando o XML ja convertido para o WEBSERVICE
            Stream memoryStream = new MemoryStream(500 * 1024);
            XmlSerializer xmlSerializer = new XmlSerializer(typeof(nfse_quasar.ConsultarNfseRpsEnvio));
            xmlSerializer.Serialize(memoryStream, enviaQuasar);
            memoryStream.Seek(0, SeekOrigin.Begin);
            byte[] Buffer = new byte[memoryStream.Length];
            memoryStream.Read(Buffer, 0, (int)memoryStream.Length);
            string Str = Encoding.UTF8.GetString(Buffer);

            Log.WriteLine("ENVIO convertido\r\n" + OcultaCredenciais(Str));

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(Str);
            // > VALIDA XML
            ValidadorXml.ValidaXML(NAMESPACE, "nfse_quasar.xsd", doc);

            // < VALIDA XML
            proxy_quasar.IssDigitalControllerService producaoinfqsr = new proxy_quasar.IssDigitalControllerService();
            producaoinfqsr.Url = url;
            if (url.StartsWith("https") && certificado != null) // somente se for https
            {
                producaoinfqsr.ClientCertificates.Add(certificado);
            }
            // The reply is logged before the root rewrite that follows, so the log shows the
            // service's original root tag.
            string result = producaoinfqsr.ConsultarNfsePorRps(Str);

            Log.WriteLine("RESPOSTA\r\n" + result);

            /////// > AJUSTE RETURN
            result = result.Replace("<ConsultarNfseRpsResposta xmlns:ns2=\"http://www.w3.org/2000/09/xmldsig#\" xmlns:ns3=\"http://www.abrasf.org.br/nfse.xsd\">", "<ConsultarNfseRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">");
            ////// < AJUSTE RETURN

            try
            {
                // doc, which held the request, is reloaded with the reply; a reply that is not
                // well-formed XML throws XmlException here and is handled by the catch.
                doc.LoadXml(result);
                XmlNodeList Nfse_Numero = doc.GetElementsByTagName("Numero", "*");
                // The service's CodigoControle value is reported as CodigoVerificacao in the
                // response assembled below.
                XmlNodeList CodigoControle = doc.GetElementsByTagName("CodigoControle", "*");
                XmlNodeList IdentRps_Numero = doc.GetElementsByTagName("IdentificacaoRps", "*");
                XmlNodeList DataEmissao = doc.GetElementsByTagName("DataEmissao", "*");
                // Any Numero element counts as success. The first Numero becomes the NFS-e number
                // and the second the RPS number, so a reply with only one Numero throws and takes
                // the catch path. DataEmissao[0] fills the emission date, the RPS date and
                // Competencia alike.
                if (Nfse_Numero != null && Nfse_Numero.Count > 0)
                {
                    resposta = "<ConsultarNfseRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><CompNfse><Nfse><InfNfse>";
                    resposta += "<Numero>" + Nfse_Numero[0].InnerText + "</Numero>";
                    resposta += "<CodigoVerificacao>" + CodigoControle[0].InnerText + "</CodigoVerificacao"
                             + "><DataEmissao>" + DataEmissao[0].InnerText + "</DataEmissao>"
                             + "<DeclaracaoPrestacaoServico><InfDeclaracaoPrestacaoServico><Rps><IdentificacaoRps><Numero>"
                             + Nfse_Numero[1].InnerText + "</Numero><Serie>NFS</Serie><Tipo>1</Tipo></IdentificacaoRps>"
                             + "<DataEmissao>" + DataEmissao[0].InnerText + "</DataEmissao><Status>1</Status></Rps>"
                             + "<Competencia>" + DataEmissao[0].InnerText + "</Competencia>"
                             + "</InfDeclaracaoPrestacaoServico></DeclaracaoPrestacaoServico></InfNfse></Nfse></CompNfse></ConsultarNfseRpsResposta>";
                }
                else
                {
                    if (Nfse_Numero == null || Nfse_Numero.Count == 0)
                    {
                        XmlNodeList errosTag = doc.GetElementsByTagName("ListaMensagemRetorno", "*");
                        result = "";
                        // When the reply has no ListaMensagemRetorno at all, a fixed E999 entry
                        // reports an empty reply.
                        if (errosTag.Count == 0)
                        {
                            result = "<MensagemRetorno><Codigo>E999</Codigo><Mensagem>Resposta da Prefeitura retornada vazia</Mensagem><Correcao>Verefique se os campos enviados estão com o número corretos de caracteres a ser enviados!</Correcao></MensagemRetorno>";
                        }
                        else
                        {
                            // Codigo and Mensagem lists are paired by index over the whole
                            // document. A Codigo with no Mensagem at the same position throws and
                            // is reported through the catch, and Correcao is not copied on this
                            // path.
                            XmlNodeList errosCode = doc.GetElementsByTagName("Codigo", "*");
                            XmlNodeList errosMessage = doc.GetElementsByTagName("Mensagem", "*");

                            for (int i = 0; i < errosCode.Count; i++)
                            {
                                result = result + "<MensagemRetorno><Codigo>" + errosCode[i].InnerXml + "</Codigo><Mensagem>" + errosMessage[i].InnerXml + "</Mensagem></MensagemRetorno>";
                            }

                        }

                    }
                    else
                    {
                        result = "<MensagemRetorno><Codigo>E999</Codigo><Mensagem>Lote ainda não processado.</Mensagem><Correcao>Realize a Consulta do Lote mais tarde!</Correcao></MensagemRetorno>";
                    }
                    // The message form of the response has no Situacao element and no XML
                    // declaration, unlike the lot query's failure form.
                    resposta = "<ConsultarNfseRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno>" + result + "</ListaMensagemRetorno></ConsultarNfseRpsResposta>";
                }
            }
            catch (Exception e)
            {
                // The exception branch reuses the message-list shape, with code E99 and e.Message
                // as Correcao, after logging the full exception.
                Log.WriteLine("ERRO: " + e.ToString());
                resposta = "<ConsultarNfseRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo><Mensagem>Erro de exceção no plugin_quasar :</Mensagem><Correcao>" + e.Message + "</Correcao></MensagemRetorno></ListaMensagemRetorno></ConsultarNfseRpsResposta>";
            }
            
        }

        /// <summary>
        /// Queries NFS-e by a number range through ConsultarNfseFaixa. The bounds are cut during
        /// conversion, and the request is validated unsigned and sent. The reply is read with tag
        /// lookups, and only the first NFS-e found is reported even when the range returns several.
        /// </summary>
        public void BeltaroConsultarNfse(BeltaroConsultarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_quasar BeltaroConsultarNfse " + VERSAO);

            // Both range bounds lose their first seven characters during conversion, so a bound
            // shorter than that throws before anything is sent.
            nfse_quasar.ConsultarNfseFaixaEnvio enviaQuasar = ConverteConsultarNfseEnvio(envio);

            Stream memoryStream = new MemoryStream(500 * 1024);
            XmlSerializer xmlSerializer = new XmlSerializer(typeof(nfse_quasar.ConsultarNfseFaixaEnvio));
            xmlSerializer.Serialize(memoryStream, enviaQuasar);
            memoryStream.Seek(0, SeekOrigin.Begin);
            byte[] Buffer = new byte[memoryStream.Length];
            memoryStream.Read(Buffer, 0, (int)memoryStream.Length);
            string Str = Encoding.UTF8.GetString(Buffer);

            Log.WriteLine("ENVIO convertido\r\n" + OcultaCredenciais(Str));

            System.Xml.XmlDocument doc = new XmlDocument();
            doc.LoadXml(Str);

            // > VALIDA XML
            ValidadorXml.ValidaXML(NAMESPACE, "nfse_quasar.xsd", doc);

            // < VALIDA XML
            proxy_quasar.IssDigitalControllerService producaoinfqsr = new proxy_quasar.IssDigitalControllerService();
            producaoinfqsr.Url = url;
            if (url.StartsWith("https") && certificado != null) // somente se for https
            {
                producaoinfqsr.ClientCertificates.Add(certificado);
            }
            // The rewrite after this call replaces the root tag with one that has no namespace
            // declarations at all. Both log entries that follow show the rewritten text, not the
            // original.
            string result = producaoinfqsr.ConsultarNfseFaixa(Str);

            /////// > AJUSTE RETURN
            result = result.Replace("<ConsultarNfseFaixaResposta xmlns:ns2=\"http://www.w3.org/2000/09/xmldsig#\" xmlns:ns3=\"http://www.abrasf.org.br/nfse.xsd\">", "<ConsultarNfseFaixaResposta>");
            ////// < AJUSTE RETURN            

            
                Log.WriteLine("RESPOSTA\r\n" + result);

                // Inside the try, each tag lookup uses "*", so element prefixes in the reply do
                // not affect which elements are found.
                try
            {
                System.Xml.XmlDocument fdoc = new XmlDocument();
                Log.WriteLine("RESPOSTA CONVERTIDA\r\n" + result);

                // A reply that is not well-formed XML throws XmlException here and takes the catch
                // path.
                fdoc.LoadXml(result);
                XmlNodeList DataEmissao = fdoc.GetElementsByTagName("DataEmissao", "*");
                XmlNodeList Nfse_Numero = fdoc.GetElementsByTagName("Numero", "*");
                XmlNodeList Nfse_CodigoVerificacao = fdoc.GetElementsByTagName("CodigoControle", "*");
                // result is cleared so that the failure path appends message entries to an empty
                // string rather than to the reply text.
                result = "";
                // Success whenever any Numero exists. The first Numero is written both as NFS-e
                // number and as RPS number, the first CodigoControle as CodigoVerificacao, and the
                // first DataEmissao in three places; further NFS-e in the reply are not included.
                if (Nfse_Numero != null && Nfse_Numero.Count > 0)
                {
                    resposta = "<ConsultarNfseFaixaResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                        "<ListaNfse>" +
                        "<CompNfse><Nfse><InfNfse><Numero>" + Nfse_Numero[0].InnerText + "</Numero><CodigoVerificacao>" + Nfse_CodigoVerificacao[0].InnerText + "</CodigoVerificacao><DataEmissao>" + DataEmissao[0].InnerText + "</DataEmissao>" +
                        "<DeclaracaoPrestacaoServico><InfDeclaracaoPrestacaoServico><Rps><IdentificacaoRps><Numero>" + Nfse_Numero[0].InnerText + "</Numero><Serie>NFS</Serie><Tipo>1</Tipo></IdentificacaoRps><DataEmissao>" + DataEmissao[0].InnerText + "</DataEmissao><Status>1</Status></Rps><Competencia>" + DataEmissao[0].InnerText + "</Competencia>" +
                        "</InfDeclaracaoPrestacaoServico></DeclaracaoPrestacaoServico></InfNfse></Nfse></CompNfse></ListaNfse></ConsultarNfseFaixaResposta>";
  

                }
                else
                {
                    //Validar Erro
                    if (Nfse_Numero == null || Nfse_Numero.Count == 0)
                    {
                        // Messages are rebuilt only when at least one MensagemRetorno exists;
                        // otherwise result stays empty and resposta carries an empty
                        // ListaMensagemRetorno.
                        XmlNodeList errosTag = fdoc.GetElementsByTagName("MensagemRetorno", "*");
                        if (errosTag.Count > 0)
                        {
                            XmlNodeList errosCode = fdoc.GetElementsByTagName("Codigo", "*");
                            XmlNodeList errosMessage = fdoc.GetElementsByTagName("Mensagem", "*");
                            XmlNodeList errosCorrecao = fdoc.GetElementsByTagName("correcao", "*");
                            // Codigo and Mensagem are paired by position over the whole document
                            // and Correcao is not copied, so each entry has only a code and a
                            // text.
                            for (int i = 0; i < errosCode.Count; i++)
                            {
                                result = result + "<MensagemRetorno><Codigo>" + errosCode[i].InnerXml + "</Codigo><Mensagem>" + errosMessage[i].InnerXml + "</Mensagem></MensagemRetorno>";
                            }

                            // Only the assembled entries are logged on this path, not the reply
                            // again.
                            Log.WriteLine("RESP " + result);
                        }

                    }
                    else
                    {
                        result = "<MensagemRetorno><Codigo>E999</Codigo><Mensagem>Lote ainda não processado.</Mensagem><Correcao>Realize a Consulta do Lote mais tarde!</Correcao></MensagemRetorno>";
                    }
                    // Message form of the response: default namespace plus xsi and xsd
                    // declarations, with no Situacao element.
                    resposta = "<ConsultarNfseFaixaResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno>" + result + "</ListaMensagemRetorno></ConsultarNfseFaixaResposta>";
                }
            }
            catch (Exception e)
            {
                Log.WriteLine("ERRO: " + e.ToString());
                // Exceptions are logged in full and reported as one E99 entry whose Correcao is
                // e.Message.
                resposta = "<ConsultarNfseFaixaResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo><Mensagem>Erro de exceção no plugin_quasar</Mensagem><Correcao>" + e.Message + "</Correcao></MensagemRetorno></ListaMensagemRetorno></ConsultarNfseFaixaResposta>";
            }
            
        }

        /// <summary>
        /// Cancels an NFS-e. The request is converted, signed when a certificate is given,
        /// validated and sent through CancelarNfse, and the reply is turned into either a
        /// confirmation or a message list from tag lookups. Exceptions before the try reach the
        /// caller.
        /// </summary>
        public void BeltaroCancelarNfse(BeltaroCancelarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_quasar BeltaroCancelarNfse " + VERSAO);
            // ConverteCancelarNfseEnvio removes the first seven characters of the NFS-e number and
            // forces CodigoCancelamentoSpecified to true.
            nfse_quasar.CancelarNfseEnvio enviaQuasar = ConverteCancelarNfseEnvio(envio);

            Stream memoryStream = new MemoryStream(500 * 1024);
            XmlSerializer xmlSerializer = new XmlSerializer(typeof(nfse_quasar.CancelarNfseEnvio));
            xmlSerializer.Serialize(memoryStream, enviaQuasar);
            memoryStream.Seek(0, SeekOrigin.Begin);
            byte[] Buffer = new byte[memoryStream.Length];
            memoryStream.Read(Buffer, 0, (int)memoryStream.Length);
            string Str = Encoding.UTF8.GetString(Buffer);

            Log.WriteLine("ENVIO convertido\r\n" + Str);

            System.Xml.XmlDocument doc = new XmlDocument();
            doc.LoadXml(Str);
            proxy_quasar.IssDigitalControllerService producaoinfqsr;
            // Str is refreshed from doc only after signing; without a certificate it keeps the
            // serialized text, which has the same content as doc.
            if (certificado != null)
            {
                // Signing targets InfPedidoCancelamento and happens before validation, so the
                // schema check sees the signed document.
                AssinadorXml.AssinaXML(certificado, "InfPedidoCancelamento", "Id", null, ref doc);
                Str = doc.OuterXml;
            }
            Log.WriteLine("ENVIO assinado\r\n" + Str);

            // > VALIDA XML
            ValidadorXml.ValidaXML(NAMESPACE, "nfse_quasar.xsd", doc);

            // < VALIDA XML
            producaoinfqsr = new proxy_quasar.IssDigitalControllerService();

            producaoinfqsr.Url = url;
            if (url.StartsWith("https") && certificado != null) // somente se for https
            {
                producaoinfqsr.ClientCertificates.Add(certificado);
            }
            // The reply is logged as returned; cancellation applies no root rewrite.
            string result = producaoinfqsr.CancelarNfse(Str);
            Log.WriteLine("RESPOSTA\r\n" + result);

            try
            {
                // doc is reloaded with the reply, which replaces the signed request held until
                // now.
                doc.LoadXml(result);
                XmlNodeList Nfse_Numero = doc.GetElementsByTagName("Numero", "*");
                XmlNodeList docCnpj = doc.GetElementsByTagName("Cnpj", "*");
                XmlNodeList docInscricaoMunicipal = doc.GetElementsByTagName("InscricaoMunicipal", "*");
                // These three lookups use the one-argument overload, which matches the qualified
                // tag name. A prefixed element such as ns3:CodigoMunicipio is therefore not found,
                // and the later [0] access throws into the catch. The "*" lookups match by local
                // name in any namespace.
                XmlNodeList docCodigoMunicipio = doc.GetElementsByTagName("CodigoMunicipio");
                XmlNodeList codCancelamento = doc.GetElementsByTagName("CodigoCancelamento");
                XmlNodeList dataHora = doc.GetElementsByTagName("DataHora");
                XmlNodeList errosTag = doc.GetElementsByTagName("MensagemRetorno", "*");

                // Success needs at least one Numero and no MensagemRetorno anywhere. The
                // confirmation is rebuilt from the first of each element, with versao 2.00 fixed
                // on NfseCancelamento, and any missing element throws and yields the E99 response.
                if (Nfse_Numero.Count > 0 && errosTag.Count == 0)
                {
                    resposta = "<?xml version=\"1.0\" ?><CancelarNfseResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><RetCancelamento>" +
                               "<NfseCancelamento versao=\"2.00\"><Confirmacao><Pedido><InfPedidoCancelamento><IdentificacaoNfse><Numero>" + Nfse_Numero[0].InnerText + "</Numero>" +
                               "<CpfCnpj><Cnpj>" + docCnpj[0].InnerText + "</Cnpj></CpfCnpj><InscricaoMunicipal>" + docInscricaoMunicipal[0].InnerText + "</InscricaoMunicipal>" +
                               "<CodigoMunicipio>" + docCodigoMunicipio[0].InnerText + "</CodigoMunicipio></IdentificacaoNfse><CodigoCancelamento>" + codCancelamento[0].InnerText + "</CodigoCancelamento>" +
                               "</InfPedidoCancelamento></Pedido><DataHora>" + dataHora[0].InnerText + "</DataHora></Confirmacao></NfseCancelamento></RetCancelamento></CancelarNfseResposta>";
                }
                else
                {

                    // Stays empty only when the reply has neither a Numero nor a MensagemRetorno,
                    // which gives an empty ListaMensagemRetorno.
                    string result_erros = "";

                    //Validar Erro
                    if (errosTag.Count > 0)
                    {
                        XmlNodeList errosCode = doc.GetElementsByTagName("Codigo", "*");
                        XmlNodeList errosMessage = doc.GetElementsByTagName("Mensagem", "*");
                        XmlNodeList errosCorrecao = doc.GetElementsByTagName("correcao", "*");
                        // Codigo and Mensagem are paired by index across the document; Correcao is
                        // not written.
                        for (int i = 0; i < errosCode.Count; i++)
                        {
                            result_erros = result_erros + "<MensagemRetorno><Codigo>" + errosCode[i].InnerXml + "</Codigo><Mensagem>" + errosMessage[i].InnerXml + "</Mensagem></MensagemRetorno>";
                        }

                        Log.WriteLine("RESP " + result);
                    }

                    // The failure response has no XML declaration and only the default namespace
                    // declaration.
                    resposta = "<CancelarNfseResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno>" + result_erros + "</ListaMensagemRetorno></CancelarNfseResposta>";
                }
            }
            catch (Exception e)
            {

                // The stack trace goes to the log; only e.Message goes back to the caller, in
                // Correcao.
                Log.WriteLine("ERRO: " + e.ToString());
                resposta = "<CancelarNfseResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo><Mensagem>Erro de exceção no plugin_quasar</Mensagem><Correcao>" + e.Message + "</Correcao></MensagemRetorno></ListaMensagemRetorno></CancelarNfseResposta>";

            }
            
        }

        #endregion Metodos BELTARO

        #region Funcoes de Conversao

        /// <summary>
        /// Builds the service's lot request from the common one. LoteRps, its CpfCnpj, Credenciais
        /// and Ambiente must be present, and ComplementoServicos[0] must be present whenever a
        /// tomador has an address. ListaRps must hold at least QuantidadeRps entries, since the
        /// loop indexes it by that count. Fields are copied one by one with their Specified flags,
        /// except where the rules below apply.
        /// </summary>
        private nfse_quasar.EnviarLoteRpsEnvio ConverteEnviarLoteRpsEnvio(BeltaroEnviarLoteRpsEnvio orig)
        {
            // The configurator is queried with the lot's CPF/CNPJ and the key enviarAliquota; its
            // answer decides AliquotaSpecified for every RPS in the lot.
            string EnviarAliquota = Funcoes.FunGenericas.BuscaComplementosConfigurador(orig.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item, "enviarAliquota");

            nfse_quasar.EnviarLoteRpsEnvio dest = new nfse_quasar.EnviarLoteRpsEnvio();

            // Convertendo o  cabecalho
            dest.LoteRps = new nfse_quasar.tcLoteRps();
            // NumeroLote and Id are copied as given; unlike the synchronous variant, no padding is
            // applied.
            dest.LoteRps.NumeroLote = orig.EnviarLoteRpsEnvio.LoteRps.NumeroLote;
            dest.LoteRps.Id = orig.EnviarLoteRpsEnvio.LoteRps.Id;
            // The lot version is fixed at 2.00, whatever the source says.
            dest.LoteRps.versao = "2.00";

            dest.LoteRps.CpfCnpj = new nfse_quasar.tcCpfCnpj();
            // Any choice other than Cpf maps to Cnpj; every CpfCnpj in these converters uses the
            // same two-way mapping.
            dest.LoteRps.CpfCnpj.ItemElementName = (orig.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cpf) ? nfse_quasar.ItemChoiceType.Cpf : nfse_quasar.ItemChoiceType.Cnpj;
            dest.LoteRps.CpfCnpj.Item = orig.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item;

            dest.LoteRps.InscricaoMunicipal = orig.EnviarLoteRpsEnvio.LoteRps.InscricaoMunicipal;

            dest.LoteRps.QuantidadeRps = orig.EnviarLoteRpsEnvio.LoteRps.QuantidadeRps;
            // The array length comes from QuantidadeRps, not from the length of the source list;
            // with QuantidadeRps 0 the lot carries an empty list.
            dest.LoteRps.ListaRps = new nfse_quasar.tcDeclaracaoPrestacaoServico[dest.LoteRps.QuantidadeRps];


            for (int i = 0; i < dest.LoteRps.QuantidadeRps; i++)
            {
                dest.LoteRps.ListaRps[i] = new nfse_quasar.tcDeclaracaoPrestacaoServico();
                dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico = new nfse_quasar.tcInfDeclaracaoPrestacaoServico();

                nfse_quasar.tcInfDeclaracaoPrestacaoServico infDest = dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico;
                // infOrig is read from the source list at the same index, so destination and
                // source RPS stay aligned one to one.
                nfsetipos.tcInfDeclaracaoPrestacaoServico infOrig = orig.EnviarLoteRpsEnvio.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico;

                // Convertendo o RPS("Recibo Provisorio de Servico - proximo numero da Nota Fiscal)
                infDest.Rps = new nfse_quasar.tcInfRps();

                nfse_quasar.tcInfRps destRps = infDest.Rps;
                nfsetipos.tcInfRps origRps = infOrig.Rps;

                // Every RPS declaration receives the lot's Id rather than an Id of its own.
                infDest.Id = orig.EnviarLoteRpsEnvio.LoteRps.Id;
                infDest.Competencia = infOrig.Competencia;

                // Convertendo o Servico e seus valores
                infDest.Servico = new nfse_quasar.tcDadosServico();

                nfse_quasar.tcDadosServico destServico = infDest.Servico;
                nfsetipos.tcDadosServico origServico = infOrig.Servico;

                // Left-pads the RPS Id to four characters: "7" becomes "0007", while "12345" stays
                // as it is; a null Id throws.
                destRps.Id = origRps.Id.PadLeft(4, '0');
                destRps.IdentificacaoRps = new nfse_quasar.tcIdentificacaoRps();
                destRps.IdentificacaoRps.Numero = origRps.IdentificacaoRps.Numero;
                destRps.IdentificacaoRps.Serie = origRps.IdentificacaoRps.Serie;
                destRps.IdentificacaoRps.Tipo = origRps.IdentificacaoRps.Tipo;
                destRps.DataEmissao = origRps.DataEmissao;
                destRps.Status = origRps.Status;

                // Substituicao de RPS
                destRps.RpsSubstituido = null;
                // A substituted RPS is copied only when the source has one; otherwise
                // RpsSubstituido stays null.
                if (origRps.RpsSubstituido != null)
                {
                    destRps.RpsSubstituido = new nfse_quasar.tcIdentificacaoRps();
                    destRps.RpsSubstituido.Numero = origRps.RpsSubstituido.Numero;
                    destRps.RpsSubstituido.Serie = origRps.RpsSubstituido.Serie;
                    destRps.RpsSubstituido.Tipo = origRps.RpsSubstituido.Tipo;
                }

                // The tax regime flag and value, and the Simples Nacional and incentive
                // indicators, are copied unchanged.
                infDest.RegimeEspecialTributacaoSpecified = infOrig.RegimeEspecialTributacaoSpecified;
                infDest.RegimeEspecialTributacao = infOrig.RegimeEspecialTributacao;
                infDest.OptanteSimplesNacional = infOrig.OptanteSimplesNacional;
                infDest.IncentivoFiscal = infOrig.IncentivoFiscal;

                destServico.Valores = new nfse_quasar.tcValoresDeclaracaoServico();

                nfse_quasar.tcValoresDeclaracaoServico destValores = destServico.Valores;
                nfsetipos.tcValoresDeclaracaoServico origValores = origServico.Valores;

                destValores.ValorServicos = origValores.ValorServicos;
                destValores.ValorDeducoes = origValores.ValorDeducoes;
                destValores.ValorDeducoesSpecified = origValores.ValorDeducoesSpecified;
                destValores.ValorPis = origValores.ValorPis;
                destValores.ValorPisSpecified = origValores.ValorPisSpecified;
                destValores.ValorCofins = origValores.ValorCofins;
                destValores.ValorCofinsSpecified = origValores.ValorCofinsSpecified;
                destValores.ValorInss = origValores.ValorInss;
                destValores.ValorInssSpecified = origValores.ValorInssSpecified;
                destValores.ValorIr = origValores.ValorIr;
                destValores.ValorIrSpecified = origValores.ValorIrSpecified;
                destValores.ValorCsll = origValores.ValorCsll;
                destValores.ValorCsllSpecified = origValores.ValorCsllSpecified;
                destValores.OutrasRetencoes = origValores.OutrasRetencoes;
                destValores.OutrasRetencoesSpecified = origValores.OutrasRetencoesSpecified;
                destValores.ValorIss = origValores.ValorIss;
                destValores.ValorIssSpecified = origValores.ValorIssSpecified;
                // AliquotaSpecified is true only when the configurator answer equals "sim"
                // ignoring case, such as SIM or Sim. Any other answer keeps the copied Aliquota
                // value but marks it as not specified.
                destValores.AliquotaSpecified = EnviarAliquota.Equals("sim", StringComparison.OrdinalIgnoreCase);
                destValores.Aliquota = origValores.Aliquota;
                destValores.DescontoIncondicionado = origValores.DescontoIncondicionado;
                destValores.DescontoIncondicionadoSpecified = origValores.DescontoIncondicionadoSpecified;
                destValores.DescontoCondicionado = origValores.DescontoCondicionado;
                destValores.DescontoCondicionadoSpecified = origValores.DescontoCondicionadoSpecified;

                // The retention responsible is marked specified only when IssRetido is 1, and a
                // source value of 0 is replaced by 1. Example: IssRetido 1 with
                // ResponsavelRetencao 0 gives ResponsavelRetencao 1, specified; IssRetido 2 leaves
                // ResponsavelRetencao unspecified.
                destServico.IssRetido = origServico.IssRetido;
                if (destServico.IssRetido == 1) //tem retencao municipal? 1 N as 2 S
                {
                    destServico.ResponsavelRetencaoSpecified = true;
                    destServico.ResponsavelRetencao = origServico.ResponsavelRetencao; //1 tomador; 2 intermediador 
                    if (destServico.ResponsavelRetencao == 0)
                    {
                        destServico.ResponsavelRetencao = 1; //1 tomador; 2 intermediador 
                    }
                }
                else
                {
                    destServico.ResponsavelRetencaoSpecified = false;
                }

                // Service classification, description and location fields are copied unchanged,
                // keeping the source's Specified flags for CNAE and incidence municipality.
                destServico.ItemListaServico = origServico.ItemListaServico;
                destServico.CodigoCnaeSpecified = origServico.CodigoCnaeSpecified;
                destServico.CodigoCnae = origServico.CodigoCnae;
                destServico.CodigoTributacaoMunicipio = origServico.CodigoTributacaoMunicipio;
                destServico.Discriminacao = origServico.Discriminacao;
                destServico.CodigoMunicipio = origServico.CodigoMunicipio;
                destServico.CodigoPais = origServico.CodigoPais;
                destServico.ExigibilidadeISS = origServico.ExigibilidadeISS;
                destServico.MunicipioIncidencia = origServico.MunicipioIncidencia;
                destServico.MunicipioIncidenciaSpecified = origServico.MunicipioIncidenciaSpecified;
                destServico.NumeroProcesso = origServico.NumeroProcesso;

                // Convertendo Prestador
                infDest.Prestador = new nfse_quasar.tcIdentificacaoPrestador();
                infDest.Prestador.CpfCnpj = new nfse_quasar.tcCpfCnpj();
                // When the RPS has no Prestador, the lot's CPF/CNPJ and InscricaoMunicipal are
                // used instead, so each converted RPS has a Prestador.
                if (infOrig.Prestador != null)
                {
                    infDest.Prestador.CpfCnpj.ItemElementName = (infOrig.Prestador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cpf) ? nfse_quasar.ItemChoiceType.Cpf : nfse_quasar.ItemChoiceType.Cnpj;
                    infDest.Prestador.CpfCnpj.Item = infOrig.Prestador.CpfCnpj.Item;
                    infDest.Prestador.InscricaoMunicipal = infOrig.Prestador.InscricaoMunicipal;
                }
                else
                {
                    infDest.Prestador.CpfCnpj.ItemElementName = (orig.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cpf) ? nfse_quasar.ItemChoiceType.Cpf : nfse_quasar.ItemChoiceType.Cnpj;
                    infDest.Prestador.CpfCnpj.Item = orig.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item;
                    infDest.Prestador.InscricaoMunicipal = orig.EnviarLoteRpsEnvio.LoteRps.InscricaoMunicipal;
                }

                // Convertendo Tomador
                if (infOrig.Tomador != null)
                {
                    // Tomador is created only when the source has one, and each nested part
                    // (identification, CPF/CNPJ, address, contact) is likewise copied only when
                    // present.
                    infDest.Tomador = new nfse_quasar.tcDadosTomador();

                    nfse_quasar.tcDadosTomador destTomador = infDest.Tomador;
                    nfsetipos.tcDadosTomador origTomador = infOrig.Tomador;

                    // Identificacao
                    if (origTomador.IdentificacaoTomador != null)
                    {
                        destTomador.IdentificacaoTomador = new nfse_quasar.tcIdentificacaoTomador();

                        // CpfCnpj
                        if (origTomador.IdentificacaoTomador.CpfCnpj != null)
                        {
                            destTomador.IdentificacaoTomador.CpfCnpj = new nfse_quasar.tcCpfCnpj();
                            destTomador.IdentificacaoTomador.CpfCnpj.ItemElementName = (origTomador.IdentificacaoTomador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cpf) ? nfse_quasar.ItemChoiceType.Cpf : nfse_quasar.ItemChoiceType.Cnpj;
                            destTomador.IdentificacaoTomador.CpfCnpj.Item = origTomador.IdentificacaoTomador.CpfCnpj.Item;
                        }

                        // InscricaoMunicipal
                        destTomador.IdentificacaoTomador.InscricaoMunicipal = origTomador.IdentificacaoTomador.InscricaoMunicipal;
                    }

                    // Razao Social
                    destTomador.RazaoSocial = origTomador.RazaoSocial;

                    // Endereco
                    if (origTomador.Endereco != null)
                    {
                        destTomador.Endereco = new nfse_quasar.tcEndereco();
                        destTomador.Endereco.Endereco = origTomador.Endereco.Endereco;
                        destTomador.Endereco.Numero = origTomador.Endereco.Numero;
                        destTomador.Endereco.Complemento = origTomador.Endereco.Complemento;
                        destTomador.Endereco.Bairro = origTomador.Endereco.Bairro;
                        destTomador.Endereco.CodigoMunicipioSpecified = origTomador.Endereco.CodigoMunicipioSpecified;
                        destTomador.Endereco.CodigoMunicipio = origTomador.Endereco.CodigoMunicipio;
                        destTomador.Endereco.Uf = origTomador.Endereco.Uf;
                        // CodigoPaisSpecified is forced true. The country code comes from the
                        // first ComplementoServicos entry, not from this RPS or tomador. A null
                        // value keeps 1058, a parsable string such as "1076" gives its value, and
                        // an unparsable string leaves 0, because int.TryParse writes 0 to its out
                        // argument on failure.
                        destTomador.Endereco.CodigoPaisSpecified = true;
                        int intCodPais = 1058;
                        if (orig.ComplementoServicos[0].Servico.CodigoPais != null)
                        {
                            if (int.TryParse(orig.ComplementoServicos[0].Servico.CodigoPais, out intCodPais))
                            {
                                destTomador.Endereco.CodigoPais = intCodPais;
                            }

                        }
                        destTomador.Endereco.CodigoPais = intCodPais;
                        destTomador.Endereco.Cep = origTomador.Endereco.Cep;
                    }

                    // Telefone
                    if (origTomador.Contato != null)
                    {
                        destTomador.Contato = new nfse_quasar.tcContato();
                        destTomador.Contato.Telefone = origTomador.Contato.Telefone;
                        destTomador.Contato.Email = origTomador.Contato.Email;
                    }

                }
                // Convertendo Intermediario
                infDest.Intermediario = null;

                ////// AJUSTE
                dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Prestador.FraseSecreta = orig.Credenciais.Usuario;
                // Credentials go on every RPS Prestador: Credenciais.Usuario is written into
                // FraseSecreta and Credenciais.Senha into Senha, the two tag names that
                // OcultaCredenciais masks in logs.
                dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Prestador.Senha = orig.Credenciais.Senha;
                // Producao is 1 only when Ambiente equals "p" exactly; the comparison is
                // case-sensitive, so "P" or any other value gives 2.
                dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Producao = (orig.Ambiente.Equals("p")) ? ((sbyte)1) : ((sbyte)2);
                ////// AJUSTE
            }

            return dest;
        }

        /// <summary>
        /// Builds the synchronous lot request. It differs from ConverteEnviarLoteRpsEnvio in three
        /// ways: it pads NumeroLote to nine digits and writes the result back into the caller's
        /// object, it normalizes each RPS number through int.Parse, and it sets every value
        /// Specified flag to true except Aliquota. The rest of the mapping, including credentials
        /// and the country code rule, is the same.
        /// </summary>
        private nfse_quasar.EnviarLoteRpsSincronoEnvio ConverteEnviarLoteRpsSincronoEnvio(BeltaroEnviarLoteRpsEnvio orig)
        {
            string EnviarAliquota = Funcoes.FunGenericas.BuscaComplementosConfigurador(orig.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item, "enviarAliquota");

            nfse_quasar.EnviarLoteRpsSincronoEnvio dest = new nfse_quasar.EnviarLoteRpsSincronoEnvio();

            // Convertendo o  cabecalho
            dest.LoteRps = new nfse_quasar.tcLoteRps();
            // Mutates the input: "123" becomes "000000123" in orig as well as in dest. A second
            // conversion of the same object sees the padded value, which PadLeft then leaves
            // unchanged.
            orig.EnviarLoteRpsEnvio.LoteRps.NumeroLote = orig.EnviarLoteRpsEnvio.LoteRps.NumeroLote.PadLeft(9, '0');
            dest.LoteRps.NumeroLote = orig.EnviarLoteRpsEnvio.LoteRps.NumeroLote;
            dest.LoteRps.Id = orig.EnviarLoteRpsEnvio.LoteRps.Id;
            dest.LoteRps.versao = "2.00";

            dest.LoteRps.CpfCnpj = new nfse_quasar.tcCpfCnpj();
            dest.LoteRps.CpfCnpj.ItemElementName = (orig.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cpf) ? nfse_quasar.ItemChoiceType.Cpf : nfse_quasar.ItemChoiceType.Cnpj;
            dest.LoteRps.CpfCnpj.Item = orig.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item;

            dest.LoteRps.InscricaoMunicipal = orig.EnviarLoteRpsEnvio.LoteRps.InscricaoMunicipal;

            // As in the asynchronous builder, QuantidadeRps sets the list length and the loop
            // reads the source list at the same indexes.
            dest.LoteRps.QuantidadeRps = orig.EnviarLoteRpsEnvio.LoteRps.QuantidadeRps;
            dest.LoteRps.ListaRps = new nfse_quasar.tcDeclaracaoPrestacaoServico[dest.LoteRps.QuantidadeRps];


            for (int i = 0; i < dest.LoteRps.QuantidadeRps; i++)
            {
                dest.LoteRps.ListaRps[i] = new nfse_quasar.tcDeclaracaoPrestacaoServico();
                dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico = new nfse_quasar.tcInfDeclaracaoPrestacaoServico();

                nfse_quasar.tcInfDeclaracaoPrestacaoServico infDest = dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico;
                nfsetipos.tcInfDeclaracaoPrestacaoServico infOrig = orig.EnviarLoteRpsEnvio.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico;

                // Convertendo o RPS("Recibo Provisorio de Servico - proximo numero da Nota Fiscal)
                infDest.Rps = new nfse_quasar.tcInfRps();

                nfse_quasar.tcInfRps destRps = infDest.Rps;
                nfsetipos.tcInfRps origRps = infOrig.Rps;

                infDest.Id = orig.EnviarLoteRpsEnvio.LoteRps.Id;
                infDest.Competencia = infOrig.Competencia;

                // Convertendo o Servico e seus valores
                infDest.Servico = new nfse_quasar.tcDadosServico();

                nfse_quasar.tcDadosServico destServico = infDest.Servico;
                nfsetipos.tcDadosServico origServico = infOrig.Servico;

                destRps.Id = origRps.Id.PadLeft(4, '0');
                destRps.IdentificacaoRps = new nfse_quasar.tcIdentificacaoRps();
                // int.Parse drops leading zeros and the result is padded back to four: "00012"
                // becomes "0012", and "12345" stays "12345". A non-numeric number throws
                // FormatException and one that does not fit an int throws OverflowException.
                destRps.IdentificacaoRps.Numero = int.Parse(origRps.IdentificacaoRps.Numero).ToString().PadLeft(4, '0');
                destRps.IdentificacaoRps.Serie = origRps.IdentificacaoRps.Serie;
                destRps.IdentificacaoRps.Tipo = origRps.IdentificacaoRps.Tipo;
                destRps.DataEmissao = origRps.DataEmissao;
                destRps.Status = origRps.Status;

                // Substituicao de RPS
                destRps.RpsSubstituido = null;
                if (origRps.RpsSubstituido != null)
                {
                    destRps.RpsSubstituido = new nfse_quasar.tcIdentificacaoRps();
                    destRps.RpsSubstituido.Numero = origRps.RpsSubstituido.Numero;
                    destRps.RpsSubstituido.Serie = origRps.RpsSubstituido.Serie;
                    destRps.RpsSubstituido.Tipo = origRps.RpsSubstituido.Tipo;
                }

                infDest.RegimeEspecialTributacaoSpecified = infOrig.RegimeEspecialTributacaoSpecified;
                infDest.RegimeEspecialTributacao = infOrig.RegimeEspecialTributacao;
                infDest.OptanteSimplesNacional = infOrig.OptanteSimplesNacional;
                infDest.IncentivoFiscal = infOrig.IncentivoFiscal;

                destServico.Valores = new nfse_quasar.tcValoresDeclaracaoServico();

                nfse_quasar.tcValoresDeclaracaoServico destValores = destServico.Valores;
                nfsetipos.tcValoresDeclaracaoServico origValores = origServico.Valores;

                destValores.ValorServicos = origValores.ValorServicos;
                destValores.ValorDeducoes = origValores.ValorDeducoes;
                // Each value flag is forced true, so deductions, taxes, retentions and discounts
                // are always emitted, zero or not; only Aliquota depends on the configurator.
                destValores.ValorDeducoesSpecified = true;
                destValores.ValorPis = origValores.ValorPis;
                destValores.ValorPisSpecified = true;
                destValores.ValorCofins = origValores.ValorCofins;
                destValores.ValorCofinsSpecified = true;
                destValores.ValorInss = origValores.ValorInss;
                destValores.ValorInssSpecified = true;
                destValores.ValorIr = origValores.ValorIr;
                destValores.ValorIrSpecified = true;
                destValores.ValorCsll = origValores.ValorCsll;
                destValores.ValorCsllSpecified = true;
                destValores.OutrasRetencoes = origValores.OutrasRetencoes;
                destValores.OutrasRetencoesSpecified = true;
                destValores.ValorIss = origValores.ValorIss;
                destValores.ValorIssSpecified = true;
                destValores.AliquotaSpecified = EnviarAliquota.Equals("sim", StringComparison.OrdinalIgnoreCase);
                destValores.Aliquota = origValores.Aliquota;
                destValores.DescontoIncondicionado = origValores.DescontoIncondicionado;
                destValores.DescontoIncondicionadoSpecified = true;
                destValores.DescontoCondicionado = origValores.DescontoCondicionado;
                destValores.DescontoCondicionadoSpecified = true;

                destServico.IssRetido = origServico.IssRetido;
                if (destServico.IssRetido == 1) //tem retencao municipal? 1 N as 2 S
                {
                    destServico.ResponsavelRetencaoSpecified = true;
                    destServico.ResponsavelRetencao = origServico.ResponsavelRetencao; //1 tomador; 2 intermediador 
                    if (destServico.ResponsavelRetencao == 0)
                    {
                        destServico.ResponsavelRetencao = 1; //1 tomador; 2 intermediador 
                    }
                }
                else
                {
                    destServico.ResponsavelRetencaoSpecified = false;
                }

                destServico.ItemListaServico = origServico.ItemListaServico;
                destServico.CodigoCnaeSpecified = origServico.CodigoCnaeSpecified;
                destServico.CodigoCnae = origServico.CodigoCnae;
                destServico.CodigoTributacaoMunicipio = origServico.CodigoTributacaoMunicipio;
                destServico.Discriminacao = origServico.Discriminacao;
                destServico.CodigoMunicipio = origServico.CodigoMunicipio;
                destServico.CodigoPais = origServico.CodigoPais;
                destServico.ExigibilidadeISS = origServico.ExigibilidadeISS;
                destServico.MunicipioIncidencia = origServico.MunicipioIncidencia;
                destServico.MunicipioIncidenciaSpecified = origServico.MunicipioIncidenciaSpecified;
                destServico.NumeroProcesso = origServico.NumeroProcesso;

                // Convertendo Prestador
                infDest.Prestador = new nfse_quasar.tcIdentificacaoPrestador();
                infDest.Prestador.CpfCnpj = new nfse_quasar.tcCpfCnpj();
                if (infOrig.Prestador != null)
                {
                    infDest.Prestador.CpfCnpj.ItemElementName = (infOrig.Prestador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cpf) ? nfse_quasar.ItemChoiceType.Cpf : nfse_quasar.ItemChoiceType.Cnpj;
                    infDest.Prestador.CpfCnpj.Item = infOrig.Prestador.CpfCnpj.Item;
                    infDest.Prestador.InscricaoMunicipal = infOrig.Prestador.InscricaoMunicipal;
                }
                else
                {
                    infDest.Prestador.CpfCnpj.ItemElementName = (orig.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cpf) ? nfse_quasar.ItemChoiceType.Cpf : nfse_quasar.ItemChoiceType.Cnpj;
                    infDest.Prestador.CpfCnpj.Item = orig.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item;
                    infDest.Prestador.InscricaoMunicipal = orig.EnviarLoteRpsEnvio.LoteRps.InscricaoMunicipal;
                }

                // Convertendo Tomador
                if (infOrig.Tomador != null)
                {
                    infDest.Tomador = new nfse_quasar.tcDadosTomador();

                    nfse_quasar.tcDadosTomador destTomador = infDest.Tomador;
                    nfsetipos.tcDadosTomador origTomador = infOrig.Tomador;

                    // Identificacao
                    if (origTomador.IdentificacaoTomador != null)
                    {
                        destTomador.IdentificacaoTomador = new nfse_quasar.tcIdentificacaoTomador();

                        // CpfCnpj
                        if (origTomador.IdentificacaoTomador.CpfCnpj != null)
                        {
                            destTomador.IdentificacaoTomador.CpfCnpj = new nfse_quasar.tcCpfCnpj();
                            destTomador.IdentificacaoTomador.CpfCnpj.ItemElementName = (origTomador.IdentificacaoTomador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cpf) ? nfse_quasar.ItemChoiceType.Cpf : nfse_quasar.ItemChoiceType.Cnpj;
                            destTomador.IdentificacaoTomador.CpfCnpj.Item = origTomador.IdentificacaoTomador.CpfCnpj.Item;
                        }

                        // InscricaoMunicipal
                        destTomador.IdentificacaoTomador.InscricaoMunicipal = origTomador.IdentificacaoTomador.InscricaoMunicipal;
                    }

                    // Razao Social
                    destTomador.RazaoSocial = origTomador.RazaoSocial;

                    // Endereco
                    if (origTomador.Endereco != null)
                    {
                        destTomador.Endereco = new nfse_quasar.tcEndereco();
                        destTomador.Endereco.Endereco = origTomador.Endereco.Endereco;
                        destTomador.Endereco.Numero = origTomador.Endereco.Numero;
                        destTomador.Endereco.Complemento = origTomador.Endereco.Complemento;
                        destTomador.Endereco.Bairro = origTomador.Endereco.Bairro;
                        destTomador.Endereco.CodigoMunicipioSpecified = origTomador.Endereco.CodigoMunicipioSpecified;
                        destTomador.Endereco.CodigoMunicipio = origTomador.Endereco.CodigoMunicipio;
                        destTomador.Endereco.Uf = origTomador.Endereco.Uf;
                        destTomador.Endereco.CodigoPaisSpecified = true;
                        int intCodPais = 1058;
                        if (orig.ComplementoServicos[0].Servico.CodigoPais != null)
                        {
                            if (int.TryParse(orig.ComplementoServicos[0].Servico.CodigoPais, out intCodPais))
                            {
                                destTomador.Endereco.CodigoPais = intCodPais;
                            }

                        }
                        destTomador.Endereco.CodigoPais = intCodPais;
                        destTomador.Endereco.Cep = origTomador.Endereco.Cep;
                    }

                    // Telefone
                    if (origTomador.Contato != null)
                    {
                        destTomador.Contato = new nfse_quasar.tcContato();
                        destTomador.Contato.Telefone = origTomador.Contato.Telefone;
                        destTomador.Contato.Email = origTomador.Contato.Email;
                    }

                }
                // Convertendo Intermediario
                infDest.Intermediario = null;

                ////// AJUSTE
                dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Prestador.FraseSecreta = orig.Credenciais.Usuario;
                dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Prestador.Senha = orig.Credenciais.Senha;
                dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Producao = (orig.Ambiente.Equals("p")) ? ((sbyte)1) : ((sbyte)2);
                ////// AJUSTE
            }

            return dest;
        }
        /// <summary>
        /// Maps the deserialized lot reply back to the common type. Items and ItemsElementName are
        /// parallel arrays walked together by index. NumeroLote, DataRecebimento and Protocolo
        /// values are copied as they are, message lists are converted into new objects, and any
        /// other element kind leaves a null item with the enum's default name at that position.
        /// </summary>
        private nfsetipos.EnviarLoteRpsResposta ConverteEnviarLoteRpsResposta(nfse_quasar.EnviarLoteRpsResposta orig)
        {
            nfsetipos.EnviarLoteRpsResposta dest = new nfsetipos.EnviarLoteRpsResposta();

            dest.Items = new object[orig.Items.Length];
            dest.ItemsElementName = new nfsetipos.ItemsChoiceType3[orig.Items.Length];
            for (int i = 0; i < orig.Items.Length; i++)
            {

                if (orig.ItemsElementName[i] == nfse_quasar.ItemsChoiceType3.NumeroLote)
                {
                    dest.ItemsElementName[i] = nfsetipos.ItemsChoiceType3.NumeroLote;
                    dest.Items[i] = orig.Items[i];
                }
                else if (orig.ItemsElementName[i] == nfse_quasar.ItemsChoiceType3.DataRecebimento)
                {
                    dest.ItemsElementName[i] = nfsetipos.ItemsChoiceType3.DataRecebimento;
                    dest.Items[i] = orig.Items[i];
                }
                else if (orig.ItemsElementName[i] == nfse_quasar.ItemsChoiceType3.Protocolo)
                {
                    dest.ItemsElementName[i] = nfsetipos.ItemsChoiceType3.Protocolo;
                    dest.Items[i] = orig.Items[i];
                    // Side effect: the protocol is kept in the protocolo field, and when the reply
                    // has several Protocolo items the last one wins.
                    protocolo = (string)orig.Items[i];
                }
                else if (orig.ItemsElementName[i] == nfse_quasar.ItemsChoiceType3.ListaMensagemRetorno)
                {
                    dest.ItemsElementName[i] = nfsetipos.ItemsChoiceType3.ListaMensagemRetorno;
                    dest.Items[i] = new nfsetipos.ListaMensagemRetorno();
                    // The new list is created first and then filled in place by
                    // ConverteListaMensagemRetorno, which leaves it without messages when the
                    // source has none.
                    ConverteListaMensagemRetorno((nfse_quasar.ListaMensagemRetorno)orig.Items[i], (nfsetipos.ListaMensagemRetorno)dest.Items[i]);
                }
            }

            return dest;
        }

        public nfse_quasar.ConsultarLoteRpsEnvio ConverteConsultarLoteRpsEnvio(BeltaroConsultarLoteRpsEnvio orig)
        {
            // Builds the lot query: the prestador identification and Protocolo are copied, and the
            // credentials go into FraseSecreta (from Usuario) and Senha.
            nfse_quasar.ConsultarLoteRpsEnvio dest = new nfse_quasar.ConsultarLoteRpsEnvio();

            dest.Prestador = new nfse_quasar.tcIdentificacaoPrestador();
            dest.Prestador.CpfCnpj = new nfse_quasar.tcCpfCnpj();
            dest.Prestador.CpfCnpj.ItemElementName = (orig.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cpf) ? nfse_quasar.ItemChoiceType.Cpf : nfse_quasar.ItemChoiceType.Cnpj;
            dest.Prestador.CpfCnpj.Item = orig.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item;
            dest.Prestador.InscricaoMunicipal = orig.ConsultarLoteRpsEnvio.Prestador.InscricaoMunicipal;
            dest.Protocolo = orig.ConsultarLoteRpsEnvio.Protocolo;
            dest.Prestador.FraseSecreta = orig.Credenciais.Usuario;
            dest.Prestador.Senha = orig.Credenciais.Senha;

            return dest;
        }

        /// <summary>
        /// Converts a deserialized lot query reply. The runtime type of Item picks the branch: a
        /// message list sets Situacao 3 and an NFS-e list sets Situacao 4. Any other type leaves
        /// Situacao at its default and Item null, and a null Item throws.
        /// </summary>
        public nfsetipos.ConsultarLoteRpsResposta ConverteConsultarLoteRpsResposta(nfse_quasar.ConsultarLoteRpsResposta orig)
        {
            nfsetipos.ConsultarLoteRpsResposta dest = new nfsetipos.ConsultarLoteRpsResposta();

            if (orig.Item.GetType() == typeof(nfse_quasar.ListaMensagemRetorno))
            {
                dest.Situacao = 3;
                dest.Item = new nfsetipos.ListaMensagemRetorno();
                ConverteListaMensagemRetorno((nfse_quasar.ListaMensagemRetorno)orig.Item, (nfsetipos.ListaMensagemRetorno)dest.Item);
            }

            // Types are compared for exact equality, so at most one of the two branches runs and a
            // subclass would match neither.
            if (orig.Item.GetType() == typeof(nfse_quasar.ConsultarLoteRpsRespostaListaNfse))
            {
                dest.Situacao = 4;
                dest.Item = new nfsetipos.ConsultarLoteRpsRespostaListaNfse();
                // Copiando as Nfses

                nfsetipos.tcCompNfse[] dlista = new nfsetipos.tcCompNfse[1];
                // Only the first CompNfse of the reply is converted; the resulting list always has
                // exactly one entry, with versao 2.00.
                dlista[0] = new nfsetipos.tcCompNfse();

                nfse_quasar.ConsultarLoteRpsRespostaListaNfse orig2 = (nfse_quasar.ConsultarLoteRpsRespostaListaNfse)orig.Item;
                dlista[0].Nfse = new nfsetipos.tcNfse();
                dlista[0].Nfse.versao = "2.00";
                dlista[0].Nfse.InfNfse = new nfsetipos.tcInfNfse();
                nfse_quasar.tcInfNfse nfseOrig2 = orig2.CompNfse[0].Nfse.InfNfse;
                nfsetipos.tcInfNfse nfseDest = dlista[0].Nfse.InfNfse;
                // ConverteNfse fills the destination InfNfse in place, which is why it is created
                // before the call.
                ConverteNfse(nfseOrig2, nfseDest);
                ////// > AJUSTE 
                ((nfsetipos.ConsultarLoteRpsRespostaListaNfse)dest.Item).CompNfse = dlista;
                ////// < AJUSTE   
            }
            return dest;
        }

        /// <summary>
        /// Builds the query by RPS: the prestador identification, Serie, Tipo and the credentials
        /// are copied as in the other queries.
        /// </summary>
        public nfse_quasar.ConsultarNfseRpsEnvio ConverteConsultarNfseRpsEnvio(BeltaroConsultarNfseRpsEnvio orig)
        {
            nfse_quasar.ConsultarNfseRpsEnvio dest = new nfse_quasar.ConsultarNfseRpsEnvio();

            dest.Prestador = new nfse_quasar.tcIdentificacaoPrestador();
            dest.Prestador.CpfCnpj = new nfse_quasar.tcCpfCnpj();

            dest.Prestador.CpfCnpj.ItemElementName = (orig.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cpf) ? nfse_quasar.ItemChoiceType.Cpf : nfse_quasar.ItemChoiceType.Cnpj;

            dest.Prestador.CpfCnpj.Item = orig.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item;
            dest.Prestador.InscricaoMunicipal = orig.ConsultarNfseRpsEnvio.Prestador.InscricaoMunicipal;
            dest.IdentificacaoRps = new nfse_quasar.tcIdentificacaoRps();
            // Left-pads to five characters: "42" becomes "00042", while a longer number is left as
            // it is.
            dest.IdentificacaoRps.Numero = orig.ConsultarNfseRpsEnvio.IdentificacaoRps.Numero.PadLeft(5, '0');
            dest.IdentificacaoRps.Serie = orig.ConsultarNfseRpsEnvio.IdentificacaoRps.Serie;
            dest.IdentificacaoRps.Tipo = orig.ConsultarNfseRpsEnvio.IdentificacaoRps.Tipo;

            dest.Prestador.FraseSecreta = orig.Credenciais.Usuario;
            dest.Prestador.Senha = orig.Credenciais.Senha;
            return dest;
        }

        /// <summary>
        /// Converts a reply to the query by RPS into a message list or a single CompNfse, chosen by
        /// the runtime type of Item.
        /// </summary>
        public nfsetipos.ConsultarNfseRpsResposta ConverteConsultarNfseRpsResposta(nfse_quasar.ConsultarNfseRpsResposta orig)
        {
            nfsetipos.ConsultarNfseRpsResposta dest = new nfsetipos.ConsultarNfseRpsResposta();

            if (orig.Item.GetType() == typeof(nfse_quasar.ListaMensagemRetorno))
            {
                dest.Item = new nfsetipos.ListaMensagemRetorno();
                ConverteListaMensagemRetorno((nfse_quasar.ListaMensagemRetorno)orig.Item, (nfsetipos.ListaMensagemRetorno)dest.Item);
            }

            // The NFS-e is built through ConverteNfse; unlike the list conversions, versao is not
            // set on Nfse here.
            if (orig.Item.GetType() == typeof(nfse_quasar.tcCompNfse))
            {
                nfsetipos.tcCompNfse nfse = new nfsetipos.tcCompNfse();
                nfse.Nfse = new nfsetipos.tcNfse();
                nfse.Nfse.InfNfse = new nfsetipos.tcInfNfse();
                nfse_quasar.tcInfNfse nfseOrig = ((nfse_quasar.tcCompNfse)orig.Item).Nfse.InfNfse;
                nfsetipos.tcInfNfse nfseDest = nfse.Nfse.InfNfse;

                ConverteNfse(nfseOrig, nfseDest);
                ////// > AJUSTE 
                dest.Item = nfse;
            }

            return dest;
        }

        /// <summary>
        /// Builds the range query: the prestador identification, Pagina and the credentials are
        /// copied unchanged.
        /// </summary>
        public nfse_quasar.ConsultarNfseFaixaEnvio ConverteConsultarNfseEnvio(BeltaroConsultarNfseEnvio orig)
        {
            nfse_quasar.ConsultarNfseFaixaEnvio dest = new nfse_quasar.ConsultarNfseFaixaEnvio();

            dest.Prestador = new nfse_quasar.tcIdentificacaoPrestador();
            dest.Prestador.CpfCnpj = new nfse_quasar.tcCpfCnpj();
            dest.Prestador.CpfCnpj.ItemElementName = (orig.ConsultarNfseFaixaEnvio.Prestador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cpf) ? nfse_quasar.ItemChoiceType.Cpf : nfse_quasar.ItemChoiceType.Cnpj;
            dest.Prestador.CpfCnpj.Item = orig.ConsultarNfseFaixaEnvio.Prestador.CpfCnpj.Item;
            dest.Prestador.InscricaoMunicipal = orig.ConsultarNfseFaixaEnvio.Prestador.InscricaoMunicipal;
            dest.Faixa = new nfse_quasar.ConsultarNfseFaixaEnvioFaixa();

            // Substring(7) drops the first seven characters, so a 15-character bound keeps its
            // last eight and a bound of exactly seven gives an empty string. A bound shorter than
            // seven throws ArgumentOutOfRangeException.
            dest.Faixa.NumeroNfseInicial = orig.ConsultarNfseFaixaEnvio.Faixa.NumeroNfseInicial.Substring(7);
            dest.Faixa.NumeroNfseFinal = orig.ConsultarNfseFaixaEnvio.Faixa.NumeroNfseFinal.Substring(7);
            dest.Pagina = orig.ConsultarNfseFaixaEnvio.Pagina;

            dest.Prestador.FraseSecreta = orig.Credenciais.Usuario;
            dest.Prestador.Senha = orig.Credenciais.Senha;

            return dest;
        }

        /// <summary>
        /// Converts a range query reply into a message list, or into the first CompNfse of the list
        /// wrapped in a one-entry array with versao 2.00.
        /// </summary>
        public nfsetipos.ConsultarNfseFaixaResposta ConverteConsultarNfseResposta(nfse_quasar.ConsultarNfseFaixaResposta orig)
        {
            nfsetipos.ConsultarNfseFaixaResposta dest = new nfsetipos.ConsultarNfseFaixaResposta();
            if (orig.Item.GetType() == typeof(nfse_quasar.ListaMensagemRetorno))
            {
                dest.Item = new nfsetipos.ListaMensagemRetorno();
                ConverteListaMensagemRetorno((nfse_quasar.ListaMensagemRetorno)orig.Item, (nfsetipos.ListaMensagemRetorno)dest.Item);
            }

            if (orig.Item.GetType() == typeof(nfse_quasar.ConsultarNfseFaixaRespostaListaNfse))
            {
                dest.Item = new nfsetipos.ConsultarNfseFaixaRespostaListaNfse();
                // Copiando as Nfses

                nfsetipos.tcCompNfse[] dlista = new nfsetipos.tcCompNfse[1];
                dlista[0] = new nfsetipos.tcCompNfse();

                nfse_quasar.ConsultarNfseFaixaRespostaListaNfse orig2 = (nfse_quasar.ConsultarNfseFaixaRespostaListaNfse)orig.Item;
                dlista[0].Nfse = new nfsetipos.tcNfse();
                dlista[0].Nfse.versao = "2.00";
                dlista[0].Nfse.InfNfse = new nfsetipos.tcInfNfse();
                nfse_quasar.tcInfNfse nfseOrig2 = orig2.CompNfse[0].Nfse.InfNfse;
                nfsetipos.tcInfNfse nfseDest = dlista[0].Nfse.InfNfse;
                ConverteNfse(nfseOrig2, nfseDest);
                ////// > AJUSTE 
                ((nfsetipos.ConsultarNfseFaixaRespostaListaNfse)dest.Item).CompNfse = dlista;
                ////// < AJUSTE   
            }
            return dest;
        }

        /// <summary>
        /// Builds the cancellation request from the common pedido, copying Id, the NFS-e
        /// identification and the cancellation code; no credentials are written here.
        /// </summary>
        public nfse_quasar.CancelarNfseEnvio ConverteCancelarNfseEnvio(BeltaroCancelarNfseEnvio orig)
        {
            nfse_quasar.CancelarNfseEnvio dest = new nfse_quasar.CancelarNfseEnvio();
            dest.Pedido = new nfse_quasar.tcPedidoCancelamento();
            dest.Pedido.InfPedidoCancelamento = new nfse_quasar.tcInfPedidoCancelamento();
            dest.Pedido.InfPedidoCancelamento.Id = orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.Id;
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse = new nfse_quasar.tcIdentificacaoNfse();
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj = new nfse_quasar.tcCpfCnpj();
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.ItemElementName = (orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cpf) ? nfse_quasar.ItemChoiceType.Cpf : nfse_quasar.ItemChoiceType.Cnpj;
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item = orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item;
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal = orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal;

            // The NFS-e number loses its first seven characters, the same cut as the range bounds,
            // and throws when it is shorter than that.
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero = orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero.Substring(7);

            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio = orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio;
            dest.Pedido.InfPedidoCancelamento.CodigoCancelamento = orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.CodigoCancelamento;
            // Forced true, so the cancellation code is always serialized, even when it is zero.
            dest.Pedido.InfPedidoCancelamento.CodigoCancelamentoSpecified = true;

            return dest;
        }

        /// <summary>
        /// Converts a cancellation reply into a message list or into a tcCancelamentoNfse. For the
        /// latter, the Confirmacao is copied into a one-element array with versao 2.00 and
        /// CodigoCancelamentoSpecified forced true.
        /// </summary>
        public nfsetipos.CancelarNfseResposta ConverteCancelarNfseResposta(nfse_quasar.CancelarNfseResposta orig)
        {
            nfsetipos.CancelarNfseResposta dest = new nfsetipos.CancelarNfseResposta();

            if (orig.Item.GetType() == typeof(nfse_quasar.ListaMensagemRetorno))
            {
                dest.Item = new nfsetipos.ListaMensagemRetorno();
                ConverteListaMensagemRetorno((nfse_quasar.ListaMensagemRetorno)orig.Item, (nfsetipos.ListaMensagemRetorno)dest.Item);
            }

            if (orig.Item.GetType() == typeof(nfse_quasar.tcCancelamentoNfse))
            {
                nfsetipos.tcCancelamentoNfse[] lista = new nfsetipos.tcCancelamentoNfse[1];
                lista[0] = new nfsetipos.tcCancelamentoNfse();
                lista[0].versao = "2.00";

                nfsetipos.tcConfirmacaoCancelamento resp = new nfsetipos.tcConfirmacaoCancelamento();
                nfse_quasar.tcConfirmacaoCancelamento quasar_resp = ((nfse_quasar.tcCancelamentoNfse)orig.Item).Confirmacao;

                resp.Pedido = new nfsetipos.tcPedidoCancelamento();
                resp.Pedido.InfPedidoCancelamento = new nfsetipos.tcInfPedidoCancelamento();
                resp.Pedido.InfPedidoCancelamento.Id = quasar_resp.Pedido.InfPedidoCancelamento.Id;
                resp.Pedido.InfPedidoCancelamento.CodigoCancelamento = quasar_resp.Pedido.InfPedidoCancelamento.CodigoCancelamento;
                resp.Pedido.InfPedidoCancelamento.CodigoCancelamentoSpecified = true;
                resp.Pedido.InfPedidoCancelamento.IdentificacaoNfse = new nfsetipos.tcIdentificacaoNfse();
                resp.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj = new nfsetipos.tcCpfCnpj();
                // Mapping in the reverse direction: Cpf stays Cpf and every other choice becomes
                // Cnpj.
                resp.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.ItemElementName = (quasar_resp.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.ItemElementName == nfse_quasar.ItemChoiceType.Cpf) ? nfsetipos.ItemChoiceType.Cpf : nfsetipos.ItemChoiceType.Cnpj;
                resp.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item = quasar_resp.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item;
                resp.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal = quasar_resp.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal;
                resp.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio = quasar_resp.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio;
                resp.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero = quasar_resp.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero;
                resp.DataHora = quasar_resp.DataHora;

                lista[0].Confirmacao = resp;
                dest.Item = lista;
            }

            return dest;
        }

        /// <summary>
        /// Copies the code, message and correction of each entry into a new array. When the source
        /// list is null or empty, dest is left untouched, so its MensagemRetorno stays as the
        /// caller created it.
        /// </summary>
        private void ConverteListaMensagemRetorno(nfse_quasar.ListaMensagemRetorno orig, nfsetipos.ListaMensagemRetorno dest)
        {
            if (orig.MensagemRetorno != null && orig.MensagemRetorno.Length > 0)
            {
                // The destination array has exactly as many entries as the source, with each entry
                // freshly created.
                dest.MensagemRetorno = new nfsetipos.tcMensagemRetorno[orig.MensagemRetorno.Length];
                for (int i = 0; i < orig.MensagemRetorno.Length; i++)
                {
                    dest.MensagemRetorno[i] = new nfsetipos.tcMensagemRetorno();
                    dest.MensagemRetorno[i].Codigo = orig.MensagemRetorno[i].Codigo;
                    dest.MensagemRetorno[i].Mensagem = orig.MensagemRetorno[i].Mensagem;
                    dest.MensagemRetorno[i].Correcao = orig.MensagemRetorno[i].Correcao;

                }
            }
        }

        /// <summary>
        /// Same copy for lot-level messages, which also carry the RPS identification but no
        /// Correcao. Each source entry must have IdentificacaoRps, which is read without a check.
        /// </summary>
        private void ConverteListaMensagemRetornoLote(nfse_quasar.ListaMensagemRetornoLote orig, nfsetipos.ListaMensagemRetornoLote dest)
        {
            if (orig.MensagemRetorno != null && orig.MensagemRetorno.Length > 0)
            {
                dest.MensagemRetorno = new nfsetipos.tcMensagemRetornoLote[orig.MensagemRetorno.Length];
                for (int i = 0; i < orig.MensagemRetorno.Length; i++)
                {
                    dest.MensagemRetorno[i] = new nfsetipos.tcMensagemRetornoLote();
                    dest.MensagemRetorno[i].IdentificacaoRps = new nfsetipos.tcIdentificacaoRps();
                    dest.MensagemRetorno[i].IdentificacaoRps.Numero = orig.MensagemRetorno[i].IdentificacaoRps.Numero;
                    dest.MensagemRetorno[i].IdentificacaoRps.Serie = orig.MensagemRetorno[i].IdentificacaoRps.Serie;
                    dest.MensagemRetorno[i].IdentificacaoRps.Tipo = orig.MensagemRetorno[i].IdentificacaoRps.Tipo;
                    dest.MensagemRetorno[i].Codigo = orig.MensagemRetorno[i].Codigo;
                    dest.MensagemRetorno[i].Mensagem = orig.MensagemRetorno[i].Mensagem;

                }
            }
        }

        /// <summary>
        /// Copies a service NFS-e into the common type by filling nfseDest in place. Identifiers
        /// are normalized, substitution and other information are cleared, and the declaration part
        /// is converted only when present.
        /// </summary>
        private void ConverteNfse(nfse_quasar.tcInfNfse nfseOrig, nfsetipos.tcInfNfse nfseDest)
        {
            // Every T and then every P in Id and Numero becomes 0; for example "T15" becomes "015"
            // and "TP1" becomes "001", and digits are left as they are.
            nfseDest.Id = nfseOrig.Id.Replace("T", "0");
            nfseDest.Id = nfseDest.Id.Replace("P", "0");
            nfseDest.Numero = nfseOrig.Numero.Replace("T", "0");
            nfseDest.Numero = nfseDest.Numero.Replace("P", "0");
            nfseDest.CodigoVerificacao = nfseOrig.CodigoVerificacao;
            nfseDest.DataEmissao = nfseOrig.DataEmissao;
            nfseDest.NfseSubstituida = null;
            nfseDest.OutrasInformacoes = null;

            if (nfseOrig.ValoresNfse != null)
            {
                // NFS-e values are copied only when present; ValorLiquidoNfse has no Specified
                // flag and is always copied along with the rest.
                nfseDest.ValoresNfse = new nfsetipos.tcValoresNfse();
                nfseDest.ValoresNfse.BaseCalculo = nfseOrig.ValoresNfse.BaseCalculo;
                nfseDest.ValoresNfse.BaseCalculoSpecified = nfseOrig.ValoresNfse.BaseCalculoSpecified;
                nfseDest.ValoresNfse.Aliquota = nfseOrig.ValoresNfse.Aliquota;
                nfseDest.ValoresNfse.AliquotaSpecified = nfseOrig.ValoresNfse.AliquotaSpecified;
                nfseDest.ValoresNfse.ValorIss = nfseOrig.ValoresNfse.ValorIss;
                nfseDest.ValoresNfse.ValorIssSpecified = nfseOrig.ValoresNfse.ValorIssSpecified;
                nfseDest.ValoresNfse.ValorLiquidoNfse = nfseOrig.ValoresNfse.ValorLiquidoNfse;
            }

            nfseDest.ValorCredito = nfseOrig.ValorCredito;
            nfseDest.ValorCreditoSpecified = nfseOrig.ValorCreditoSpecified;

            // PrestadorServico itself must be non-null, since it is dereferenced here; only its
            // address is optional.
            if (nfseOrig.PrestadorServico.Endereco != null)
            {
                nfseDest.EnderecoPrestadorServico = new nfsetipos.tcEndereco();
                nfseDest.EnderecoPrestadorServico.Endereco = nfseOrig.PrestadorServico.Endereco.Endereco;
                nfseDest.EnderecoPrestadorServico.Numero = nfseOrig.PrestadorServico.Endereco.Numero;
                // An empty Complemento is left null instead of being copied.
                if (!nfseOrig.PrestadorServico.Endereco.Complemento.Equals(""))
                {
                    nfseDest.EnderecoPrestadorServico.Complemento = nfseOrig.PrestadorServico.Endereco.Complemento;
                }
                nfseDest.EnderecoPrestadorServico.Bairro = nfseOrig.PrestadorServico.Endereco.Bairro;
                nfseDest.EnderecoPrestadorServico.CodigoMunicipioSpecified = nfseOrig.PrestadorServico.Endereco.CodigoMunicipioSpecified;
                nfseDest.EnderecoPrestadorServico.CodigoMunicipio = nfseOrig.PrestadorServico.Endereco.CodigoMunicipio;
                nfseDest.EnderecoPrestadorServico.Uf = nfseOrig.PrestadorServico.Endereco.Uf;
                nfseDest.EnderecoPrestadorServico.CodigoPais = nfseOrig.PrestadorServico.Endereco.CodigoPais;
                nfseDest.EnderecoPrestadorServico.CodigoPaisSpecified = nfseOrig.PrestadorServico.Endereco.CodigoPaisSpecified;
                nfseDest.EnderecoPrestadorServico.Cep = nfseOrig.PrestadorServico.Endereco.Cep;
            }

            // The generating body is copied only when present, with just its municipality code and
            // state.
            if (nfseOrig.OrgaoGerador != null)
            {
                nfseDest.OrgaoGerador = new nfsetipos.tcIdentificacaoOrgaoGerador();
                nfseDest.OrgaoGerador.CodigoMunicipio = nfseOrig.OrgaoGerador.CodigoMunicipio;
                nfseDest.OrgaoGerador.Uf = nfseOrig.OrgaoGerador.Uf;
            }

            // Early return: without a declaration, the RPS, service, prestador and tomador parts
            // stay null in nfseDest.
            if (nfseOrig.DeclaracaoPrestacaoServico == null) return;

            nfseDest.DeclaracaoPrestacaoServico = new nfsetipos.tcDeclaracaoPrestacaoServico();
            nfseDest.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico = new nfsetipos.tcInfDeclaracaoPrestacaoServico();

            nfsetipos.tcInfDeclaracaoPrestacaoServico dest = nfseDest.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico;
            nfse_quasar.tcInfDeclaracaoPrestacaoServico orig = nfseOrig.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico;

            // Convertendo o RPS
            dest.Rps = new nfsetipos.tcInfRps();
            dest.Rps.IdentificacaoRps = new nfsetipos.tcIdentificacaoRps();
            dest.Rps.IdentificacaoRps.Numero = orig.Rps.IdentificacaoRps.Numero;
            dest.Rps.IdentificacaoRps.Serie = orig.Rps.IdentificacaoRps.Serie;
            dest.Rps.IdentificacaoRps.Tipo = orig.Rps.IdentificacaoRps.Tipo;
            dest.Rps.DataEmissao = orig.Rps.DataEmissao;
            // RPS Status is always reported as 1, whatever the source says, and any substituted
            // RPS is dropped.
            dest.Rps.Status = 1;
            dest.Rps.RpsSubstituido = null;

            // Competencia is copied as is; the service block that follows is converted only when
            // present.
            dest.Competencia = orig.Competencia;

            // Convertendo o Servico e seus valores
            if (orig.Servico != null)
            {
                dest.Servico = new nfsetipos.tcDadosServico();
                nfse_quasar.tcDadosServico origServico = orig.Servico;
                nfsetipos.tcDadosServico destServico = dest.Servico;

                // Service values are converted only when present; each Specified flag is copied
                // alongside its value.
                if (origServico.Valores != null)
                {
                    dest.Servico.Valores = new nfsetipos.tcValoresDeclaracaoServico();
                    nfse_quasar.tcValoresDeclaracaoServico origValores = origServico.Valores;
                    nfsetipos.tcValoresDeclaracaoServico destValores = destServico.Valores;

                    destValores.ValorServicos = origValores.ValorServicos;
                    destValores.ValorDeducoesSpecified = origValores.ValorDeducoesSpecified;
                    destValores.ValorDeducoes = origValores.ValorDeducoes;
                    destValores.ValorPisSpecified = origValores.ValorPisSpecified;
                    destValores.ValorPis = origValores.ValorPis;
                    destValores.ValorCofinsSpecified = origValores.ValorCofinsSpecified;
                    destValores.ValorCofins = origValores.ValorCofins;
                    destValores.ValorInssSpecified = origValores.ValorInssSpecified;
                    destValores.ValorInss = origValores.ValorInss;
                    destValores.ValorIrSpecified = origValores.ValorIrSpecified;
                    destValores.ValorIr = origValores.ValorIr;
                    destValores.ValorCsllSpecified = origValores.ValorCsllSpecified;
                    destValores.ValorCsll = origValores.ValorCsll;
                    destValores.OutrasRetencoesSpecified = origValores.OutrasRetencoesSpecified;
                    destValores.OutrasRetencoes = origValores.OutrasRetencoes;
                    destValores.ValorIssSpecified = origValores.ValorIssSpecified;
                    destValores.ValorIss = origValores.ValorIss;
                    destValores.AliquotaSpecified = origValores.AliquotaSpecified;
                    destValores.Aliquota = origValores.Aliquota;
                    destValores.DescontoIncondicionadoSpecified = origValores.DescontoIncondicionadoSpecified;
                    destValores.DescontoIncondicionado = origValores.DescontoIncondicionado;
                    destValores.DescontoCondicionadoSpecified = origValores.DescontoCondicionadoSpecified;
                    destValores.DescontoCondicionado = origValores.DescontoCondicionado;
                }

                destServico.IssRetido = origServico.IssRetido;
                // The retention responsible keeps the source's Specified flag; the IssRetido rule
                // used when sending is not applied on this side.
                destServico.ResponsavelRetencaoSpecified = origServico.ResponsavelRetencaoSpecified;
                destServico.ResponsavelRetencao = origServico.ResponsavelRetencao;
                destServico.ItemListaServico = origServico.ItemListaServico;
                destServico.CodigoCnaeSpecified = origServico.CodigoCnaeSpecified;
                // CodigoCnae goes through Convert.ToInt32, so it is turned into an int here
                // whatever its source representation.
                destServico.CodigoCnae = Convert.ToInt32(origServico.CodigoCnae);
                destServico.CodigoTributacaoMunicipio = origServico.CodigoTributacaoMunicipio;
                destServico.Discriminacao = origServico.Discriminacao;
                destServico.CodigoMunicipio = origServico.CodigoMunicipio;
                destServico.CodigoPais = origServico.CodigoPais;
                destServico.ExigibilidadeISS = origServico.ExigibilidadeISS;
                destServico.MunicipioIncidenciaSpecified = origServico.MunicipioIncidenciaSpecified;
                destServico.MunicipioIncidencia = origServico.MunicipioIncidencia;
                destServico.NumeroProcesso = origServico.NumeroProcesso;

            }

            // Convertendo Prestador
            if (orig.Prestador != null)
            {
                dest.Prestador = new nfsetipos.tcIdentificacaoPrestador();
                dest.Prestador.CpfCnpj = new nfsetipos.tcCpfCnpj();
                dest.Prestador.CpfCnpj.ItemElementName = (orig.Prestador.CpfCnpj.ItemElementName == nfse_quasar.ItemChoiceType.Cpf) ? nfsetipos.ItemChoiceType.Cpf : nfsetipos.ItemChoiceType.Cnpj;
                dest.Prestador.CpfCnpj.Item = orig.Prestador.CpfCnpj.Item;
                dest.Prestador.InscricaoMunicipal = orig.Prestador.InscricaoMunicipal;
            }

            // Convertendo Tomador
            if (orig.Tomador != null)
            {
                // A present Tomador must carry IdentificacaoTomador with a CpfCnpj, since both are
                // read directly; address and contact are optional.
                dest.Tomador = new nfsetipos.tcDadosTomador();

                // Identificacao
                dest.Tomador.IdentificacaoTomador = new nfsetipos.tcIdentificacaoTomador();

                // CpfCnpj
                dest.Tomador.IdentificacaoTomador.CpfCnpj = new nfsetipos.tcCpfCnpj();
                // Same Cpf-or-Cnpj mapping as for the prestador, from the service enum to the
                // common one.
                dest.Tomador.IdentificacaoTomador.CpfCnpj.ItemElementName = (orig.Tomador.IdentificacaoTomador.CpfCnpj.ItemElementName == nfse_quasar.ItemChoiceType.Cpf) ? nfsetipos.ItemChoiceType.Cpf : nfsetipos.ItemChoiceType.Cnpj;
                dest.Tomador.IdentificacaoTomador.CpfCnpj.Item = orig.Tomador.IdentificacaoTomador.CpfCnpj.Item;
                dest.Tomador.IdentificacaoTomador.InscricaoMunicipal = orig.Tomador.IdentificacaoTomador.InscricaoMunicipal;

                // Razao Social
                dest.Tomador.RazaoSocial = orig.Tomador.RazaoSocial;

                // Endereco
                if (orig.Tomador.Endereco != null)
                {
                    dest.Tomador.Endereco = new nfsetipos.tcEndereco();
                    dest.Tomador.Endereco.Endereco = orig.Tomador.Endereco.Endereco;
                    dest.Tomador.Endereco.Numero = orig.Tomador.Endereco.Numero;
                    dest.Tomador.Endereco.Complemento = orig.Tomador.Endereco.Complemento;
                    dest.Tomador.Endereco.Bairro = orig.Tomador.Endereco.Bairro;
                    dest.Tomador.Endereco.CodigoMunicipioSpecified = orig.Tomador.Endereco.CodigoMunicipioSpecified;
                    dest.Tomador.Endereco.CodigoMunicipio = orig.Tomador.Endereco.CodigoMunicipio;
                    dest.Tomador.Endereco.Uf = orig.Tomador.Endereco.Uf;
                    dest.Tomador.Endereco.CodigoPaisSpecified = orig.Tomador.Endereco.CodigoPaisSpecified;
                    dest.Tomador.Endereco.CodigoPais = orig.Tomador.Endereco.CodigoPais;
                    // Cep is turned into a string with ToString, whatever its source type.
                    dest.Tomador.Endereco.Cep = orig.Tomador.Endereco.Cep.ToString();
                }

                // Telefone
                if (orig.Tomador.Contato != null)
                {
                    dest.Tomador.Contato = new nfsetipos.tcContato();
                    dest.Tomador.Contato.Email = orig.Tomador.Contato.Email;
                    dest.Tomador.Contato.Telefone = orig.Tomador.Contato.Telefone;
                }
            }

            // Intermediario and ConstrucaoCivil are always cleared in the converted declaration.
            dest.Intermediario = null;
            dest.ConstrucaoCivil = null;

            // The tax regime flag and value, and the Simples Nacional and incentive indicators,
            // are copied last, unchanged from the service's declaration.
            dest.RegimeEspecialTributacaoSpecified = orig.RegimeEspecialTributacaoSpecified;
            dest.RegimeEspecialTributacao = orig.RegimeEspecialTributacao;
            dest.OptanteSimplesNacional = orig.OptanteSimplesNacional;
            dest.IncentivoFiscal = orig.IncentivoFiscal;
        }

        #endregion Funcoes de Conversão
    }
}
