// Stand-in for the city's NotaFiscalService server, for trying the plug-in here; it keeps
// everything in memory. Usage: dotnet run --project stubs/NotaFiscalService -- PORT
using System;
using System.Threading;

namespace stubs
{
    static class Program
    {
        static int Main(string[] args)
        {
            int porta;
            if (args.Length != 1 || !int.TryParse(args[0], out porta) || porta < 1 || porta > 65535)
            {
                Console.Error.WriteLine("uso: NotaFiscalService PORTA");
                return 2;
            }
            using (Servidor servidor = new Servidor(porta))
            {
                ManualResetEvent parar = new ManualResetEvent(false);
                Console.CancelKeyPress += (origem, evento) => { evento.Cancel = true; parar.Set(); };
                Console.WriteLine("NotaFiscalService ouvindo em " + servidor.Url + " (Ctrl+C para parar)");
                parar.WaitOne();
            }
            return 0;
        }
    }
}
