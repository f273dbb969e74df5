/*
 * Wraps each ABRASF request in a SOAP 1.1 envelope and posts it over HttpWebRequest. Every public
 * operation goes through Chama with its own operation name, which sets both the body element and
 * the SOAPAction header. Url must be set, and ClientCertificates filled if needed, before any
 * call. Chama reads the body even of an HTTP error response, raises a WebException for malformed
 * XML, a SOAP fault or a missing result, and otherwise returns the unescaped text of the result
 * element.
 */
using System;
using System.IO;
using System.Net;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;

// The client of the city's NotaFiscalService web service: each operation posts the request's XML
// in a SOAP 1.1 envelope and returns the city's reply as XML text.
namespace proxy_vitoria
{
    public class NotaFiscalService
    {
        /// <summary>
        /// The same namespace qualifies the operation element and prefixes the SOAPAction.
        /// </summary>
        private const string NAMESPACE = "http://www.abrasf.org.br/nfse.xsd";
        /// <summary>
        /// Must be set before any call, since WebRequest.Create throws on a null URL.
        /// </summary>
        public string Url;
        /// <summary>
        /// Added to every request, so the TLS handshake can present them as client certificates.
        /// </summary>
        public X509CertificateCollection ClientCertificates = new X509CertificateCollection();

        public string RecepcionarLoteRps(string mensagemXML) { return Chama("RecepcionarLoteRps", mensagemXML); }
        public string RecepcionarLoteRpsSincrono(string mensagemXML) { return Chama("RecepcionarLoteRpsSincrono", mensagemXML); }
        public string ConsultarLoteRps(string mensagemXML) { return Chama("ConsultarLoteRps", mensagemXML); }
        public string ConsultarNfsePorRps(string mensagemXML) { return Chama("ConsultarNfsePorRps", mensagemXML); }
        public string ConsultarNfseFaixa(string mensagemXML) { return Chama("ConsultarNfseFaixa", mensagemXML); }
        public string CancelarNfse(string mensagemXML) { return Chama("CancelarNfse", mensagemXML); }

        /// <summary>
        /// Posts the operation and returns the text of its OPERATIONResult element. A SOAP fault or
        /// an HTTP error throws with the server's text.
        /// </summary>
        private string Chama(string operacao, string mensagemXML)
        {
            // SecurityElement.Escape makes the request XML travel as text inside mensagemXML
            // rather than as child elements. For example, a < in the request becomes &lt;.
            string soapEnvio = "<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:nfse=\"" + NAMESPACE + "\"><soapenv:Header/><soapenv:Body><nfse:" + operacao + ">" +
                "<nfse:mensagemXML>" + SecurityElement.Escape(mensagemXML) + "</nfse:mensagemXML></nfse:" + operacao + "></soapenv:Body></soapenv:Envelope>";

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(Url);
            request.Method = "POST";
            request.ContentType = "text/xml;charset=UTF-8";
            // For ConsultarLoteRps the header value is NAMESPACE followed by /ConsultarLoteRps.
            request.Headers.Add("SOAPAction", NAMESPACE + "/" + operacao);
            request.ClientCertificates.AddRange(ClientCertificates);
            byte[] envioBytes = Encoding.UTF8.GetBytes(soapEnvio);
            using (Stream stream = request.GetRequestStream())
            {
                stream.Write(envioBytes, 0, envioBytes.Length);
            }

            string soapResposta;
            bool erroHttp = false;
            try
            {
                using (WebResponse resposta = request.GetResponse())
                using (StreamReader leitor = new StreamReader(resposta.GetResponseStream()))
                    soapResposta = leitor.ReadToEnd();
            }
            catch (WebException ex) when (ex.Response != null)
            {
                using (StreamReader leitor = new StreamReader(ex.Response.GetResponseStream()))
                    soapResposta = leitor.ReadToEnd();
                erroHttp = true;
            }

            XmlDocument doc = new XmlDocument();
            try
            {
                doc.LoadXml(soapResposta);
            }
            catch (XmlException)
            {
                // A body that is not XML is reported verbatim, prefixed with the operation name.
                throw new WebException(operacao + ": " + soapResposta);
            }
            // The fault is checked first, so its faultstring is reported instead of the whole
            // body, even on an HTTP error.
            XmlNodeList falha = doc.GetElementsByTagName("faultstring");
            if (falha.Count > 0) throw new WebException(operacao + ": " + falha[0].InnerText);
            // The "*" namespace matches an OPERATIONResult element of any namespace.
            XmlNodeList resultado = doc.GetElementsByTagName(operacao + "Result", "*");
            // An HTTP error without a fault throws even when a result element is present.
            if (erroHttp || resultado.Count == 0) throw new WebException(operacao + ": " + soapResposta);
            // InnerText undoes the escaping, so the caller gets the reply as an XML string.
            return resultado[0].InnerText;
        }
    }
}
