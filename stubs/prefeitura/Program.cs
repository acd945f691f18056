// Stand-in for the city's NFS-e web service: starts the server on the loopback prefix given on the command line.
using System;
using System.Threading;

namespace prefeitura
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            string prefixo = args.Length > 0 ? args[0] : "http://127.0.0.1:8085/";
            Servidor servidor = new Servidor(prefixo);
            servidor.Inicia();
            Console.WriteLine("Webservice do município (substituto) ouvindo em " + prefixo);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
