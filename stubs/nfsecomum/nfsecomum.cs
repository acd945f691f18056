// Stand-in for the host's library nfsecomum: the plug-in interface, the host's request wrappers and the
// routines the plug-in calls (log, not-implemented reply, XML signer, schema validator).
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace nfsecomum
{
    public interface IPluginSolucao
    {
        void Versao(ref string versao);
        void RetornaURLs(ref string producao, ref string homologacao);
        void BeltaroEnviarLoteRps(BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
        void BeltaroEnviarLoteRpsSincrono(BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, int tentativas, int intervalo, ref string resposta);
        void BeltaroConsultarLoteRps(BeltaroConsultarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
        void BeltaroConsultarNfseRps(BeltaroConsultarNfseRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
        void BeltaroConsultarNfse(BeltaroConsultarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
        void BeltaroCancelarNfse(BeltaroCancelarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
    }

    public class Credenciais
    {
        public string Usuario;
        public string Senha;
    }

    public class ServicoComplemento
    {
        public string CodigoPais;
    }

    public class ComplementoServico
    {
        public ServicoComplemento Servico;
    }

    public class BeltaroEnviarLoteRpsEnvio
    {
        [XmlElement(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
        public nfsetipos.EnviarLoteRpsEnvio EnviarLoteRpsEnvio;
        public Credenciais Credenciais;
        public string Ambiente;
        public ComplementoServico[] ComplementoServicos;
    }

    public class BeltaroConsultarLoteRpsEnvio
    {
        [XmlElement(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
        public nfsetipos.ConsultarLoteRpsEnvio ConsultarLoteRpsEnvio;
        public Credenciais Credenciais;
    }

    public class BeltaroConsultarNfseRpsEnvio
    {
        [XmlElement(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
        public nfsetipos.ConsultarNfseRpsEnvio ConsultarNfseRpsEnvio;
        public Credenciais Credenciais;
    }

    public class BeltaroConsultarNfseEnvio
    {
        [XmlElement(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
        public nfsetipos.ConsultarNfseFaixaEnvio ConsultarNfseFaixaEnvio;
        public Credenciais Credenciais;
    }

    public class BeltaroCancelarNfseEnvio
    {
        [XmlElement(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
        public nfsetipos.CancelarNfseEnvio CancelarNfseEnvio;
    }

    public static class Log
    {
        private static readonly object trava = new object();

        public static void WriteLine(string texto)
        {
            lock (trava)
            {
                File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "nfse.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + texto + Environment.NewLine);
            }
        }
    }

    public static class Rotinas
    {
        public static string OperacaoNaoImplementada(string operacao)
        {
            return "<" + operacao + "Resposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno><Codigo>E999</Codigo>" +
                "<Mensagem>Operação " + operacao + " não disponibilizada por este município</Mensagem>" +
                "<Correcao>Utilize uma operação oferecida pelo município</Correcao></MensagemRetorno></ListaMensagemRetorno></" + operacao + "Resposta>";
        }
    }

    public static class AssinadorXml
    {
        // O lote e cada RPS levam o mesmo Id; a referencia e resolvida para o elemento que esta sendo assinado.
        private class SignedXmlElemento : SignedXml
        {
            private readonly XmlElement elemento;

            public SignedXmlElemento(XmlDocument doc, XmlElement elemento) : base(doc)
            {
                this.elemento = elemento;
            }

            /// <summary>
            /// Returns the element given to the constructor whatever idValue is, unlike SignedXml's
            /// own lookup, which searches the document for an element whose Id, id or ID attribute
            /// matches idValue.
            /// </summary>
            public override XmlElement GetIdElement(XmlDocument document, string idValue)
            {
                return elemento;
            }
        }

        public static void AssinaXML(X509Certificate2 certificado, string tag, string atributoId, string tagInterna, ref XmlDocument doc)
        {
            List<XmlElement> elementos = new List<XmlElement>();
            foreach (XmlElement elemento in doc.GetElementsByTagName(tag, "*"))
            {
                XmlElement assinado = elemento;
                if (tagInterna != null)
                {
                    assinado = null;
                    foreach (XmlNode filho in elemento.ChildNodes)
                    {
                        if (filho is XmlElement && filho.LocalName == tagInterna)
                        {
                            assinado = (XmlElement)filho;
                        }
                    }
                }
                if (assinado != null)
                {
                    elementos.Add(assinado);
                }
            }

            foreach (XmlElement assinado in elementos)
            {
                SignedXmlElemento signedXml = new SignedXmlElemento(doc, assinado);
                signedXml.SigningKey = certificado.GetRSAPrivateKey();

                Reference referencia = new Reference("#" + assinado.GetAttribute(atributoId));
                referencia.AddTransform(new XmlDsigEnvelopedSignatureTransform());
                referencia.AddTransform(new XmlDsigC14NTransform());
                signedXml.AddReference(referencia);

                KeyInfo keyInfo = new KeyInfo();
                keyInfo.AddClause(new KeyInfoX509Data(certificado));
                signedXml.KeyInfo = keyInfo;

                signedXml.ComputeSignature();
                assinado.ParentNode.AppendChild(doc.ImportNode(signedXml.GetXml(), true));
            }
        }
    }

    public static class ValidadorXml
    {
        public static void ValidaXML(string ns, string arquivoXsd, XmlDocument doc)
        {
            XmlSchemaSet esquemas = new XmlSchemaSet();
            esquemas.Add(ns, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, arquivoXsd));
            doc.Schemas = esquemas;

            StringBuilder erros = new StringBuilder();
            doc.Validate(delegate (object sender, ValidationEventArgs e)
            {
                if (e.Severity == XmlSeverityType.Error)
                {
                    erros.AppendLine(e.Message);
                }
            });
            if (erros.Length > 0)
            {
                throw new XmlSchemaValidationException("XML inválido para o schema " + arquivoXsd + ":" + Environment.NewLine + erros);
            }
        }
    }
}
