/*
 * Each method sends the whole request document as one string parameter and hands back the reply
 * document as a string, so building and parsing that XML is left to the caller. Every method goes
 * through the inherited SoapHttpClientProtocol.Invoke, which posts to the instance's Url and
 * throws SoapException when the service returns a fault. No constructor here sets Url, so the
 * caller assigns it before the first call.
 */
using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace proxy_quasar
{
    /// <summary>
    /// Cliente SOAP 1.1 (document/literal) do webservice do municipio: cada operacao envia o XML
    /// da requisicao como texto e devolve o XML da resposta.
    /// </summary>
    [WebServiceBinding(Name = "IssDigitalControllerServiceBinding", Namespace = IssDigitalControllerService.NAMESPACE)]
    public class IssDigitalControllerService : SoapHttpClientProtocol
    {
        public const string NAMESPACE = "http://servico.nfse.quasar/";

        /// <summary>
        /// The empty SOAPAction is sent as the header value. Wrapped style puts the parameter
        /// inside an element named after the method in NAMESPACE, while the xml and return child
        /// elements are unqualified.
        /// </summary>
        [SoapDocumentMethod("", RequestNamespace = NAMESPACE, ResponseNamespace = NAMESPACE, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("return", Form = XmlSchemaForm.Unqualified)]
        public string RecepcionarLoteRps([XmlElement(Form = XmlSchemaForm.Unqualified)] string xml)
        {
            // The name passed to Invoke must match the method carrying these attributes. Invoke
            // returns the out values as an array whose item 0 is the return element. The xml
            // argument travels as escaped text content, not as nested markup.
            return (string)Invoke("RecepcionarLoteRps", new object[] { xml })[0];
        }

        [SoapDocumentMethod("", RequestNamespace = NAMESPACE, ResponseNamespace = NAMESPACE, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("return", Form = XmlSchemaForm.Unqualified)]
        public string ConsultarLoteRps([XmlElement(Form = XmlSchemaForm.Unqualified)] string xml)
        {
            return (string)Invoke("ConsultarLoteRps", new object[] { xml })[0];
        }

        [SoapDocumentMethod("", RequestNamespace = NAMESPACE, ResponseNamespace = NAMESPACE, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("return", Form = XmlSchemaForm.Unqualified)]
        public string ConsultarNfsePorRps([XmlElement(Form = XmlSchemaForm.Unqualified)] string xml)
        {
            return (string)Invoke("ConsultarNfsePorRps", new object[] { xml })[0];
        }

        [SoapDocumentMethod("", RequestNamespace = NAMESPACE, ResponseNamespace = NAMESPACE, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("return", Form = XmlSchemaForm.Unqualified)]
        public string ConsultarNfseFaixa([XmlElement(Form = XmlSchemaForm.Unqualified)] string xml)
        {
            return (string)Invoke("ConsultarNfseFaixa", new object[] { xml })[0];
        }

        [SoapDocumentMethod("", RequestNamespace = NAMESPACE, ResponseNamespace = NAMESPACE, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("return", Form = XmlSchemaForm.Unqualified)]
        public string CancelarNfse([XmlElement(Form = XmlSchemaForm.Unqualified)] string xml)
        {
            return (string)Invoke("CancelarNfse", new object[] { xml })[0];
        }
    }
}
