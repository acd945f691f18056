// Stand-in for the host's library Funcoes: the configurator's settings, read from configurador.txt
// beside the program, one "cnpj;chave;valor" a line.
using System;
using System.IO;

namespace Funcoes
{
    public static class FunGenericas
    {
        public static string BuscaComplementosConfigurador(string cnpj, string chave)
        {
            string arquivo = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "configurador.txt");
            if (!File.Exists(arquivo)) return "";

            foreach (string linha in File.ReadAllLines(arquivo))
            {
                string[] campos = linha.Split(';');
                if (campos.Length == 3 && campos[0].Trim() == cnpj && campos[1].Trim() == chave)
                {
                    return campos[2].Trim();
                }
            }
            return "";
        }
    }
}
