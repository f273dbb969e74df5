using System;
using System.Collections.Generic;
using System.IO;

// The framework's general helpers used by the plug-in: the log and the parameters of the ini file.
namespace Funcoes
{
    /// <summary>
    /// Appends lines, with date and time, to plugin_vitoria.log in the program's folder.
    /// </summary>
    public static class Log
    {
        public static readonly string Arquivo = Path.Combine(AppContext.BaseDirectory, "plugin_vitoria.log");
        private static readonly object trava = new object();

        public static void WriteLine(string linha)
        {
            lock (trava)
            {
                File.AppendAllText(Arquivo, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + linha + Environment.NewLine);
            }
        }
    }

    public static class FunGenericas
    {
        /// <summary>
        /// The ini file, nfse.ini in the program's folder: one section per provider, named by its
        /// CNPJ.
        /// </summary>
        public static readonly string ArquivoIni = Path.Combine(AppContext.BaseDirectory, "nfse.ini");
        private static readonly object trava = new object();

        /// <summary>
        /// Reads NumeroNotaPrefeitura from the provider's section: true when it is S. When it is
        /// missing, it is written as N and the answer is false.
        /// </summary>
        public static bool CarregaParamNumeroNotaPrefeitura(string cnpj)
        {
            lock (trava)
            {
                List<string> linhas = File.Exists(ArquivoIni) ? new List<string>(File.ReadAllLines(ArquivoIni)) : new List<string>();
                int linha = linhas.FindIndex(l => l.Trim() == "[" + cnpj + "]");
                if (linha < 0)
                {
                    linhas.Add("[" + cnpj + "]");
                    linha = linhas.Count - 1;
                }
                for (linha++; linha < linhas.Count && !linhas[linha].Trim().StartsWith("["); linha++)
                {
                    string[] partes = linhas[linha].Split('=', 2);
                    if (partes.Length == 2 && partes[0].Trim() == "NumeroNotaPrefeitura")
                        return partes[1].Trim().ToUpperInvariant() == "S";
                }
                linhas.Insert(linha, "NumeroNotaPrefeitura=N");
                File.WriteAllLines(ArquivoIni, linhas);
                return false;
            }
        }
    }
}
