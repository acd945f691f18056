// Stand-in for the city's NFS-e web service: SOAP 1.1 document/literal over HttpListener on a loopback
// prefix, with providers from prestadores.txt and lots, protocols and NFS-e kept in memory.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security;
using System.Text;
using System.Threading;
using System.Xml;

namespace prefeitura
{
    public class Servidor : IDisposable
    {
        private const string NAMESPACE = "http://servico.nfse.quasar/";
        private const string RAIZ = " xmlns:ns2=\"http://www.w3.org/2000/09/xmldsig#\" xmlns:ns3=\"http://www.abrasf.org.br/nfse.xsd\">";
        private const string DATA_HORA = "yyyy-MM-ddTHH:mm:ss";
        private const string NAO_AUTORIZADO = "Prestador não autorizado: frase secreta ou senha inválida";
        private const string CORRECAO_NAO_AUTORIZADO = "Informe a frase secreta e a senha cadastradas no município";

        private class Prestador
        {
            public string[] Campos;
            public string Cnpj { get { return Campos[0]; } }
        }

        private class Nfse
        {
            public long Numero;
            public string CodigoVerificacao;
            public DateTime DataEmissao;
            public string RpsNumero, RpsSerie, RpsTipo, Protocolo;
            public Prestador Prestador;
            public bool Cancelada;
        }

        private readonly HttpListener listener = new HttpListener();
        private readonly Dictionary<string, Prestador> prestadores = new Dictionary<string, Prestador>();
        private readonly List<Nfse> notas = new List<Nfse>();
        private readonly object trava = new object();
        private long sequenciaNfse, sequenciaProtocolo;

        public Servidor(string prefixo)
        {
            foreach (string linha in File.ReadAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "prestadores.txt")))
            {
                string[] campos = linha.Split(';');
                if (!linha.StartsWith("#") && campos.Length == 11)
                {
                    prestadores[campos[0]] = new Prestador { Campos = campos };
                }
            }
            listener.Prefixes.Add(prefixo);
        }

        public void Inicia()
        {
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    try
                    {
                        HttpListenerContext contexto = listener.GetContext();
                        ThreadPool.QueueUserWorkItem(_ => Atende(contexto));
                    }
                    catch (Exception)
                    {
                        return;
                    }
                }
            }) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            listener.Close();
        }

        private void Atende(HttpListenerContext contexto)
        {
            string corpo;
            try
            {
                XmlDocument envelope = new XmlDocument();
                envelope.Load(contexto.Request.InputStream);
                XmlElement operacao = (XmlElement)envelope.GetElementsByTagName("Body", "http://schemas.xmlsoap.org/soap/envelope/")[0].FirstChild;
                XmlDocument requisicao = new XmlDocument();
                requisicao.LoadXml(operacao.FirstChild.InnerText);

                string resposta;
                lock (trava)
                {
                    resposta = Executa(operacao.LocalName, requisicao.DocumentElement);
                }
                corpo = "<ns:" + operacao.LocalName + "Response xmlns:ns=\"" + NAMESPACE + "\"><return>" + SecurityElement.Escape(resposta) + "</return></ns:" + operacao.LocalName + "Response>";
                contexto.Response.StatusCode = 200;
            }
            catch (Exception e)
            {
                corpo = "<soap:Fault><faultcode>soap:Server</faultcode><faultstring>" + SecurityElement.Escape(e.Message) + "</faultstring></soap:Fault>";
                contexto.Response.StatusCode = 500;
            }

            byte[] bytes = Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body>" + corpo + "</soap:Body></soap:Envelope>");
            contexto.Response.ContentType = "text/xml; charset=utf-8";
            contexto.Response.OutputStream.Write(bytes, 0, bytes.Length);
            contexto.Response.Close();
        }

        private string Executa(string operacao, XmlElement requisicao)
        {
            switch (operacao)
            {
                case "RecepcionarLoteRps": return RecepcionarLoteRps(requisicao);
                case "ConsultarLoteRps": return ConsultarLoteRps(requisicao);
                case "ConsultarNfsePorRps": return ConsultarNfsePorRps(requisicao);
                case "ConsultarNfseFaixa": return ConsultarNfseFaixa(requisicao);
                case "CancelarNfse": return CancelarNfse(requisicao);
            }
            throw new InvalidOperationException("Operação desconhecida: " + operacao);
        }

        private static string Valor(XmlElement no, string nome)
        {
            XmlNodeList lista = no.GetElementsByTagName(nome, "*");
            return lista.Count > 0 ? lista[0].InnerText : null;
        }

        private static string Texto(string nome, object valor)
        {
            return "<" + nome + ">" + SecurityElement.Escape(Convert.ToString(valor)) + "</" + nome + ">";
        }

        private static string Erro(string raiz, string codigo, string mensagem, string correcao)
        {
            return "<" + raiz + RAIZ + "<ListaMensagemRetorno><MensagemRetorno>" + Texto("Codigo", codigo) + Texto("Mensagem", mensagem) +
                (correcao != null ? Texto("Correcao", correcao) : "") + "</MensagemRetorno></ListaMensagemRetorno></" + raiz + ">";
        }

        // Prestador do elemento, identificado por CpfCnpj, com a frase secreta e a senha cadastradas.
        private Prestador Autentica(XmlElement no)
        {
            Prestador prestador;
            XmlElement prestadorXml = (XmlElement)no.GetElementsByTagName("Prestador", "*")[0];
            string cnpj = Valor(prestadorXml, "Cnpj") ?? Valor(prestadorXml, "Cpf") ?? "";
            if (prestadores.TryGetValue(cnpj, out prestador) && prestador.Campos[2] == Valor(prestadorXml, "FraseSecreta") && prestador.Campos[3] == Valor(prestadorXml, "Senha"))
            {
                return prestador;
            }
            return null;
        }

        private static long Numero(string texto)
        {
            long numero;
            return long.TryParse(texto, out numero) ? numero : -1;
        }

        private string RecepcionarLoteRps(XmlElement requisicao)
        {
            const string raiz = "EnviarLoteRpsResposta";
            XmlNodeList declaracoes = requisicao.GetElementsByTagName("InfDeclaracaoPrestacaoServico", "*");
            if (declaracoes.Count == 0)
            {
                return Erro(raiz, "E10", "Lote sem RPS", "Informe ao menos um RPS no lote");
            }

            List<Nfse> novas = new List<Nfse>();
            string protocolo = (sequenciaProtocolo + 1).ToString();
            foreach (XmlElement declaracao in declaracoes)
            {
                Prestador prestador = Autentica(declaracao);
                if (prestador == null)
                {
                    return Erro(raiz, "E157", NAO_AUTORIZADO, CORRECAO_NAO_AUTORIZADO);
                }
                XmlElement identificacao = (XmlElement)declaracao.GetElementsByTagName("IdentificacaoRps", "*")[0];
                novas.Add(new Nfse
                {
                    CodigoVerificacao = Guid.NewGuid().ToString("N").Substring(0, 8).ToUpper(),
                    DataEmissao = DateTime.Now,
                    RpsNumero = Valor(identificacao, "Numero"),
                    RpsSerie = Valor(identificacao, "Serie"),
                    RpsTipo = Valor(identificacao, "Tipo"),
                    Protocolo = protocolo,
                    Prestador = prestador,
                });
            }

            sequenciaProtocolo++;
            foreach (Nfse nota in novas)
            {
                nota.Numero = ++sequenciaNfse;
                notas.Add(nota);
            }
            return "<" + raiz + RAIZ + Texto("NumeroLote", Valor(requisicao, "NumeroLote")) + Texto("DataRecebimento", DateTime.Now.ToString(DATA_HORA)) +
                Texto("Protocolo", protocolo) + "<ListaMensagemRetorno></ListaMensagemRetorno></" + raiz + ">";
        }

        private string ConsultarLoteRps(XmlElement requisicao)
        {
            const string raiz = "ConsultarLoteRpsResposta";
            Prestador prestador = Autentica(requisicao);
            if (prestador == null)
            {
                return Erro(raiz, "E157", NAO_AUTORIZADO, CORRECAO_NAO_AUTORIZADO);
            }

            string protocolo = Valor(requisicao, "Protocolo");
            StringBuilder lista = new StringBuilder();
            foreach (Nfse nota in notas.FindAll(n => n.Protocolo == protocolo && n.Prestador == prestador))
            {
                string[] p = prestador.Campos;
                lista.Append("<CompNfse><Nfse versao=\"2.00\"><InfNfse Id=\"nfse" + nota.Numero + "\">" + Texto("Numero", nota.Numero) + Texto("CodigoVerificacao", nota.CodigoVerificacao) +
                    Texto("DataEmissao", nota.DataEmissao.ToString(DATA_HORA)) +
                    "<PrestadorServico><IdentificacaoPrestador><CpfCnpj>" + Texto("Cnpj", p[0]) + "</CpfCnpj>" + Texto("InscricaoMunicipal", p[1]) + "</IdentificacaoPrestador>" +
                    Texto("RazaoSocial", p[4]) + "<Endereco>" + Texto("Endereco", p[5]) + Texto("Numero", p[6]) + Texto("Bairro", p[7]) + Texto("CodigoMunicipio", p[8]) +
                    Texto("Uf", p[9]) + Texto("Cep", p[10]) + "</Endereco></PrestadorServico>" +
                    "<DeclaracaoPrestacaoServico><InfDeclaracaoPrestacaoServico><Rps><IdentificacaoRps>" + Texto("Numero", nota.RpsNumero) + Texto("Serie", nota.RpsSerie) +
                    Texto("Tipo", nota.RpsTipo) + "</IdentificacaoRps>" + Texto("DataEmissao", nota.DataEmissao.ToString("yyyy-MM-dd")) +
                    "<Status>1</Status></Rps></InfDeclaracaoPrestacaoServico></DeclaracaoPrestacaoServico></InfNfse></Nfse></CompNfse>");
            }
            if (lista.Length == 0)
            {
                return Erro(raiz, "E92", "Protocolo " + protocolo + " não encontrado para o prestador", "Informe o protocolo recebido no envio do lote");
            }
            return "<" + raiz + RAIZ + "<Situacao>4</Situacao><ListaNfse>" + lista + "</ListaNfse></" + raiz + ">";
        }

        private static string NfseResumida(Nfse nota, bool comRps)
        {
            return "<CompNfse><Nfse><InfNfse>" + Texto("Numero", nota.Numero) + Texto("CodigoControle", nota.CodigoVerificacao) +
                Texto("DataEmissao", nota.DataEmissao.ToString(DATA_HORA)) +
                (comRps ? "<IdentificacaoRps>" + Texto("Numero", nota.RpsNumero) + Texto("Serie", nota.RpsSerie) + Texto("Tipo", nota.RpsTipo) + "</IdentificacaoRps>" : "") +
                "</InfNfse></Nfse></CompNfse>";
        }

        private string ConsultarNfsePorRps(XmlElement requisicao)
        {
            const string raiz = "ConsultarNfseRpsResposta";
            Prestador prestador = Autentica(requisicao);
            if (prestador == null)
            {
                return Erro(raiz, "E157", NAO_AUTORIZADO, null);
            }

            long rps = Numero(Valor((XmlElement)requisicao.GetElementsByTagName("IdentificacaoRps", "*")[0], "Numero"));
            Nfse nota = notas.FindLast(n => n.Prestador == prestador && Numero(n.RpsNumero) == rps);
            if (nota == null)
            {
                return Erro(raiz, "E92", "RPS " + rps + " não encontrado para o prestador", null);
            }
            return "<" + raiz + RAIZ + NfseResumida(nota, true) + "</" + raiz + ">";
        }

        private string ConsultarNfseFaixa(XmlElement requisicao)
        {
            const string raiz = "ConsultarNfseFaixaResposta";
            Prestador prestador = Autentica(requisicao);
            if (prestador == null)
            {
                return Erro(raiz, "E157", NAO_AUTORIZADO, CORRECAO_NAO_AUTORIZADO);
            }

            long inicial = Numero(Valor(requisicao, "NumeroNfseInicial")), final = Numero(Valor(requisicao, "NumeroNfseFinal"));
            StringBuilder lista = new StringBuilder();
            foreach (Nfse nota in notas.FindAll(n => n.Prestador == prestador && n.Numero >= inicial && n.Numero <= final))
            {
                lista.Append(NfseResumida(nota, false));
            }
            if (lista.Length == 0)
            {
                return Erro(raiz, "E92", "Nenhuma NFS-e na faixa de " + inicial + " a " + final, "Informe uma faixa de NFS-e emitidas pelo prestador");
            }
            return "<" + raiz + RAIZ + "<ListaNfse>" + lista + "</ListaNfse></" + raiz + ">";
        }

        private string CancelarNfse(XmlElement requisicao)
        {
            const string raiz = "CancelarNfseResposta";
            long numero = Numero(Valor(requisicao, "Numero"));
            string cnpj = Valor(requisicao, "Cnpj") ?? Valor(requisicao, "Cpf");
            Nfse nota = notas.Find(n => n.Numero == numero && n.Prestador.Cnpj == cnpj);
            if (nota == null)
            {
                return Erro(raiz, "E79", "NFS-e " + numero + " não encontrada para o prestador", "Informe o número de uma NFS-e emitida pelo prestador");
            }
            if (nota.Cancelada)
            {
                return Erro(raiz, "E80", "NFS-e " + numero + " já está cancelada", "Não é preciso cancelar a NFS-e novamente");
            }

            nota.Cancelada = true;
            return "<" + raiz + RAIZ + "<RetCancelamento><NfseCancelamento><Confirmacao><Pedido><InfPedidoCancelamento><IdentificacaoNfse>" + Texto("Numero", nota.Numero) +
                "<CpfCnpj>" + Texto("Cnpj", cnpj) + "</CpfCnpj>" + Texto("InscricaoMunicipal", nota.Prestador.Campos[1]) + Texto("CodigoMunicipio", nota.Prestador.Campos[8]) +
                "</IdentificacaoNfse>" + Texto("CodigoCancelamento", Valor(requisicao, "CodigoCancelamento")) + "</InfPedidoCancelamento></Pedido>" +
                Texto("DataHora", DateTime.Now.ToString(DATA_HORA)) + "</Confirmacao></NfseCancelamento></RetCancelamento></" + raiz + ">";
        }
    }
}
