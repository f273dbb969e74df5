/*
 * Takes one request from the command line, runs it through plugins.plugin_vitoria and prints the
 * reply. Main reads the arguments into an operation, a file, a URL and an optional certificate,
 * and turns any exception into exit code 1. Executa picks the IPluginSolucao method by operation
 * name. For every operation except versao and urls, Le first deserializes the file into the
 * matching nfsetipos Beltaro type.
 */
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Serialization;
using nfsecomum;
using nfsetipos;

// Does the host program's part and no more: creates the plug-in, calls it through
// nfsecomum.IPluginSolucao with the request read from a file, and prints what comes back.
// dotnet run --project example -- OPERATION [FILE URL [CERTIFICATE.pfx PASSWORD]]
namespace example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            // With no arguments the usage goes to standard error, and the exit code is 1, the same
            // as for a failure.
            if (args.Length == 0)
            {
                Console.Error.WriteLine("uso: OPERACAO [ARQUIVO URL [CERTIFICADO.pfx SENHA]]; OPERACAO: versao, urls, enviar, enviar-sincrono, consultar-lote, consultar-rps, consultar-nfse, cancelar");
                return 1;
            }
            try
            {
                // A certificate is loaded only when there are at least four arguments, and a
                // missing fifth argument gives a null password.
                X509Certificate2 certificado = args.Length > 3 ? X509CertificateLoader.LoadPkcs12FromFile(args[3], args.Length > 4 ? args[4] : null) : null;
                // A missing FILE or URL is passed as null. Versao and urls never read them, but
                // every other operation hands the null path to Le, whose StreamReader then throws.
                Console.WriteLine(Executa(args[0], args.Length > 1 ? args[1] : null, args.Length > 2 ? args[2] : null, certificado));
                return 0;
            }
            catch (Exception ex)
            {
                // Prints every message down the InnerException chain, outermost first, so a
                // wrapped deserialization error also shows the parse error inside it.
                for (Exception e = ex; e != null; e = e.InnerException) Console.Error.WriteLine(e.Message);
                return 1;
            }
        }

        /// <summary>
        /// Runs one operation of the plug-in as the host does and returns its reply. With no
        /// certificate nothing is signed.
        /// </summary>
        public static string Executa(string operacao, string arquivo, string url, X509Certificate2 certificado)
        {
            // A new plug-in is created on every call, so nothing carries over between operations.
            // The plug-in fills resposta and homologacao through their ref parameters.
            IPluginSolucao plugin = new plugins.plugin_vitoria();
            string resposta = null;
            string homologacao = null;
            switch (operacao)
            {
                case "versao":
                    plugin.Versao(ref resposta);
                    break;
                case "urls":
                    plugin.RetornaURLs(ref resposta, ref homologacao);
                    // Puts the two URLs the plug-in returns on two lines, with production first.
                    resposta = "producao: " + resposta + Environment.NewLine + "homologacao: " + homologacao;
                    break;
                case "enviar":
                    plugin.BeltaroEnviarLoteRps(Le<BeltaroEnviarLoteRpsEnvio>(arquivo), url, certificado, ref resposta);
                    break;
                case "enviar-sincrono":
                    plugin.BeltaroEnviarLoteRpsSincrono(Le<BeltaroEnviarLoteRpsEnvio>(arquivo), url, certificado, 1, 0, ref resposta);
                    break;
                case "consultar-lote":
                    plugin.BeltaroConsultarLoteRps(Le<BeltaroConsultarLoteRpsEnvio>(arquivo), url, certificado, ref resposta);
                    break;
                case "consultar-rps":
                    plugin.BeltaroConsultarNfseRps(Le<BeltaroConsultarNfseRpsEnvio>(arquivo), url, certificado, ref resposta);
                    break;
                case "consultar-nfse":
                    plugin.BeltaroConsultarNfse(Le<BeltaroConsultarNfseEnvio>(arquivo), url, certificado, ref resposta);
                    break;
                case "cancelar":
                    plugin.BeltaroCancelarNfse(Le<BeltaroCancelarNfseEnvio>(arquivo), url, certificado, ref resposta);
                    break;
                default:
                    // Main catches this and exits with code 1.
                    throw new ArgumentException("Operação desconhecida: " + operacao);
            }
            return resposta;
        }

        /// <summary>
        /// The file's root element must match T's XmlRoot, which for the Beltaro types is the class
        /// name in the ABRASF namespace. Otherwise Deserialize throws InvalidOperationException.
        /// The reader is disposed even when that happens.
        /// </summary>
        private static T Le<T>(string arquivo)
        {
            using (StreamReader leitor = new StreamReader(arquivo))
                return (T)new XmlSerializer(typeof(T)).Deserialize(leitor);
        }
    }
}
