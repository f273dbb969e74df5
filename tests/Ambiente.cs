using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Linq;
using System.Xml.Serialization;
using Xunit;

// Each test starts its own stand-in of the city's server, so the state of one never reaches
// another; they run one at a time because the plug-in's ini, log and stored XML are shared files.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace plugin_vitoria.Tests
{
    public sealed class Ambiente : IDisposable
    {
        public static readonly XNamespace Ns = "http://www.abrasf.org.br/nfse.xsd";
        public readonly X509Certificate2 Certificado;
        private readonly stubs.Servidor servidor;

        public string Url
        {
            get { return servidor.Url; }
        }

        public Ambiente()
        {
            TcpListener livre = new TcpListener(IPAddress.Loopback, 0);
            livre.Start();
            int porta = ((IPEndPoint)livre.LocalEndpoint).Port;
            livre.Stop();
            servidor = new stubs.Servidor(porta);
            using (RSA rsa = RSA.Create(2048))
                Certificado = new CertificateRequest("CN=Empresa Exemplo Ltda:11222333000181", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
                    .CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
        }

        /// <summary>Runs an operation the way the example does, on one of its sample requests.</summary>
        public XDocument Executa(string operacao, string amostra, bool assina = true, params string[] trocas)
        {
            return XDocument.Parse(example.Program.Executa(operacao, Amostra(amostra, trocas), Url, assina ? Certificado : null));
        }

        /// <summary>The path of an example request, or of a copy with each pair of texts replaced.</summary>
        public static string Amostra(string nome, params string[] trocas)
        {
            string arquivo = Path.Combine(AppContext.BaseDirectory, nome);
            if (trocas.Length == 0) return arquivo;
            string texto = File.ReadAllText(arquivo);
            for (int i = 0; i < trocas.Length; i += 2) texto = texto.Replace(trocas[i], trocas[i + 1]);
            string copia = Path.GetTempFileName();
            File.WriteAllText(copia, texto);
            return copia;
        }

        /// <summary>Reads a request or reply from its XML text.</summary>
        public static T Le<T>(string xml)
        {
            return (T)new XmlSerializer(typeof(T)).Deserialize(new StringReader(xml));
        }

        public static string Valor(XContainer xml, string nome)
        {
            return xml.Descendants(Ns + nome).Select(e => e.Value).FirstOrDefault();
        }

        public void Dispose()
        {
            servidor.Dispose();
        }
    }
}
