// Stand-in for the city's NotaFiscalService server, for trying the plug-in here; it keeps
// everything in memory. This part is HTTP and SOAP 1.1: it serves
// http://localhost:PORT/NotaFiscalService.asmx, one request at a time, and hands each
// mensagemXML to Prefeitura.
using System;
using System.IO;
using System.Net;
using System.Security;
using System.Text;
using System.Threading;
using System.Xml;

namespace stubs
{
    public class Servidor : IDisposable
    {
        private const string SOAP = "http://schemas.xmlsoap.org/soap/envelope/";
        private readonly HttpListener ouvinte = new HttpListener();
        private readonly Prefeitura prefeitura = new Prefeitura(Path.Combine(AppContext.BaseDirectory, "prestadores.xml"));
        private readonly Thread linha;

        /// <summary>Listens on http://localhost:porta/ at once, until Dispose.</summary>
        public Servidor(int porta)
        {
            Url = "http://localhost:" + porta + "/NotaFiscalService.asmx";
            ouvinte.Prefixes.Add("http://localhost:" + porta + "/");
            ouvinte.Start();
            linha = new Thread(Serve) { IsBackground = true, Name = "NotaFiscalService" };
            linha.Start();
        }

        /// <summary>http://localhost:PORT/NotaFiscalService.asmx</summary>
        public string Url { get; private set; }

        public void Dispose()
        {
            lock (ouvinte)
            {
                if (!ouvinte.IsListening) return;
                ouvinte.Close();
            }
            linha.Join();
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext contexto;
                try { contexto = ouvinte.GetContext(); }
                catch (Exception) { return; } // parado
                try
                {
                    int status = 200;
                    string corpo;
                    try { corpo = Processa(contexto.Request); }
                    catch (Falha falha) { status = 500; corpo = Fault("soap:Client", falha.Message); }
                    catch (Exception erro) { status = 500; corpo = Fault("soap:Server", "Erro interno: " + erro.Message); }
                    byte[] bytes = new UTF8Encoding(false).GetBytes(corpo);
                    contexto.Response.StatusCode = status;
                    contexto.Response.ContentType = "text/xml; charset=utf-8";
                    contexto.Response.ContentLength64 = bytes.Length;
                    contexto.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    contexto.Response.Close();
                }
                catch (Exception) { contexto.Response.Abort(); } // o cliente desistiu
            }
        }

        private string Processa(HttpListenerRequest pedido)
        {
            if (!pedido.Url.AbsolutePath.Equals("/NotaFiscalService.asmx", StringComparison.OrdinalIgnoreCase))
                throw new Falha("Caminho desconhecido: " + pedido.Url.AbsolutePath);
            XmlDocument envelope = new XmlDocument();
            using (StreamReader leitor = new StreamReader(pedido.InputStream, pedido.ContentEncoding ?? Encoding.UTF8))
            {
                try { envelope.LoadXml(leitor.ReadToEnd()); }
                catch (XmlException erro) { throw new Falha("Envelope SOAP malformado: " + erro.Message); }
            }
            XmlElement raiz = envelope.DocumentElement;
            XmlElement body = raiz.LocalName == "Envelope" && raiz.NamespaceURI == SOAP ? Primeiro(raiz, "Body") : null;
            XmlElement operacao = body != null && body.NamespaceURI == SOAP ? Primeiro(body, null) : null;
            if (operacao == null) throw new Falha("Envelope SOAP malformado: falta soap:Envelope/soap:Body com a operação");
            string nome = operacao.LocalName;
            if (!Prefeitura.Conhece(nome)) throw new Falha("Operação desconhecida: " + nome);
            XmlElement mensagem = Primeiro(operacao, "mensagemXML");
            if (mensagem == null) throw new Falha("mensagemXML ausente em " + nome);

            XmlDocument envio = new XmlDocument { PreserveWhitespace = true };
            try { envio.LoadXml(mensagem.InnerText); }
            catch (XmlException erro) { throw new Falha("mensagemXML não é um XML válido: " + erro.Message); }
            return Envelope("<" + nome + "Response xmlns=\"" + Prefeitura.NS + "\"><" + nome + "Result>" + SecurityElement.Escape(prefeitura.Executa(nome, envio))
                + "</" + nome + "Result></" + nome + "Response>");
        }

        private static XmlElement Primeiro(XmlElement pai, string nome)
        {
            foreach (XmlNode no in pai.ChildNodes)
                if (no is XmlElement && (nome == null || no.LocalName == nome)) return (XmlElement)no;
            return null;
        }

        private static string Fault(string codigo, string mensagem)
        {
            return Envelope("<soap:Fault><faultcode>" + codigo + "</faultcode><faultstring>" + SecurityElement.Escape(mensagem) + "</faultstring></soap:Fault>");
        }

        private static string Envelope(string conteudo)
        {
            return "<soap:Envelope xmlns:soap=\"" + SOAP + "\"><soap:Body>" + conteudo + "</soap:Body></soap:Envelope>";
        }

        /// <summary>Answered with a SOAP Fault, faultcode soap:Client.</summary>
        private class Falha : Exception
        {
            public Falha(string mensagem) : base(mensagem) { }
        }
    }
}
