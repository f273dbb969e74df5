using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Linq;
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
        public XDocument Executa(string operacao, string amostra, bool assina = true, string de = null, string para = null)
        {
            return XDocument.Parse(example.Program.Executa(operacao, Amostra(amostra, de, para), Url, assina ? Certificado : null));
        }

        /// <summary>The path of an example request, or of a copy with one text replaced.</summary>
        public static string Amostra(string nome, string de = null, string para = null)
        {
            string arquivo = Path.Combine(AppContext.BaseDirectory, nome);
            if (de == null) return arquivo;
            string copia = Path.GetTempFileName();
            File.WriteAllText(copia, File.ReadAllText(arquivo).Replace(de, para));
            return copia;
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
