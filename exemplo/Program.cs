// Exemplo que faz a parte do programa hospedeiro: carrega a requisicao padrao do arquivo, chama o
// plugin_quasar pela interface IPluginSolucao e imprime a resposta.
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Serialization;
using nfsecomum;

namespace exemplo
{
    /// <summary>
    /// Runs one plug-in operation chosen by the first argument and prints its reply. It returns 0
    /// when an operation ran and 1 after printing the usage text.
    /// </summary>
    public static class Program
    {
        private const string USO = "uso: mono exemplo.exe OPERACAO [arquivo.xml URL [certificado.pfx senha]]\r\n" +
            "OPERACAO: Versao, URLs, EnviarLoteRps, EnviarLoteRpsSincrono, ConsultarLoteRps, ConsultarNfseRps, ConsultarNfse ou CancelarNfse";

        /// <summary>
        /// Reads the whole file into a new T with XmlSerializer. If the root element does not match
        /// what T maps to, Deserialize throws InvalidOperationException, and the using block still
        /// closes the file.
        /// </summary>
        private static T Carrega<T>(string arquivo)
        {
            using (StreamReader leitor = new StreamReader(arquivo))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(leitor);
            }
        }

        public static int Main(string[] args)
        {
            IPluginSolucao plugin = new plugins.plugin_quasar();
            // The plug-in fills this through ref; if it stays null, the final WriteLine prints an
            // empty line.
            string resposta = null;

            // Versao and URLs need no file, URL or certificate, so they are answered before the
            // argument-count check. Given extra arguments, they reach the switch instead and get
            // the usage text.
            if (args.Length == 1 && args[0] == "Versao")
            {
                plugin.Versao(ref resposta);
                Console.WriteLine("versao: " + resposta);
                return 0;
            }
            if (args.Length == 1 && args[0] == "URLs")
            {
                string producao = null, homologacao = null;
                plugin.RetornaURLs(ref producao, ref homologacao);
                Console.WriteLine("producao: " + producao);
                Console.WriteLine("homologacao: " + homologacao);
                return 0;
            }
            // Every other operation needs the file and URL (3 arguments), or those plus a PFX path
            // and its password (5). A count of 2 or 4 is rejected here.
            if (args.Length != 3 && args.Length != 5)
            {
                Console.WriteLine(USO);
                return 1;
            }

            string arquivo = args[1], url = args[2];
            // The PFX is opened before the operation name is checked, so a wrong password throws
            // even for an unknown operation. With 3 arguments the plug-in gets a null certificate.
            X509Certificate2 certificado = (args.Length == 5) ? new X509Certificate2(args[3], args[4]) : null;
            switch (args[0])
            {
                case "EnviarLoteRps":
                    plugin.BeltaroEnviarLoteRps(Carrega<BeltaroEnviarLoteRpsEnvio>(arquivo), url, certificado, ref resposta);
                    break;
                case "EnviarLoteRpsSincrono":
                    // The two fixed numbers go to the interface's tentativas (3) and intervalo (5)
                    // parameters.
                    plugin.BeltaroEnviarLoteRpsSincrono(Carrega<BeltaroEnviarLoteRpsEnvio>(arquivo), url, certificado, 3, 5, ref resposta);
                    break;
                case "ConsultarLoteRps":
                    plugin.BeltaroConsultarLoteRps(Carrega<BeltaroConsultarLoteRpsEnvio>(arquivo), url, certificado, ref resposta);
                    break;
                case "ConsultarNfseRps":
                    plugin.BeltaroConsultarNfseRps(Carrega<BeltaroConsultarNfseRpsEnvio>(arquivo), url, certificado, ref resposta);
                    break;
                case "ConsultarNfse":
                    plugin.BeltaroConsultarNfse(Carrega<BeltaroConsultarNfseEnvio>(arquivo), url, certificado, ref resposta);
                    break;
                case "CancelarNfse":
                    plugin.BeltaroCancelarNfse(Carrega<BeltaroCancelarNfseEnvio>(arquivo), url, certificado, ref resposta);
                    break;
                default:
                    Console.WriteLine(USO);
                    return 1;
            }
            Console.WriteLine(resposta);
            return 0;
        }
    }
}
