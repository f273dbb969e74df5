/*
 * Adapts the program's common NFS-e request and reply types to one city's web service, and
 * converts that service's replies back. Each public Beltaro operation does the same steps in
 * order. It converts the common request into the city's types with a Converte method, serializes
 * it to XML and signs it where the operation needs a signature. It then validates it against
 * nfse_vitoria.xsd and sends it through the NotaFiscalService proxy. The query replies are cleaned
 * as text, deserialized into the city types, converted back into the common types and serialized
 * into the ref resposta string; the lot submission and the cancellation may instead build the
 * reply XML by hand. Queries and cancellation share gsXmlPrefeitura and gsNumeroNota, and the
 * stored city XML is passed to GravaXmlPrefeitura only after an invoice number has been recorded.
 */
using System;
using System.Text;
using System.IO;
using System.Xml.Serialization;
using System.Xml;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Net;
using System.Net.Security;
using Funcoes;
using proxy_vitoria;
using nfse_vitoria;
using nfsetipos;
using nfsecomum;

namespace plugins
{
    /// <summary>
    /// Implements nfsecomum.IPluginSolucao for one city service. The fields protocolo,
    /// gsXmlPrefeitura and gsNumeroNota belong to the instance, so all operations on one instance
    /// share them, and each query overwrites the values the previous call left.
    /// </summary>
    public class plugin_vitoria : nfsecomum.IPluginSolucao
    {
        /// <summary>
        /// Plugin version reported to the host through Versao.
        /// </summary>
        private const string VERSAONOVA = "7";
        /// <summary>
        /// Label written to the log at the start of each operation, so a log shows which plugin
        /// build handled the call.
        /// </summary>
        private const string VERSAO = "v7 17/11/2020";
        /// <summary>
        /// ABRASF schema namespace. It is the target namespace for request validation, the nfse
        /// prefix in the hand-built SOAP envelope of Transmite, and the prefix of the SOAPAction
        /// value there.
        /// </summary>
        private const string NAMESPACE = "http://www.abrasf.org.br/nfse.xsd";
        /// <summary>
        /// Header element in the same namespace, assembled at compile time by concatenating
        /// NAMESPACE into the constant text.
        /// </summary>
        private const string CABECALHO = "<cabecalho xmlns=\"" + NAMESPACE + "\" versao=\"1.00\"><versaoDados>1.00</versaoDados></cabecalho>";
        /// <summary>
        /// Protocol number from the last lot submission reply, set only by
        /// ConverteEnviarLoteRpsResposta when that reply carries a Protocolo item.
        /// </summary>
        private string protocolo;

        /////////////////////////////////
        //GERA XML PREFEITURA//
        ///////////////////////////////
        string gsXmlPrefeitura = "";
        /// <summary>
        /// Set by ConverteNfse and BeltaroCancelarNfse, and cleared by the queries before they
        /// convert the reply. While it is empty, the city XML is not stored.
        /// </summary>
        string gsNumeroNota = "";

        /// <summary>
        /// Writes VERSAONOVA into the ref argument, replacing whatever value the caller passed in.
        /// </summary>
        public void Versao(ref string versao)
        {
            versao = VERSAONOVA;
        }

        /// <summary>
        /// Fills both ref arguments with the fixed production and homologation endpoint addresses
        /// of the city service.
        /// </summary>
        public void RetornaURLs(ref string producao, ref string homologacao)
        {
            producao = "https://wsnfse.vitoria.es.gov.br/Producao/NotaFiscalService.asmx";
            homologacao = "https://wsnfse.vitoria.es.gov.br/Homologacao/NotaFiscalService.asmx";
        }

        /// <summary>
        /// Normalizes an invoice or RPS number to plain int text for the city requests. Null and
        /// the empty string both give "0". A value longer than 11 characters after trimming loses
        /// its first four characters and the rest is parsed as long, which drops leading zeros.
        /// Example: "1234000000000056" has 16 characters, Substring(4) gives "000000000056", which
        /// parses to 56, and the method returns "56".
        /// </summary>
        public string retornaNumeroNfse(string numeroNfse)
        {
            int numeroInt = 0;
            if (numeroNfse == null) return "0";
            // The cut is applied to the untrimmed string, so leading spaces count among the four
            // removed characters. Values of 11 characters or fewer skip this step and go straight
            // to int.Parse.
            if (numeroNfse.Trim().Length > 11) numeroNfse = long.Parse(numeroNfse.Substring(4)).ToString();
			// int.Parse throws for text that is not an integer or lies outside the int range.
			// Example: "99999999999" has 11 characters, is not cut, and overflows int. A string of
			// only spaces also reaches this call, because it is not equal to "".
			if (numeroNfse != null && numeroNfse != "") numeroInt = int.Parse(numeroNfse);
            return numeroInt.ToString();
        }

        /// <summary>
        /// Callback for the server certificate. It logs the certificate name and returns true only
        /// when SslPolicyErrors is None, so a name mismatch or chain error makes the HTTPS request
        /// fail.
        /// </summary>
        private static bool ValidaCertificado(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            // GetName gives the certificate's subject name, so the log records which server
            // certificate was checked.
            Log.WriteLine("Validando certificado: " + certificate.GetName());
            return sslPolicyErrors == SslPolicyErrors.None;
        }

        /// <summary>
        /// Posts a SOAP envelope built by hand with HttpWebRequest and returns the raw response
        /// body as a string. The XML body travels inside a CDATA section of nfse:mensagemXML under
        /// nfse:RecepcionarLoteRps.
        /// </summary>
        private string Transmite(string url, string soapAction, string operacao, X509Certificate2 certificado, string corpoXmlEnvio)
        {
            // Angle brackets in the body are replaced with entity text before it goes into the
            // CDATA section, so the body is carried as escaped text and not as child elements of
            // the envelope.
            corpoXmlEnvio = corpoXmlEnvio.Replace("<", "&lt;").Replace(">", "&gt");
            string soapEnvio = "<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:nfse=\"" + NAMESPACE + "\"><soapenv:Header/><soapenv:Body><nfse:RecepcionarLoteRps>" +
                "<nfse:mensagemXML><![CDATA[" + corpoXmlEnvio + "]]></nfse:mensagemXML>" +
                "</nfse:RecepcionarLoteRps></soapenv:Body></soapenv:Envelope>";
            // The soapAction argument is overwritten here, so the header always names
            // RecepcionarLoteRps in NAMESPACE, whatever the caller passed.
            soapAction = NAMESPACE + "/RecepcionarLoteRps";
            Log.WriteLine("SOAP Enviado\r\n" + soapEnvio);
            Log.WriteLine("URL DO SOAP: " + url);

            // WebRequest.Create chooses the handler from the URL scheme; the cast to
            // HttpWebRequest holds for http and https addresses.
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);

            // For https the certificate callback is installed on ServicePointManager, which
            // affects every later request in the process. The client certificate is also attached,
            // so the server can authenticate the sender during the TLS handshake.
            if (url.StartsWith("https"))
            {
                ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(ValidaCertificado);
                request.ClientCertificates.Add(certificado);
            }
            // SOAP 1.1 style: a POST with a text/xml body in UTF-8 and the operation named in a
            // SOAPAction header.
            request.Method = "POST";
            request.ContentType = "text/xml;charset=UTF-8";
            request.Headers.Add("SOAPAction", soapAction);

            // ContentLength is the UTF-8 byte count, which is larger than the character count when
            // the envelope holds accented text. It has to be set before the request stream is
            // opened.
            UTF8Encoding encoding = new UTF8Encoding();
            Byte[] sendBytes = encoding.GetBytes(soapEnvio);
            request.ContentLength = sendBytes.Length;

            // The using block disposes the request stream after the write; the explicit Close
            // inside it has the same effect earlier.
            using (System.IO.Stream stream = request.GetRequestStream()) // Enviando a requisição
            {
                stream.Write(sendBytes, 0, sendBytes.Length);
                stream.Close();
            }

            // GetResponse throws WebException for an HTTP error status, so a SOAP fault sent with
            // status 500 leaves this method as an exception instead of a returned string.
            WebResponse myResp = request.GetResponse(); // Recebendo a resposta
            System.IO.StreamReader sr = new System.IO.StreamReader(myResp.GetResponseStream());
            // StreamReader decodes as UTF-8 by default, and a byte order mark in the response can
            // switch it to another encoding.
            string result = sr.ReadToEnd();
            sr.Close();
            Log.WriteLine("RESPOSTA DO ENVIO:" + result);
            return result;
        }

        /// <summary>
        /// Sends a lot of RPS to the city's lot reception and returns, through resposta, an
        /// EnviarLoteRpsResposta in the common layout. The steps run in a fixed order: convert,
        /// serialize, strip the declaration, sign, validate, transmit, then interpret the reply.
        /// Validation runs on the signed document, so the Signature elements are part of what the
        /// schema check sees.
        /// </summary>
        public void BeltaroEnviarLoteRps(BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_vitoria BeltaroEnviarLoteRps " + VERSAO);

            //Converter do objeto da NFSE para o objeto da Prefeitura
            nfse_vitoria.EnviarLoteRpsEnvio envioPrefeitura = ConverteEnviarLoteRpsEnvio(envio);
            
            //Converter de objeto para XML
            System.IO.Stream memoryStream = new System.IO.MemoryStream(512000);
            // The serializer writes the root element declared by the city's EnviarLoteRpsEnvio
            // type, including its namespace.
            XmlSerializer xmlSerializer = new XmlSerializer(typeof(nfse_vitoria.EnviarLoteRpsEnvio));
            xmlSerializer.Serialize(memoryStream, envioPrefeitura);
            // Serialize leaves the position at the end, so the stream is rewound before the whole
            // content is read back and decoded as UTF-8.
            memoryStream.Seek(0, System.IO.SeekOrigin.Begin);
            Byte[] envioBytes = new Byte[memoryStream.Length];
            memoryStream.Read(envioBytes, 0, (int)(memoryStream.Length));
            string envioXML = System.Text.Encoding.UTF8.GetString(envioBytes);

            // Only a declaration written exactly as <?xml version="1.0"?> is removed; a
            // declaration carrying an encoding attribute would not match and stays in the string.
            envioXML = envioXML.Replace("<?xml version=\"1.0\"?>", "");
            Log.WriteLine("ENVIO convertido\r\n" + envioXML);

            //Assinar e Validar
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(envioXML);
            // Without a certificate the document is not signed, but it is still validated and
            // sent.
            if (certificado != null)
            {
                // The Rps elements are signed first, naming InfDeclaracaoPrestacaoServico and the
                // Id attribute, and the LoteRps afterwards. When the lot is signed, the Rps
                // signatures are therefore already in the document.
                AssinadorXml.AssinaXML(certificado, "Rps", "Id", "InfDeclaracaoPrestacaoServico", ref doc);
                AssinadorXml.AssinaXML(certificado, "LoteRps", "Id", null, ref doc);
            }
            // The transmitted text is the OuterXml of the document. When no certificate was given,
            // this is the unsigned document as XmlDocument writes it back out.
            envioXML = doc.OuterXml;

            Log.WriteLine("ENVIO assinado\r\n" + envioXML);
            // ValidaXML receives the loaded document itself, not the string, so everything the
            // signing step added is checked against the schema.
            ValidadorXml.ValidaXML(NAMESPACE, "nfse_vitoria.xsd", doc);

            //Transmitir
            NotaFiscalService nfse = new NotaFiscalService();
            nfse.Url = url;
            // The URL is logged here only; the other operations do not log it.
            Log.WriteLine("URL:" + nfse.Url);
            // Both ServicePointManager settings apply to the whole process. Expect100Continue off
            // makes the POST go out without waiting for a 100 Continue reply, and SecurityProtocol
            // forces TLS 1.2 for every later connection, not only this one.
            ServicePointManager.Expect100Continue = false;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            // For https the global certificate callback is installed and the client certificate is
            // attached to the proxy; for plain http neither step happens.
            if (url.StartsWith("https"))
            {
                ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(ValidaCertificado);
                nfse.ClientCertificates.Add(certificado);
            }
            // The signed XML is passed to RecepcionarLoteRps as a string parameter, and the reply
            // comes back as a string holding the city's XML.
            string transmissaoResposta = nfse.RecepcionarLoteRps(envioXML);
            Log.WriteLine("RESPOSTA\r\n" + transmissaoResposta);

            //Converter a resposta da prefeitura para o objeto da NFSE e retornar
            try
            {
                //Tenta converter a resposta como uma EnviarLoteRpsEnvioResposta. Se falhar, envia a resposta original para o CentralServer tratar como erro e não apaga o EnviarLoteRpsEnvio.
                //<?xml version="1.0" encoding="utf-8"?><EnviarLoteRpsResposta xmlns="http://www.abrasf.org.br/nfse.xsd"><NumeroLote>1</NumeroLote><DataRecebimento>2015-02-19T09:11:41</DataRecebimento><Protocolo>VT20150219-0000000001</Protocolo></EnviarLoteRpsResposta>
                //<soap:Envelope xmlns:soap="http://schemas.xmlsoap.org/soap/envelope/"><soap:Body><EnviarLoteRpsResponse xmlns="http://www.abrasf.org.br/nfse.xsd"><EnviarLoteRpsResult><ns1:ListaMensagemRetorno xmlns:ns1="http://www.abrasf.org.br/nfse.xsd"><ns1:MensagemRetorno><ns1:Codigo>L3</ns1:Codigo><ns1:Mensagem>Certificado de assinatura invalido</ns1:Mensagem></ns1:MensagemRetorno></ns1:ListaMensagemRetorno></EnviarLoteRpsResult></EnviarLoteRpsResponse></soap:Body></soap:Envelope>
                XmlDocument xml = new XmlDocument();
                // LoadXml throws for a reply that is not well-formed XML, which sends control to
                // the catch block below.
                xml.LoadXml(transmissaoResposta);
                // Protocolo is searched by local name in any namespace, so it is found whether the
                // reply uses a default namespace or a prefix.
                XmlNodeList Protocolo = xml.GetElementsByTagName("Protocolo", "*");

				// A Protocolo element anywhere in the reply counts as acceptance of the lot. A
				// reply without one is treated as an EnviarLoteRpsResposta from the city and
				// deserialized.
				if (Protocolo != null && Protocolo.Count > 0)
                {
					// Monta a mensagem nesse formato
                    //<EnviarLoteRpsResposta xmlns="http://www.abrasf.org.br/nfse.xsd"><NumeroLote>1</NumeroLote><DataRecebimento>2015-02-19T09:11:41</DataRecebimento><Protocolo>VT20150219-0000000001</Protocolo></EnviarLoteRpsResposta>
                    resposta = "<EnviarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><NumeroLote>" + envio.EnviarLoteRpsEnvio.LoteRps.NumeroLote +
						"</NumeroLote><DataRecebimento>"+envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.DataEmissao.ToString("yyyy-MM-ddTHH:mm:ss") +
						 "</DataRecebimento><Protocolo>" + Protocolo[0].InnerText + "</Protocolo></EnviarLoteRpsResposta>";
                }
                else
                {
                    //Converte para objeto sendo do tipo da Prefeitura
                    memoryStream = new System.IO.MemoryStream(512000);
                    // The reply is written into a fresh stream as UTF-8 bytes and rewound, so
                    // XmlSerializer reads it from the start.
                    Byte[] transmissaoRespostaBytes = System.Text.Encoding.UTF8.GetBytes(transmissaoResposta);

                    memoryStream.Write(transmissaoRespostaBytes, 0, transmissaoRespostaBytes.Length);
                    memoryStream.Seek(0, System.IO.SeekOrigin.Begin);
                    // Deserialize expects the root element declared by the city's
                    // EnviarLoteRpsResposta. Any other root, such as a SOAP envelope, throws
                    // InvalidOperationException and lands in the catch block.
                    xmlSerializer = new XmlSerializer(typeof(nfse_vitoria.EnviarLoteRpsResposta));
                    nfse_vitoria.EnviarLoteRpsResposta transmissaoRespostaPrefeitura = (nfse_vitoria.EnviarLoteRpsResposta)xmlSerializer.Deserialize(memoryStream);

                    //Converte do tipo da Prefeitura para o tipo do ABRASF
                    nfsetipos.EnviarLoteRpsResposta transmissaoRespostaNFSE = ConverteEnviarLoteRpsResposta(transmissaoRespostaPrefeitura);

                    //Converte para XML e retorna
                    memoryStream = new System.IO.MemoryStream(512000);
                    // The common object is serialized again, so the caller receives XML in the
                    // common layout and not the city's text.
                    xmlSerializer = new XmlSerializer(typeof(nfsetipos.EnviarLoteRpsResposta));
                    xmlSerializer.Serialize(memoryStream, transmissaoRespostaNFSE);
                    memoryStream.Seek(0, System.IO.SeekOrigin.Begin);
                    transmissaoRespostaBytes = new Byte[memoryStream.Length];
                    memoryStream.Read(transmissaoRespostaBytes, 0, (int)(memoryStream.Length));
                    resposta = System.Text.Encoding.UTF8.GetString(transmissaoRespostaBytes);
                }
            }
            catch
            {
                //Converte para objeto sendo do tipo da Prefeitura
                memoryStream = new System.IO.MemoryStream(512000);
                // Any exception in the try block ends here, and the same deserialize-and-convert
                // path runs again on the raw reply. If it throws a second time, the exception
                // leaves the method and resposta keeps the value it had on entry.
                Byte[] transmissaoRespostaBytes = System.Text.Encoding.UTF8.GetBytes(transmissaoResposta);

                memoryStream.Write(transmissaoRespostaBytes, 0, transmissaoRespostaBytes.Length);
                memoryStream.Seek(0, System.IO.SeekOrigin.Begin);
                xmlSerializer = new XmlSerializer(typeof(nfse_vitoria.EnviarLoteRpsResposta));
                nfse_vitoria.EnviarLoteRpsResposta transmissaoRespostaPrefeitura = (nfse_vitoria.EnviarLoteRpsResposta)xmlSerializer.Deserialize(memoryStream);

                //Converte do tipo da Prefeitura para o tipo do ABRASF
                nfsetipos.EnviarLoteRpsResposta transmissaoRespostaNFSE = ConverteEnviarLoteRpsResposta(transmissaoRespostaPrefeitura);

                //Converte para XML e retorna
                memoryStream = new System.IO.MemoryStream(512000);
                xmlSerializer = new XmlSerializer(typeof(nfsetipos.EnviarLoteRpsResposta));
                xmlSerializer.Serialize(memoryStream, transmissaoRespostaNFSE);
                memoryStream.Seek(0, System.IO.SeekOrigin.Begin);
                transmissaoRespostaBytes = new Byte[memoryStream.Length];
                memoryStream.Read(transmissaoRespostaBytes, 0, (int)(memoryStream.Length));
                resposta = System.Text.Encoding.UTF8.GetString(transmissaoRespostaBytes);
            }
        }

        /// <summary>
        /// Same preparation as BeltaroEnviarLoteRps, but the root is renamed for the synchronous
        /// operation. The reply comes back as a ConsultarLoteRpsResposta, with the invoice if one
        /// was issued.
        /// </summary>
        public void BeltaroEnviarLoteRpsSincrono(BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, int tentativas, int intervalo, ref string resposta)
        {
            Log.WriteLine("plugin_vitoria BeltaroEnviarLoteRpsSincrono " + VERSAO);

            //Converter do objeto da NFSE para o objeto da Prefeitura
            nfse_vitoria.EnviarLoteRpsEnvio envioPrefeitura = ConverteEnviarLoteRpsEnvio(envio);

            //Converter de objeto para XML
            System.IO.Stream memoryStream = new System.IO.MemoryStream(512000);
            XmlSerializer xmlSerializer = new XmlSerializer(typeof(nfse_vitoria.EnviarLoteRpsEnvio));
            xmlSerializer.Serialize(memoryStream, envioPrefeitura);
            memoryStream.Seek(0, System.IO.SeekOrigin.Begin);
            Byte[] envioBytes = new Byte[memoryStream.Length];
            memoryStream.Read(envioBytes, 0, (int)(memoryStream.Length));
            string envioXML = System.Text.Encoding.UTF8.GetString(envioBytes);

            //Converte EnviarLoteRpsEnvio para EnviarLoteRpsSincronoEnvio
            envioXML = envioXML.Replace("EnviarLoteRpsEnvio", "EnviarLoteRpsSincronoEnvio");
            // The rename above is a substring replacement over the whole document. It changes both
            // the opening and closing root tags, and also any text value that contains
            // "EnviarLoteRpsEnvio". Unlike BeltaroEnviarLoteRps, the XML declaration is kept here.
            Log.WriteLine("ENVIO convertido\r\n" + envioXML);

            //Assinar e Validar
            XmlDocument doc = new XmlDocument();
            // From here the steps match BeltaroEnviarLoteRps: load, sign Rps and then LoteRps when
            // a certificate is given, and validate the signed document.
            doc.LoadXml(envioXML);
            if (certificado != null)
            {
                AssinadorXml.AssinaXML(certificado, "Rps", "Id", "InfDeclaracaoPrestacaoServico", ref doc);
                AssinadorXml.AssinaXML(certificado, "LoteRps", "Id", null, ref doc);
            }
            envioXML = doc.OuterXml;

            Log.WriteLine("ENVIO assinado\r\n" + envioXML);
            ValidadorXml.ValidaXML(NAMESPACE, "nfse_vitoria.xsd", doc);

            //Transmitir
            NotaFiscalService nfse = new NotaFiscalService();
            // Same process-wide ServicePointManager settings and https handling as in
            // BeltaroEnviarLoteRps; the URL is not logged here.
            nfse.Url = url;
            ServicePointManager.Expect100Continue = false;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            if (url.StartsWith("https"))
            {
                ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(ValidaCertificado);
                nfse.ClientCertificates.Add(certificado);
            }

            ////////////////////////////////
            //Chamada do método no WebSrvc//
            //////////////////////////////
            string respostaPrefeitura = nfse.RecepcionarLoteRpsSincrono(envioXML);
            // The raw reply is logged before the text cleanup below. Each Replace in the chain
            // removes one exact run of 1 to 21 spaces between a > and the next <. Runs of 22 or
            // more spaces, tabs and line breaks are left as they are. Example: "> <" with three
            // spaces is turned into "><" by the third Replace.
            Log.WriteLine("RESPOSTA\r\n" + respostaPrefeitura);

            //Remove espaços entre as tags, caso existam
            respostaPrefeitura = respostaPrefeitura
                .Replace("> <", "><")
                .Replace(">  <", "><")
                .Replace(">   <", "><")
                .Replace(">    <", "><")
                .Replace(">     <", "><")
                .Replace(">      <", "><")
                .Replace(">       <", "><")
                .Replace(">        <", "><")
                .Replace(">         <", "><")
                .Replace(">          <", "><")
                .Replace(">           <", "><")
                .Replace(">            <", "><")
                .Replace(">             <", "><")
                .Replace(">              <", "><")
                .Replace(">               <", "><")
                .Replace(">                <", "><")
                .Replace(">                 <", "><")
                .Replace(">                  <", "><")
                .Replace(">                   <", "><")
                .Replace(">                    <", "><")
                .Replace(">                     <", "><");

            // Strips a midnight time suffix from two date elements: DataEmissao only where the
            // next tag is Status, and every Competencia. A value ending in T00:00:00 keeps only
            // its date part, and any other time of day is left unchanged. This runs after the
            // whitespace cleanup, so a "</DataEmissao> <Status>" gap has already been closed and
            // the pattern can match.
            respostaPrefeitura = respostaPrefeitura
                                 .Replace("T00:00:00</DataEmissao><Status>", "</DataEmissao><Status>")
                                 .Replace("T00:00:00</Competencia>", "</Competencia>");

            Log.WriteLine("RESPOSTA\r\n" + respostaPrefeitura);

            //Converter a resposta da prefeitura para o objeto da NFSE e retornar
            memoryStream = new System.IO.MemoryStream(512000);
            // The cleaned text, not the raw reply, is what gets deserialized.
            Byte[] respostaPrefeituraBytes = System.Text.Encoding.UTF8.GetBytes(respostaPrefeitura);
            memoryStream.Write(respostaPrefeituraBytes, 0, respostaPrefeituraBytes.Length);
            memoryStream.Seek(0, System.IO.SeekOrigin.Begin);
            // Deserialize throws when the root element is not the one declared for
            // EnviarLoteRpsSincronoResposta, and nothing in this method catches that exception.
            xmlSerializer = new XmlSerializer(typeof(nfse_vitoria.EnviarLoteRpsSincronoResposta));
            nfse_vitoria.EnviarLoteRpsSincronoResposta transmissaoRespostaPrefeitura = (nfse_vitoria.EnviarLoteRpsSincronoResposta)xmlSerializer.Deserialize(memoryStream);

            //Passando xml da resposta para ConverteEnviarLoteRpsSincronoResposta retornar como o tipo esperado pelo framework
            //ConsultarLoteRpsResposta
            nfsetipos.ConsultarLoteRpsResposta transmissaoRespostaNFSE = ConverteEnviarLoteRpsSincronoResposta(transmissaoRespostaPrefeitura, respostaPrefeitura);

            //Converte para XML e retorna
            memoryStream = new System.IO.MemoryStream(512000);
            xmlSerializer = new XmlSerializer(typeof(nfsetipos.ConsultarLoteRpsResposta));
            xmlSerializer.Serialize(memoryStream, transmissaoRespostaNFSE);
            memoryStream.Seek(0, System.IO.SeekOrigin.Begin);
            Byte[] envioNfseBytes = new Byte[memoryStream.Length];
            memoryStream.Read(envioNfseBytes, 0, (int)(memoryStream.Length));
            // This method neither clears gsNumeroNota nor stores the city XML. When an invoice
            // came back, ConverteNfse has still written its number into gsNumeroNota, and it stays
            // there until another operation changes it.
            resposta = System.Text.Encoding.UTF8.GetString(envioNfseBytes);
        }

        /// <summary>
        /// Asks the city for the result of a lot by protocol and returns a ConsultarLoteRpsResposta
        /// in the common layout. The request is validated but not signed; the certificate is used
        /// only for the https connection.
        /// </summary>
        public void BeltaroConsultarLoteRps(nfsetipos.BeltaroConsultarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_vitoria BeltaroConsultarLoteRps " + VERSAO);

            //Converter do objeto da NFSE para o objeto da Prefeitura
            nfse_vitoria.ConsultarLoteRpsEnvio envioPrefeitura = ConverteConsultarLoteRpsEnvio(envio);

            //Converter de objeto para XML
            System.IO.Stream memoryStream = new System.IO.MemoryStream(512000);
            // Unlike the lot submission, the XML declaration written by the serializer is kept in
            // the request text.
            XmlSerializer xmlSerializer = new XmlSerializer(typeof(nfse_vitoria.ConsultarLoteRpsEnvio));
            xmlSerializer.Serialize(memoryStream, envioPrefeitura);
            memoryStream.Seek(0, System.IO.SeekOrigin.Begin);
            Byte[] envioBytes = new Byte[memoryStream.Length];
            memoryStream.Read(envioBytes, 0, (int)(memoryStream.Length));
            string envioXML = System.Text.Encoding.UTF8.GetString(envioBytes);

            Log.WriteLine("ENVIO convertido\r\n" + envioXML);

            //Validar
            XmlDocument doc = new XmlDocument();
            // No signing step: the lot query goes out as serialized and checked against the
            // schema.
            doc.LoadXml(envioXML);
            ValidadorXml.ValidaXML(NAMESPACE, "nfse_vitoria.xsd", doc);

            //Transmitir
            NotaFiscalService nfse = new NotaFiscalService();
            // Same process-wide TLS and certificate-callback settings as the other operations.
            nfse.Url = url;
            ServicePointManager.Expect100Continue = false;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            if (url.StartsWith("https"))
            {
                ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(ValidaCertificado);
                nfse.ClientCertificates.Add(certificado);
            }
            //Chamada do método no WebSrvc
            string respostaPrefeitura = nfse.ConsultarLoteRps(envioXML);
            Log.WriteLine("RESPOSTA\r\n" + respostaPrefeitura);

            //Remove espaços entre as tags, caso existam
            respostaPrefeitura = respostaPrefeitura
                .Replace("> <", "><")
                .Replace(">  <", "><")
                .Replace(">   <", "><")
                .Replace(">    <", "><")
                .Replace(">     <", "><")
                .Replace(">      <", "><")
                .Replace(">       <", "><")
                .Replace(">        <", "><")
                .Replace(">         <", "><")
                .Replace(">          <", "><")
                .Replace(">           <", "><")
                .Replace(">            <", "><")
                .Replace(">             <", "><")
                .Replace(">              <", "><")
                .Replace(">               <", "><")
                .Replace(">                <", "><")
                .Replace(">                 <", "><")
                .Replace(">                  <", "><")
                .Replace(">                   <", "><")
                .Replace(">                    <", "><")
                .Replace(">                     <", "><");

            // Same midnight-suffix removal as in the synchronous submission, run after the
            // whitespace cleanup so the DataEmissao pattern can match.
            respostaPrefeitura = respostaPrefeitura
                                 .Replace("T00:00:00</DataEmissao><Status>", "</DataEmissao><Status>")
                                 .Replace("T00:00:00</Competencia>", "</Competencia>");

            // Each exact <Situacao>1</Situacao> in the reply text becomes <Situacao>3</Situacao>
            // before deserialization; other values pass unchanged. The match is literal, so a 1
            // with spaces around it inside the element is not rewritten.
            respostaPrefeitura = respostaPrefeitura
                                 .Replace("<Situacao>1</Situacao>", "<Situacao>3</Situacao>");

            Log.WriteLine("RESPOSTA\r\n" + respostaPrefeitura);
            // gsXmlPrefeitura takes the text after all rewrites, including the Situacao change,
            // not the raw reply logged earlier.
            gsXmlPrefeitura = respostaPrefeitura;
            gsNumeroNota = "";
            //Converter a resposta da prefeitura para o objeto da NFSE e retornar
            memoryStream = new System.IO.MemoryStream(512000);
            // The cleaned text is turned back into UTF-8 bytes in a fresh stream and rewound
            // before deserialization.
            Byte[] respostaPrefeituraBytes = System.Text.Encoding.UTF8.GetBytes(respostaPrefeitura);

            memoryStream.Write(respostaPrefeituraBytes, 0, respostaPrefeituraBytes.Length);
            memoryStream.Seek(0, System.IO.SeekOrigin.Begin);
            xmlSerializer = new XmlSerializer(typeof(nfse_vitoria.ConsultarLoteRpsResposta));
            // Deserialize expects the city's ConsultarLoteRpsResposta root; a different root
            // throws, and nothing here catches it.
            nfse_vitoria.ConsultarLoteRpsResposta transmissaoRespostaPrefeitura = (nfse_vitoria.ConsultarLoteRpsResposta)xmlSerializer.Deserialize(memoryStream);
            // The conversion turns at most the first invoice of the reply into the common type,
            // and ConverteNfse is where gsNumeroNota gets its value.
            nfsetipos.ConsultarLoteRpsResposta transmissaoRespostaNFSE = ConverteConsultarLoteRpsResposta(transmissaoRespostaPrefeitura);

            //Converte para XML e retorna
            memoryStream = new System.IO.MemoryStream(512000);
            xmlSerializer = new XmlSerializer(typeof(nfsetipos.ConsultarLoteRpsResposta));
            xmlSerializer.Serialize(memoryStream, transmissaoRespostaNFSE);
            memoryStream.Seek(0, System.IO.SeekOrigin.Begin);
            Byte[] envioNfseBytes = new Byte[memoryStream.Length];
            memoryStream.Read(envioNfseBytes, 0, (int)(memoryStream.Length));
            resposta = System.Text.Encoding.UTF8.GetString(envioNfseBytes);

            //GRAVAR XML PREFEITURA
            if (gsNumeroNota != "")
            {
                // This runs after the conversion because ConverteNfse is what sets gsNumeroNota.
                // It is cleared before the conversion, so a reply that holds no Nfse is not stored.
                nfsecomum.GravaXmlPrefeitura.GravaXmlPrefeituraConsulta(envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item, gsNumeroNota, gsXmlPrefeitura);
            }
        }

        /// <summary>
        /// Looks up one invoice by its RPS identification and returns a ConsultarNfseRpsResposta in
        /// the common layout. The RPS number is normalized by retornaNumeroNfse during conversion,
        /// and the request is validated but not signed.
        /// </summary>
        public void BeltaroConsultarNfseRps(nfsetipos.BeltaroConsultarNfseRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_vitoria BeltaroConsultarNfseRps " + VERSAO);

            //Converter do objeto da NFSE para o objeto da Prefeitura
            nfse_vitoria.ConsultarNfseRpsEnvio envioPrefeitura = ConverteConsultarNfseRpsEnvio(envio);

            //Converter de objeto para XML
            System.IO.Stream memoryStream = new System.IO.MemoryStream(512000);
            // The serializer output, declaration included, is the request text that gets validated
            // and sent.
            XmlSerializer xmlSerializer = new XmlSerializer(typeof(nfse_vitoria.ConsultarNfseRpsEnvio));
            xmlSerializer.Serialize(memoryStream, envioPrefeitura);
            memoryStream.Seek(0, System.IO.SeekOrigin.Begin);
            Byte[] envioBytes = new Byte[memoryStream.Length];
            memoryStream.Read(envioBytes, 0, (int)(memoryStream.Length));
            string envioXML = System.Text.Encoding.UTF8.GetString(envioBytes);

            Log.WriteLine("ENVIO convertido\r\n" + envioXML);

            //Validar
            XmlDocument doc = new XmlDocument();
            // The validated document is only a check; the string envioXML is what the proxy sends.
            doc.LoadXml(envioXML);
            ValidadorXml.ValidaXML(NAMESPACE, "nfse_vitoria.xsd", doc);

            //Transmitir
            NotaFiscalService nfse = new NotaFiscalService();
            nfse.Url = url;
            ServicePointManager.Expect100Continue = false;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            if (url.StartsWith("https"))
            {
                ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(ValidaCertificado);
                nfse.ClientCertificates.Add(certificado);
            }
            // Unlike the lot query, the raw reply of ConsultarNfsePorRps is not logged before
            // cleanup; only the cleaned text is logged below.
            string respostaPrefeitura = nfse.ConsultarNfsePorRps(envioXML);

            //Remove espaços entre as tags, caso existam
            respostaPrefeitura = respostaPrefeitura
                .Replace("> <", "><")
                .Replace(">  <", "><")
                .Replace(">   <", "><")
                .Replace(">    <", "><")
                .Replace(">     <", "><")
                .Replace(">      <", "><")
                .Replace(">       <", "><")
                .Replace(">        <", "><")
                .Replace(">         <", "><")
                .Replace(">          <", "><")
                .Replace(">           <", "><")
                .Replace(">            <", "><")
                .Replace(">             <", "><")
                .Replace(">              <", "><")
                .Replace(">               <", "><")
                .Replace(">                <", "><")
                .Replace(">                 <", "><")
                .Replace(">                  <", "><")
                .Replace(">                   <", "><")
                .Replace(">                    <", "><")
                .Replace(">                     <", "><");

            // Same midnight-suffix removal as the other queries; Situacao is not rewritten in this
            // one.
            respostaPrefeitura = respostaPrefeitura
                                 .Replace("T00:00:00</DataEmissao><Status>", "</DataEmissao><Status>")
                                 .Replace("T00:00:00</Competencia>", "</Competencia>");

            Log.WriteLine("RESPOSTA\r\n" + respostaPrefeitura);
            // The cleaned reply is kept for storage, and gsNumeroNota is cleared so that only an
            // invoice found in this reply leads to a file being written.
            gsXmlPrefeitura = respostaPrefeitura;
            gsNumeroNota = "";
            //Converter a resposta da prefeitura para o objeto da NFSE e retornar
            memoryStream = new System.IO.MemoryStream(512000);
            Byte[] respostaPrefeituraBytes = System.Text.Encoding.UTF8.GetBytes(respostaPrefeitura);

            memoryStream.Write(respostaPrefeituraBytes, 0, respostaPrefeituraBytes.Length);
            memoryStream.Seek(0, System.IO.SeekOrigin.Begin);
            xmlSerializer = new XmlSerializer(typeof(nfse_vitoria.ConsultarNfseRpsResposta));
            // The city reply holds either a message list or a single CompNfse, and only a CompNfse
            // reaches ConverteNfse and sets gsNumeroNota.
            nfse_vitoria.ConsultarNfseRpsResposta transmissaoRespostaPrefeitura = (nfse_vitoria.ConsultarNfseRpsResposta)xmlSerializer.Deserialize(memoryStream);
            nfsetipos.ConsultarNfseRpsResposta transmissaoRespostaNFSE = ConverteConsultarNfseRpsResposta(transmissaoRespostaPrefeitura);

            //Converte para XML e retorna
            memoryStream = new System.IO.MemoryStream(512000);
            xmlSerializer = new XmlSerializer(typeof(nfsetipos.ConsultarNfseRpsResposta));
            xmlSerializer.Serialize(memoryStream, transmissaoRespostaNFSE);
            memoryStream.Seek(0, System.IO.SeekOrigin.Begin);
            Byte[] envioNfseBytes = new Byte[memoryStream.Length];
            memoryStream.Read(envioNfseBytes, 0, (int)(memoryStream.Length));
            resposta = System.Text.Encoding.UTF8.GetString(envioNfseBytes);

            // The text logged here is respostaPrefeitura, the cleaned city reply, not the
            // converted resposta.
            Log.WriteLine("RESPOSTA convertida\r\n" + respostaPrefeitura);

            //GRAVAR XML PREFEITURA
            if (gsNumeroNota != "")
            {
                // The stored file is keyed by the provider's CpfCnpj from the request and the
                // invoice number read from the reply.
                nfsecomum.GravaXmlPrefeitura.GravaXmlPrefeituraConsulta(envio.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item, gsNumeroNota, gsXmlPrefeitura);
            }
        }

        /// <summary>
        /// Looks up a single invoice through the city's range query, with start and end of the
        /// range set to the same number, and returns a ConsultarNfseFaixaResposta in the common
        /// layout. The request is validated but not signed.
        /// </summary>
        public void BeltaroConsultarNfse(nfsetipos.BeltaroConsultarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_vitoria BeltaroConsultarNfse " + VERSAO);

            //Converter do objeto da NFSE para o objeto da Prefeitura
            nfse_vitoria.ConsultarNfseFaixaEnvio envioPrefeitura = ConverteConsultarNfseEnvio(envio);

            //Converter de objeto para XML
            System.IO.Stream memoryStream = new System.IO.MemoryStream(512000);
            // The city request type is ConsultarNfseFaixaEnvio, built by
            // ConverteConsultarNfseEnvio from the common query.
            XmlSerializer xmlSerializer = new XmlSerializer(typeof(nfse_vitoria.ConsultarNfseFaixaEnvio));
            xmlSerializer.Serialize(memoryStream, envioPrefeitura);
            memoryStream.Seek(0, System.IO.SeekOrigin.Begin);
            Byte[] envioBytes = new Byte[memoryStream.Length];
            memoryStream.Read(envioBytes, 0, (int)(memoryStream.Length));
            string envioXML = System.Text.Encoding.UTF8.GetString(envioBytes);

            Log.WriteLine("ENVIO convertido\r\n" + envioXML);

            //Validar
            XmlDocument doc = new XmlDocument();
            // Validation is the only check before sending; the range request carries no signature.
            doc.LoadXml(envioXML);
            ValidadorXml.ValidaXML(NAMESPACE, "nfse_vitoria.xsd", doc);

            //Transmitir
            NotaFiscalService nfse = new NotaFiscalService();
            nfse.Url = url;
            ServicePointManager.Expect100Continue = false;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            if (url.StartsWith("https"))
            {
                ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(ValidaCertificado);
                nfse.ClientCertificates.Add(certificado);
            }
            // ConsultarNfseFaixa is the proxy operation used for this lookup, and the request asks
            // for a range of one invoice.
            string respostaPrefeitura = nfse.ConsultarNfseFaixa(envioXML);

            //Remove espaços entre as tags, caso existam
            respostaPrefeitura = respostaPrefeitura
                .Replace("> <", "><")
                .Replace(">  <", "><")
                .Replace(">   <", "><")
                .Replace(">    <", "><")
                .Replace(">     <", "><")
                .Replace(">      <", "><")
                .Replace(">       <", "><")
                .Replace(">        <", "><")
                .Replace(">         <", "><")
                .Replace(">          <", "><")
                .Replace(">           <", "><")
                .Replace(">            <", "><")
                .Replace(">             <", "><")
                .Replace(">              <", "><")
                .Replace(">               <", "><")
                .Replace(">                <", "><")
                .Replace(">                 <", "><")
                .Replace(">                  <", "><")
                .Replace(">                   <", "><")
                .Replace(">                    <", "><")
                .Replace(">                     <", "><");

            // Same midnight-suffix removal as the other queries, run after the whitespace cleanup.
            respostaPrefeitura = respostaPrefeitura
                                 .Replace("T00:00:00</DataEmissao><Status>", "</DataEmissao><Status>")
                                 .Replace("T00:00:00</Competencia>", "</Competencia>");

            Log.WriteLine("RESPOSTA\r\n" + respostaPrefeitura);
            // Storage state is reset as in the other queries: the cleaned text is kept and the
            // invoice number cleared before conversion.
            gsXmlPrefeitura = respostaPrefeitura;
            gsNumeroNota = "";
            //Converter a resposta da prefeitura para o objeto da NFSE e retornar
            memoryStream = new System.IO.MemoryStream(512000);
            Byte[] respostaPrefeituraBytes = System.Text.Encoding.UTF8.GetBytes(respostaPrefeitura);

            memoryStream.Write(respostaPrefeituraBytes, 0, respostaPrefeituraBytes.Length);
            memoryStream.Seek(0, System.IO.SeekOrigin.Begin);
            xmlSerializer = new XmlSerializer(typeof(nfse_vitoria.ConsultarNfseFaixaResposta));
            nfse_vitoria.ConsultarNfseFaixaResposta transmissaoRespostaPrefeitura = (nfse_vitoria.ConsultarNfseFaixaResposta)xmlSerializer.Deserialize(memoryStream);
            // Only the first invoice of the returned list is converted, so a reply with several
            // invoices yields one entry in the common layout.
            nfsetipos.ConsultarNfseFaixaResposta transmissaoRespostaNFSE = ConverteConsultarNfseResposta(transmissaoRespostaPrefeitura);

            //Converte para XML e retorna
            memoryStream = new System.IO.MemoryStream(512000);
            xmlSerializer = new XmlSerializer(typeof(nfsetipos.ConsultarNfseFaixaResposta));
            xmlSerializer.Serialize(memoryStream, transmissaoRespostaNFSE);
            memoryStream.Seek(0, System.IO.SeekOrigin.Begin);
            Byte[] envioNfseBytes = new Byte[memoryStream.Length];
            memoryStream.Read(envioNfseBytes, 0, (int)(memoryStream.Length));
            resposta = System.Text.Encoding.UTF8.GetString(envioNfseBytes);

            Log.WriteLine("RESPOSTA convertida\r\n" + respostaPrefeitura);

            //GRAVAR XML PREFEITURA
            if (gsNumeroNota != "")
            {
                // Keyed by the provider CpfCnpj of the request, as in the other queries.
                nfsecomum.GravaXmlPrefeitura.GravaXmlPrefeituraConsulta(envio.ConsultarNfseFaixaEnvio.Prestador.CpfCnpj.Item, gsNumeroNota, gsXmlPrefeitura);
            }
        }

        /// <summary>
        /// Cancels one invoice. The request's InfPedidoCancelamento is signed when a certificate is
        /// given. The city reply is either rebuilt by hand into a CancelarNfseResposta in the
        /// common layout or, when it holds no Numero, returned as cleaned text.
        /// </summary>
        public void BeltaroCancelarNfse(nfsetipos.BeltaroCancelarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_vitoria BeltaroCancelarNfse " + VERSAO);

            //Converter do objeto da NFSE para o objeto da Prefeitura
            nfse_vitoria.CancelarNfseEnvio envioPrefeitura = ConverteCancelarNfseEnvio(envio);

            //Converter de objeto para XML
            System.IO.Stream memoryStream = new System.IO.MemoryStream(512000);
            // The city's CancelarNfseEnvio comes from ConverteCancelarNfseEnvio, where the invoice
            // number has already passed through retornaNumeroNfse.
            XmlSerializer xmlSerializer = new XmlSerializer(typeof(nfse_vitoria.CancelarNfseEnvio));
            xmlSerializer.Serialize(memoryStream, envioPrefeitura);
            memoryStream.Seek(0, System.IO.SeekOrigin.Begin);
            Byte[] envioBytes = new Byte[memoryStream.Length];
            memoryStream.Read(envioBytes, 0, (int)(memoryStream.Length));
            string envioXML = System.Text.Encoding.UTF8.GetString(envioBytes);
            Log.WriteLine("ENVIO convertido\r\n" + envioXML);

            //Assinar e validar
            XmlDocument doc = new XmlDocument();
            // doc holds the request until the reply is loaded into the same object further down.
            doc.LoadXml(envioXML);
            if (certificado != null)
            {
                // Only InfPedidoCancelamento is signed, by its Id attribute. envioXML is refreshed
                // from doc only in this branch, so without a certificate the serialized text is
                // sent as is.
                nfsecomum.AssinadorXml.AssinaXML(certificado, "InfPedidoCancelamento", "Id", null, ref doc);
                envioXML = doc.OuterXml;
            }
            Log.WriteLine("ENVIO assinado\r\n" + envioXML);
            // The schema check runs on doc, which holds the signature when one was added.
            ValidadorXml.ValidaXML(NAMESPACE, "nfse_vitoria.xsd", doc);

            //Transmitir
            NotaFiscalService nfse = new NotaFiscalService();
            // Same process-wide TLS and certificate-callback settings as the other operations.
            nfse.Url = url;
            ServicePointManager.Expect100Continue = false;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            if (url.StartsWith("https"))
            {
                ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(ValidaCertificado);
                nfse.ClientCertificates.Add(certificado);
            }

            // The cancellation reply goes through the same whitespace and date rewrites as the
            // queries before any element is read from it.
            string respostaPrefeitura = nfse.CancelarNfse(envioXML);

            //Remove espaços entre as tags, caso existam
            respostaPrefeitura = respostaPrefeitura
                .Replace("> <", "><")
                .Replace(">  <", "><")
                .Replace(">   <", "><")
                .Replace(">    <", "><")
                .Replace(">     <", "><")
                .Replace(">      <", "><")
                .Replace(">       <", "><")
                .Replace(">        <", "><")
                .Replace(">         <", "><")
                .Replace(">          <", "><")
                .Replace(">           <", "><")
                .Replace(">            <", "><")
                .Replace(">             <", "><")
                .Replace(">              <", "><")
                .Replace(">               <", "><")
                .Replace(">                <", "><")
                .Replace(">                 <", "><")
                .Replace(">                  <", "><")
                .Replace(">                   <", "><")
                .Replace(">                    <", "><")
                .Replace(">                     <", "><");

            respostaPrefeitura = respostaPrefeitura
                                 .Replace("T00:00:00</DataEmissao><Status>", "</DataEmissao><Status>")
                                 .Replace("T00:00:00</Competencia>", "</Competencia>");

            // Names are shortened by plain substring replacement over the whole reply, so
            // InfPedidoCancelamento also becomes InfPedido, and any text value containing these
            // words changes too. Example: <PedidoCancelamento> turns into <Pedido>, and
            // <ConfirmacaoCancelamento> into <Confirmacao>.
            respostaPrefeitura = respostaPrefeitura.Replace("PedidoCancelamento", "Pedido")
                                                  .Replace("ConfirmacaoCancelamento", "Confirmacao");

            Log.WriteLine("RESPOSTA\r\n" + respostaPrefeitura);
            // The stored city XML is this renamed text. gsNumeroNota is not cleared here; it is
            // only set when a Numero is found below.
            gsXmlPrefeitura = respostaPrefeitura;
            
            // LoadXml discards the request held by doc and loads the reply. It throws if the reply
            // is not well-formed, and nothing here catches that.
            doc.LoadXml(respostaPrefeitura);

            // Each element is matched by local name in any namespace, and Cpf is read when the reply
            // has no Cnpj. Each list is read at index 0, which is the first match in document order
            // anywhere in the reply.
            XmlNodeList Numero = doc.GetElementsByTagName("Numero", "*");
            XmlNodeList Cnpj = doc.GetElementsByTagName("Cnpj", "*");
            if (Cnpj.Count == 0) Cnpj = doc.GetElementsByTagName("Cpf", "*");
            XmlNodeList InscricaoMunicipal = doc.GetElementsByTagName("InscricaoMunicipal", "*");
            XmlNodeList CodigoCidade = doc.GetElementsByTagName("CodigoMunicipio", "*");
            XmlNodeList CodigoCancelamento = doc.GetElementsByTagName("CodigoCancelamento", "*");
            XmlNodeList DataHora = doc.GetElementsByTagName("DataHora", "*");

            // Numero is checked, and InscricaoMunicipal, which the request may leave out, is written
            // only when the reply has it. The reply is rebuilt in the common layout with "Pedido"
            // and "Confirmacao", which matches the renames made above.
            if (Numero != null && Numero.Count > 0)
            {
                // The invoice number saved for storage comes from the reply, not from the request.
                gsNumeroNota = Numero[0].InnerText;
                //Monta a mensagem de retorno como se fosse a da versão 1.1 da ABRASF, que do ponto de vista da Pref do Vitória são iguais
                resposta = "<?xml version=\"1.0\" ?><CancelarNfseResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                "<RetCancelamento><NfseCancelamento versao=\"2.00\"><Confirmacao><Pedido><InfPedidoCancelamento><IdentificacaoNfse><Numero>" + Numero[0].InnerText + "</Numero><CpfCnpj><" + Cnpj[0].LocalName + ">" + Cnpj[0].InnerText +
                "</" + Cnpj[0].LocalName + "></CpfCnpj>" + (InscricaoMunicipal.Count > 0 ? "<InscricaoMunicipal>" + InscricaoMunicipal[0].InnerText + "</InscricaoMunicipal>" : "") + "<CodigoMunicipio>" + CodigoCidade[0].InnerText + "</CodigoMunicipio></IdentificacaoNfse>" +
                "<CodigoCancelamento>" + CodigoCancelamento[0].InnerText + "</CodigoCancelamento></InfPedidoCancelamento></Pedido><DataHora>" + DataHora[0].InnerText + "</DataHora></Confirmacao></NfseCancelamento></RetCancelamento></CancelarNfseResposta>";

                //GRAVAR XML PREFEITURA
                if (gsNumeroNota != "")
                {
                    // Cancellation storage is keyed by the CpfCnpj in the request's
                    // IdentificacaoNfse and goes through the cancellation writer. The inner check
                    // skips storage when a Numero element exists but is empty.
                    nfsecomum.GravaXmlPrefeitura.GravaXmlPrefeituraCancelamento(envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item, gsNumeroNota, gsXmlPrefeitura);
                }
            }
            else
            {
                // Without a Numero the cleaned city text is returned unchanged, so the caller
                // receives the city's own layout, such as a message list, instead of the common
                // CancelarNfseResposta.
                resposta = respostaPrefeitura;
            }
        }

        /// <summary>
        /// Does not contact the service: it returns the string that Rotinas.OperacaoNaoImplementada
        /// produces for the name ConsultarSituacaoLoteRps.
        /// </summary>
        private string ConsultarSituacaoLoteRps(nfsetipos.BeltaroConsultarLoteRpsEnvio envio, string url, X509Certificate2 certificado)
        {
            return nfsecomum.Rotinas.OperacaoNaoImplementada("ConsultarSituacaoLoteRps");
        }

        //
        // Conversões do objeto da NFSE para o objeto da Prefeitura
        //

        public nfse_vitoria.EnviarLoteRpsEnvio ConverteEnviarLoteRpsEnvio(nfsetipos.BeltaroEnviarLoteRpsEnvio orig)
        {
            // Copies the common lot request into the city's types field by field, creating a new
            // object for every nested element. Optional values carry their matching Specified
            // flags along, so the serializer writes them only when the source marked them as
            // present.
            nfse_vitoria.EnviarLoteRpsEnvio dest = new nfse_vitoria.EnviarLoteRpsEnvio();
            dest.LoteRps = new nfse_vitoria.tcLoteRps();
            // Lot Id, versao and NumeroLote are copied as given; the Id is what the LoteRps
            // signature later refers to.
            dest.LoteRps.Id = orig.EnviarLoteRpsEnvio.LoteRps.Id;
            dest.LoteRps.versao = orig.EnviarLoteRpsEnvio.LoteRps.versao;
            dest.LoteRps.NumeroLote = orig.EnviarLoteRpsEnvio.LoteRps.NumeroLote;
            dest.LoteRps.CpfCnpj = new nfse_vitoria.tcCpfCnpj();
            // Cnpj stays Cnpj and every other choice becomes Cpf. The same mapping is used in
            // every request conversion below.
            dest.LoteRps.CpfCnpj.ItemElementName = orig.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj ? nfse_vitoria.ItemChoiceType.Cnpj : nfse_vitoria.ItemChoiceType.Cpf;
            dest.LoteRps.CpfCnpj.Item = orig.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item;
            dest.LoteRps.InscricaoMunicipal = orig.EnviarLoteRpsEnvio.LoteRps.InscricaoMunicipal;
            dest.LoteRps.QuantidadeRps = orig.EnviarLoteRpsEnvio.LoteRps.QuantidadeRps;

            // The list is sized by QuantidadeRps, not by the length of ListaRps, so the source
            // ListaRps and ComplementoServicos must each have at least that many entries. Entries
            // beyond the count are not copied, and a QuantidadeRps of 0 gives an empty list.
            dest.LoteRps.ListaRps = new nfse_vitoria.tcDeclaracaoPrestacaoServico[dest.LoteRps.QuantidadeRps];
            for (int i = 0; i < dest.LoteRps.QuantidadeRps; i++)
            {
                dest.LoteRps.ListaRps[i] = new nfse_vitoria.tcDeclaracaoPrestacaoServico();
                dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico = new nfse_vitoria.tcInfDeclaracaoPrestacaoServico();
                nfse_vitoria.tcInfDeclaracaoPrestacaoServico destInfDeclaracaoPrestacaoServico = dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico;
                nfsetipos.tcInfDeclaracaoPrestacaoServico origInfDeclaracaoPrestacaoServico = orig.EnviarLoteRpsEnvio.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico;
                destInfDeclaracaoPrestacaoServico.Rps = new nfse_vitoria.tcInfRps();
                nfse_vitoria.tcInfRps destRps = destInfDeclaracaoPrestacaoServico.Rps;
                nfsetipos.tcInfRps origRps = origInfDeclaracaoPrestacaoServico.Rps;
                destInfDeclaracaoPrestacaoServico.Competencia = origInfDeclaracaoPrestacaoServico.Competencia;
                destInfDeclaracaoPrestacaoServico.Servico = new nfse_vitoria.tcDadosServico();
                nfse_vitoria.tcDadosServico destServico = destInfDeclaracaoPrestacaoServico.Servico;
                nfsetipos.tcDadosServico origServico = origInfDeclaracaoPrestacaoServico.Servico;
                // The Rps Id is copied unchanged, so the Id that the Rps signature names comes
                // from the common request.
                destRps.Id = origRps.Id;
                destRps.IdentificacaoRps = new nfse_vitoria.tcIdentificacaoRps();
                destRps.IdentificacaoRps.Numero = origRps.IdentificacaoRps.Numero;
                destRps.IdentificacaoRps.Serie = origRps.IdentificacaoRps.Serie;
                destRps.IdentificacaoRps.Tipo = origRps.IdentificacaoRps.Tipo;
                destRps.DataEmissao = origRps.DataEmissao;
                destRps.Status = origRps.Status;
                destInfDeclaracaoPrestacaoServico.RegimeEspecialTributacaoSpecified = origInfDeclaracaoPrestacaoServico.RegimeEspecialTributacaoSpecified;
                destInfDeclaracaoPrestacaoServico.RegimeEspecialTributacao = origInfDeclaracaoPrestacaoServico.RegimeEspecialTributacao;
                destInfDeclaracaoPrestacaoServico.OptanteSimplesNacional = origInfDeclaracaoPrestacaoServico.OptanteSimplesNacional;
                destInfDeclaracaoPrestacaoServico.IncentivoFiscal = origInfDeclaracaoPrestacaoServico.IncentivoFiscal;
                destServico.Valores = new nfse_vitoria.tcValoresDeclaracaoServico();
                nfse_vitoria.tcValoresDeclaracaoServico destValores = destServico.Valores;
                nfsetipos.tcValoresDeclaracaoServico origValores = origServico.Valores;
                // Each value is copied with its Specified flag; a value whose flag is false is
                // left out of the serialized request even when it is non-zero.
                destValores.ValorServicos = origValores.ValorServicos;
                destValores.ValorDeducoes = origValores.ValorDeducoes;
                destValores.ValorDeducoesSpecified = origValores.ValorDeducoesSpecified;
                destValores.ValorPis = origValores.ValorPis;
                destValores.ValorPisSpecified = origValores.ValorPisSpecified;
                destValores.ValorCofins = origValores.ValorCofins;
                destValores.ValorCofinsSpecified = origValores.ValorCofinsSpecified;
                destValores.ValorInss = origValores.ValorInss;
                destValores.ValorInssSpecified = origValores.ValorInssSpecified;
                destValores.ValorIr = origValores.ValorIr;
                destValores.ValorIrSpecified = origValores.ValorIrSpecified;
                destValores.ValorCsll = origValores.ValorCsll;
                destValores.ValorCsllSpecified = origValores.ValorCsllSpecified;
                destValores.OutrasRetencoes = origValores.OutrasRetencoes;
                destValores.OutrasRetencoesSpecified = origValores.OutrasRetencoesSpecified;
                destValores.ValorIss = origValores.ValorIss;
                destValores.ValorIssSpecified = origValores.ValorIssSpecified;
                destValores.Aliquota = origValores.Aliquota;
                destValores.AliquotaSpecified = origValores.AliquotaSpecified;
                destValores.DescontoIncondicionado = origValores.DescontoIncondicionado;
                destValores.DescontoIncondicionadoSpecified = origValores.DescontoIncondicionadoSpecified;
                destValores.DescontoCondicionado = origValores.DescontoCondicionado;
                destValores.DescontoCondicionadoSpecified = origValores.DescontoCondicionadoSpecified;
                destServico.IssRetido = origServico.IssRetido;
                destServico.ResponsavelRetencaoSpecified = origServico.ResponsavelRetencaoSpecified;
                destServico.ResponsavelRetencao = origServico.ResponsavelRetencao;
                destServico.ItemListaServico = origServico.ItemListaServico;
                destServico.CodigoCnaeSpecified = origServico.CodigoCnaeSpecified;
                destServico.CodigoCnae = origServico.CodigoCnae;
                destServico.CodigoTributacaoMunicipio = origServico.CodigoTributacaoMunicipio;
                destServico.Discriminacao = origServico.Discriminacao;
                destServico.CodigoMunicipio = origServico.CodigoMunicipio;

                // The country code comes from the ComplementoServicos entry at the same index i;
                // when that is null, "1058" is used.
                if (orig.ComplementoServicos[i].Servico.CodigoPais != null)
                    destServico.CodigoPais = orig.ComplementoServicos[i].Servico.CodigoPais;
                else
                    destServico.CodigoPais = "1058";

                destServico.ExigibilidadeISS = origServico.ExigibilidadeISS;
                // MunicipioIncidencia is sent only for ExigibilidadeISS 1, 6 or 7, and then takes
                // the service CodigoMunicipio. Example: ExigibilidadeISS 3 leaves
                // MunicipioIncidenciaSpecified false, so the element is left out.
                destServico.MunicipioIncidenciaSpecified = false;
                if (origServico.ExigibilidadeISS == 1 || origServico.ExigibilidadeISS == 6 || origServico.ExigibilidadeISS == 7)
                {
                    destServico.MunicipioIncidenciaSpecified = true; destServico.MunicipioIncidencia = origServico.CodigoMunicipio;
                }
                destServico.NumeroProcesso = origServico.NumeroProcesso;
                // Prestador is copied with no null check, so every RPS in the source must carry a
                // provider with a CpfCnpj.
                destInfDeclaracaoPrestacaoServico.Prestador = new nfse_vitoria.tcIdentificacaoPrestador();
                destInfDeclaracaoPrestacaoServico.Prestador.CpfCnpj = new nfse_vitoria.tcCpfCnpj();
                destInfDeclaracaoPrestacaoServico.Prestador.CpfCnpj.ItemElementName = origInfDeclaracaoPrestacaoServico.Prestador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj ? nfse_vitoria.ItemChoiceType.Cnpj : nfse_vitoria.ItemChoiceType.Cpf;
                destInfDeclaracaoPrestacaoServico.Prestador.CpfCnpj.Item = origInfDeclaracaoPrestacaoServico.Prestador.CpfCnpj.Item;
                destInfDeclaracaoPrestacaoServico.Prestador.InscricaoMunicipal = origInfDeclaracaoPrestacaoServico.Prestador.InscricaoMunicipal;
                // A Tomador object is created even when the source has none; in that case it stays
                // empty.
                destInfDeclaracaoPrestacaoServico.Tomador = new nfse_vitoria.tcDadosTomador();
                nfse_vitoria.tcDadosTomador destTomador = destInfDeclaracaoPrestacaoServico.Tomador;
                nfsetipos.tcDadosTomador origTomador = origInfDeclaracaoPrestacaoServico.Tomador;
                if (origInfDeclaracaoPrestacaoServico.Tomador != null)
                {
                    if (origTomador.IdentificacaoTomador != null)
                    {
                        destTomador.IdentificacaoTomador = new nfse_vitoria.tcIdentificacaoTomador();
                        if (origTomador.IdentificacaoTomador.CpfCnpj != null)
                        {
                            destTomador.IdentificacaoTomador.CpfCnpj = new nfse_vitoria.tcCpfCnpj();
                            destTomador.IdentificacaoTomador.CpfCnpj.ItemElementName = origTomador.IdentificacaoTomador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj ? nfse_vitoria.ItemChoiceType.Cnpj : nfse_vitoria.ItemChoiceType.Cpf;
                            destTomador.IdentificacaoTomador.CpfCnpj.Item = origTomador.IdentificacaoTomador.CpfCnpj.Item;
                        }
                        destTomador.IdentificacaoTomador.InscricaoMunicipal = origTomador.IdentificacaoTomador.InscricaoMunicipal;
                    }
                    // RazaoSocial is copied whether or not IdentificacaoTomador was present.
                    destTomador.RazaoSocial = origTomador.RazaoSocial;
                    if (origTomador.Endereco != null)
                    {
                        destTomador.Endereco = new nfse_vitoria.tcEndereco();
                        destTomador.Endereco.Endereco = origTomador.Endereco.Endereco;
                        destTomador.Endereco.Numero = origTomador.Endereco.Numero;
                        destTomador.Endereco.Complemento = origTomador.Endereco.Complemento;
                        destTomador.Endereco.Bairro = origTomador.Endereco.Bairro;
                        destTomador.Endereco.CodigoMunicipioSpecified = origTomador.Endereco.CodigoMunicipioSpecified;
                        destTomador.Endereco.CodigoMunicipio = origTomador.Endereco.CodigoMunicipio;
                        destTomador.Endereco.Uf = origTomador.Endereco.Uf;

                        // The taker address gets a country code only when the service country,
                        // after trimming, is not "1058". Example: a service country of "1058"
                        // leaves Endereco.CodigoPais null, and any other code is copied untrimmed.
                        if (destServico.CodigoPais != null)
                        {
                            if (destServico.CodigoPais.Trim() != "1058")
                                destTomador.Endereco.CodigoPais = destServico.CodigoPais;
                        }

                        destTomador.Endereco.Cep = origTomador.Endereco.Cep;
                    }
                    if (origTomador.Contato != null)
                    {
                        destTomador.Contato = new nfse_vitoria.tcContato();
                        destTomador.Contato.Telefone = origTomador.Contato.Telefone;
                        destTomador.Contato.Email = origTomador.Contato.Email;
                    }
                }
                // Intermediary data is never sent, whatever the source holds.
                destInfDeclaracaoPrestacaoServico.Intermediario = null;
            }
            return dest;
        }

        //
        // Conversões do objeto da Prefeitura para o objeto da NFSE
        //
        private nfsetipos.EnviarLoteRpsResposta ConverteEnviarLoteRpsResposta(nfse_vitoria.EnviarLoteRpsResposta orig)
        {
            nfsetipos.EnviarLoteRpsResposta dest = new nfsetipos.EnviarLoteRpsResposta();
            // Items and ItemsElementName are parallel arrays of the same length, mirroring the
            // reply element by element. An entry whose choice is none of the four handled ones
            // stays null in Items and keeps the enum's default value in ItemsElementName.
            dest.Items = new object[orig.Items.Length];
            dest.ItemsElementName = new nfsetipos.ItemsChoiceType3[orig.Items.Length];
            for (int i = 0; i < orig.Items.Length; i++)
            {
                if (orig.ItemsElementName[i] == nfse_vitoria.ItemsChoiceType3.NumeroLote)
                {
                    dest.ItemsElementName[i] = nfsetipos.ItemsChoiceType3.NumeroLote;
                    dest.Items[i] = orig.Items[i];
                }
                else if (orig.ItemsElementName[i] == nfse_vitoria.ItemsChoiceType3.DataRecebimento)
                {
                    dest.ItemsElementName[i] = nfsetipos.ItemsChoiceType3.DataRecebimento;
                    dest.Items[i] = orig.Items[i];
                }
                else if (orig.ItemsElementName[i] == nfse_vitoria.ItemsChoiceType3.Protocolo)
                {
                    dest.ItemsElementName[i] = nfsetipos.ItemsChoiceType3.Protocolo;
                    dest.Items[i] = orig.Items[i];
                    // The protocol is also kept in the instance field protocolo.
                    protocolo = (string)orig.Items[i];
                }
                else if (orig.ItemsElementName[i] == nfse_vitoria.ItemsChoiceType3.ListaMensagemRetorno)
                {
                    dest.ItemsElementName[i] = nfsetipos.ItemsChoiceType3.ListaMensagemRetorno;
                    dest.Items[i] = new nfsetipos.ListaMensagemRetorno();
                    // Messages are copied into the new common list object created just above.
                    ConverteListaMensagemRetorno((nfse_vitoria.ListaMensagemRetorno)orig.Items[i], (nfsetipos.ListaMensagemRetorno)dest.Items[i]);
                }
            }
            return dest;
        }

        private nfsetipos.ConsultarLoteRpsResposta ConverteEnviarLoteRpsSincronoResposta(nfse_vitoria.EnviarLoteRpsSincronoResposta orig, string resp)
        {
            nfsetipos.ConsultarLoteRpsResposta dest = new nfsetipos.ConsultarLoteRpsResposta();
            // Sets Situacao from the kind of item: 3 for either message list and 4 when an invoice
            // list came back. orig.Item must not be null, because GetType is called on it. Only
            // one CompNfse is converted, with versao fixed at "2.00".
            if (orig.Item.GetType() == typeof(nfse_vitoria.ListaMensagemRetorno))
            {
                dest.Situacao = 3;
                dest.Item = new nfsetipos.ListaMensagemRetorno();
                ConverteListaMensagemRetorno((nfse_vitoria.ListaMensagemRetorno)orig.Item, (nfsetipos.ListaMensagemRetorno)dest.Item);
            }

            if (orig.Item.GetType() == typeof(nfse_vitoria.ListaMensagemRetornoLote))
            {
                dest.Situacao = 3;
                dest.Item = new nfsetipos.ListaMensagemRetornoLote();
                ConverteListaMensagemRetornoLote((nfse_vitoria.ListaMensagemRetornoLote)orig.Item, (nfsetipos.ListaMensagemRetornoLote)dest.Item);
            }

            if (orig.Item.GetType() == typeof(nfse_vitoria.EnviarLoteRpsSincronoRespostaListaNfse))
            {
                dest.Situacao = 4;
                dest.Item = new nfsetipos.ConsultarLoteRpsRespostaListaNfse();
                nfsetipos.tcCompNfse[] listaNfse = new nfsetipos.tcCompNfse[1];
                listaNfse[0] = new nfsetipos.tcCompNfse();
                nfse_vitoria.EnviarLoteRpsSincronoRespostaListaNfse lista = (nfse_vitoria.EnviarLoteRpsSincronoRespostaListaNfse)orig.Item;
                listaNfse[0].Nfse = new nfsetipos.tcNfse();

                listaNfse[0].Nfse.versao = "2.00";

                listaNfse[0].Nfse.InfNfse = new nfsetipos.tcInfNfse();
                nfse_vitoria.tcInfNfse nfseOrig = lista.CompNfse.Nfse.InfNfse;
                nfsetipos.tcInfNfse nfseDest = listaNfse[0].Nfse.InfNfse;

                // ConverteNfse fills the common InfNfse and also writes the invoice number into
                // gsNumeroNota.
                ConverteNfse(nfseOrig, nfseDest);

                ((nfsetipos.ConsultarLoteRpsRespostaListaNfse)dest.Item).CompNfse = listaNfse;
            }

            return dest;
        }

        public nfse_vitoria.ConsultarLoteRpsEnvio ConverteConsultarLoteRpsEnvio(nfsetipos.BeltaroConsultarLoteRpsEnvio orig)
        {
            nfse_vitoria.ConsultarLoteRpsEnvio dest = new nfse_vitoria.ConsultarLoteRpsEnvio();
            dest.Prestador = new nfse_vitoria.tcIdentificacaoPrestador();
            dest.Prestador.CpfCnpj = new nfse_vitoria.tcCpfCnpj();
            // Builds the lot query from the provider identification and the protocol, both copied
            // unchanged from the common request.
            dest.Prestador.CpfCnpj.ItemElementName = orig.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj ? nfse_vitoria.ItemChoiceType.Cnpj : nfse_vitoria.ItemChoiceType.Cpf;
            dest.Prestador.CpfCnpj.Item = orig.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item;
            dest.Prestador.InscricaoMunicipal = orig.ConsultarLoteRpsEnvio.Prestador.InscricaoMunicipal;
            dest.Protocolo = orig.ConsultarLoteRpsEnvio.Protocolo;
            return dest;
        }

        public nfsetipos.ConsultarLoteRpsResposta ConverteConsultarLoteRpsResposta(nfse_vitoria.ConsultarLoteRpsResposta orig)
        {
            nfsetipos.ConsultarLoteRpsResposta dest = new nfsetipos.ConsultarLoteRpsResposta();
            // Situacao is copied as received; after the text rewrite in BeltaroConsultarLoteRps it
            // reads 3 where the city sent exactly 1. An item has one runtime type, so at most one
            // of the branches below runs. Only CompNfse[0] of an invoice list is converted, and
            // any further invoices are dropped.
            dest.Situacao = orig.Situacao;
            if (orig.Item.GetType() == typeof(nfse_vitoria.ListaMensagemRetorno))
            {
                dest.Item = new nfsetipos.ListaMensagemRetorno();
                ConverteListaMensagemRetorno((nfse_vitoria.ListaMensagemRetorno)orig.Item, (nfsetipos.ListaMensagemRetorno)dest.Item);
            }
            if (orig.Item.GetType() == typeof(nfse_vitoria.ListaMensagemRetornoLote))
            {
                dest.Item = new nfsetipos.ListaMensagemRetornoLote();
                ConverteListaMensagemRetornoLote((nfse_vitoria.ListaMensagemRetornoLote)orig.Item, (nfsetipos.ListaMensagemRetornoLote)dest.Item);
            }
            else if (orig.Item.GetType() == typeof(nfse_vitoria.ConsultarLoteRpsRespostaListaNfse))
            {
                dest.Item = new nfsetipos.ConsultarLoteRpsRespostaListaNfse();
                nfsetipos.tcCompNfse[] listaNfse = new nfsetipos.tcCompNfse[1];
                listaNfse[0] = new nfsetipos.tcCompNfse();
                nfse_vitoria.ConsultarLoteRpsRespostaListaNfse lista = (nfse_vitoria.ConsultarLoteRpsRespostaListaNfse)orig.Item;
                listaNfse[0].Nfse = new nfsetipos.tcNfse();
                listaNfse[0].Nfse.versao = "2.00";
                listaNfse[0].Nfse.InfNfse = new nfsetipos.tcInfNfse();
                nfse_vitoria.tcInfNfse nfseOrig = lista.CompNfse[0].Nfse.InfNfse;
                nfsetipos.tcInfNfse nfseDest = listaNfse[0].Nfse.InfNfse;

                ConverteNfse(nfseOrig, nfseDest);

                ((nfsetipos.ConsultarLoteRpsRespostaListaNfse)dest.Item).CompNfse = listaNfse;
            }
            return dest;
        }

        public nfse_vitoria.ConsultarNfseRpsEnvio ConverteConsultarNfseRpsEnvio(nfsetipos.BeltaroConsultarNfseRpsEnvio orig)
        {
            nfse_vitoria.ConsultarNfseRpsEnvio dest = new nfse_vitoria.ConsultarNfseRpsEnvio();
            dest.Prestador = new nfse_vitoria.tcIdentificacaoPrestador();
            dest.Prestador.CpfCnpj = new nfse_vitoria.tcCpfCnpj();
            dest.Prestador.CpfCnpj.ItemElementName = orig.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj ? nfse_vitoria.ItemChoiceType.Cnpj : nfse_vitoria.ItemChoiceType.Cpf;
            dest.Prestador.CpfCnpj.Item = orig.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item;
            dest.Prestador.InscricaoMunicipal = orig.ConsultarNfseRpsEnvio.Prestador.InscricaoMunicipal;
            dest.IdentificacaoRps = new nfse_vitoria.tcIdentificacaoRps();
            // The RPS number passes through retornaNumeroNfse, while Serie and Tipo are copied
            // unchanged.
            dest.IdentificacaoRps.Numero = retornaNumeroNfse(orig.ConsultarNfseRpsEnvio.IdentificacaoRps.Numero);
            dest.IdentificacaoRps.Serie = orig.ConsultarNfseRpsEnvio.IdentificacaoRps.Serie;
            dest.IdentificacaoRps.Tipo = orig.ConsultarNfseRpsEnvio.IdentificacaoRps.Tipo;
            return dest;
        }

        public nfsetipos.ConsultarNfseRpsResposta ConverteConsultarNfseRpsResposta(nfse_vitoria.ConsultarNfseRpsResposta orig)
        {
            nfsetipos.ConsultarNfseRpsResposta dest = new nfsetipos.ConsultarNfseRpsResposta();

            // The item is either a message list or a single CompNfse. orig.Item must not be null,
            // since its runtime type decides the branch.
            if (orig.Item.GetType() == typeof(nfse_vitoria.ListaMensagemRetorno))
            {
                dest.Item = new nfsetipos.ListaMensagemRetorno();
                ConverteListaMensagemRetorno((nfse_vitoria.ListaMensagemRetorno)orig.Item, (nfsetipos.ListaMensagemRetorno)dest.Item);
            }

            // A single CompNfse is converted through ConverteNfse, which also sets gsNumeroNota.
            if (orig.Item.GetType() == typeof(nfse_vitoria.tcCompNfse))
            {
                nfsetipos.tcCompNfse CompNfse = new nfsetipos.tcCompNfse();
                CompNfse.Nfse = new nfsetipos.tcNfse();
                CompNfse.Nfse.InfNfse = new nfsetipos.tcInfNfse();
                nfse_vitoria.tcInfNfse nfseOrig = ((nfse_vitoria.tcCompNfse)orig.Item).Nfse.InfNfse;
                nfsetipos.tcInfNfse nfseDest = CompNfse.Nfse.InfNfse;

                ConverteNfse(nfseOrig, nfseDest);

                dest.Item = CompNfse;
            }

            return dest;
        }

        public nfse_vitoria.ConsultarNfseFaixaEnvio ConverteConsultarNfseEnvio(nfsetipos.BeltaroConsultarNfseEnvio orig)
        {
            nfse_vitoria.ConsultarNfseFaixaEnvio dest = new nfse_vitoria.ConsultarNfseFaixaEnvio();
            dest.Prestador = new nfse_vitoria.tcIdentificacaoPrestador();
            dest.Prestador.CpfCnpj = new nfse_vitoria.tcCpfCnpj();
            dest.Prestador.CpfCnpj.ItemElementName = orig.ConsultarNfseFaixaEnvio.Prestador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj ? nfse_vitoria.ItemChoiceType.Cnpj : nfse_vitoria.ItemChoiceType.Cpf;
            dest.Prestador.CpfCnpj.Item = orig.ConsultarNfseFaixaEnvio.Prestador.CpfCnpj.Item;
            dest.Prestador.InscricaoMunicipal = orig.ConsultarNfseFaixaEnvio.Prestador.InscricaoMunicipal;
            dest.Faixa = new nfse_vitoria.ConsultarNfseFaixaEnvioFaixa();

            //Grava ou carrega o parâmetro NumeroNotaPrefeitura existente no ArquivoIni
            //Se esse parâmetro for informado, consulta pela 'Nota inicial' na prefeitura
            //Senão, pela última nota emitida
            if (!Funcoes.FunGenericas.CarregaParamNumeroNotaPrefeitura(orig.ConsultarNfseFaixaEnvio.Prestador.CpfCnpj.Item))
            {
                // The number goes through retornaNumeroNfse only when
                // CarregaParamNumeroNotaPrefeitura returns false; otherwise it is sent as given.
                dest.Faixa.NumeroNfseInicial = retornaNumeroNfse(orig.ConsultarNfseFaixaEnvio.Faixa.NumeroNfseInicial);
            }
            else dest.Faixa.NumeroNfseInicial= orig.ConsultarNfseFaixaEnvio.Faixa.NumeroNfseInicial;
           
            // Final equals initial, so the range covers exactly one invoice number. Example: an
            // initial number of "123" asks for 123 through 123.
            dest.Faixa.NumeroNfseFinal = dest.Faixa.NumeroNfseInicial;
            // Pagina is copied unchanged from the common request.
            dest.Pagina = orig.ConsultarNfseFaixaEnvio.Pagina;
            return dest;
        }

        public nfsetipos.ConsultarNfseFaixaResposta ConverteConsultarNfseResposta(nfse_vitoria.ConsultarNfseFaixaResposta orig)
        {
            // Converts either a message list or the first CompNfse of an invoice list, with versao
            // fixed at "2.00". Both checks are separate ifs on the runtime type of orig.Item,
            // which must not be null.
            nfsetipos.ConsultarNfseFaixaResposta dest = new nfsetipos.ConsultarNfseFaixaResposta();

            if (orig.Item.GetType() == typeof(nfse_vitoria.ListaMensagemRetorno))
            {
                dest.Item = new nfsetipos.ListaMensagemRetorno();
                ConverteListaMensagemRetorno((nfse_vitoria.ListaMensagemRetorno)orig.Item, (nfsetipos.ListaMensagemRetorno)dest.Item);
            }

            if (orig.Item.GetType() == typeof(nfse_vitoria.ConsultarNfseFaixaRespostaListaNfse))
            {
                dest.Item = new nfsetipos.ConsultarNfseFaixaRespostaListaNfse();
                nfsetipos.tcCompNfse[] listaNfse = new nfsetipos.tcCompNfse[1];
                listaNfse[0] = new nfsetipos.tcCompNfse();
                nfse_vitoria.ConsultarNfseFaixaRespostaListaNfse lista = (nfse_vitoria.ConsultarNfseFaixaRespostaListaNfse)orig.Item;
                listaNfse[0].Nfse = new nfsetipos.tcNfse();
                listaNfse[0].Nfse.versao = "2.00";
                listaNfse[0].Nfse.InfNfse = new nfsetipos.tcInfNfse();
                nfse_vitoria.tcInfNfse nfseOrig = lista.CompNfse[0].Nfse.InfNfse;
                nfsetipos.tcInfNfse nfseDest = listaNfse[0].Nfse.InfNfse;

                ConverteNfse(nfseOrig, nfseDest);

                ((nfsetipos.ConsultarNfseFaixaRespostaListaNfse)dest.Item).CompNfse = listaNfse;
            }

            return dest;
        }

        public nfse_vitoria.CancelarNfseEnvio ConverteCancelarNfseEnvio(nfsetipos.BeltaroCancelarNfseEnvio orig)
        {
            nfse_vitoria.CancelarNfseEnvio dest = new nfse_vitoria.CancelarNfseEnvio();
            dest.Pedido = new nfse_vitoria.tcPedidoCancelamento();
            dest.Pedido.InfPedidoCancelamento = new nfse_vitoria.tcInfPedidoCancelamento();
            // The Id is copied unchanged; it is the value the InfPedidoCancelamento signature
            // refers to.
            dest.Pedido.InfPedidoCancelamento.Id = orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.Id;
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse = new nfse_vitoria.tcIdentificacaoNfse();
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj = new nfse_vitoria.tcCpfCnpj();
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.ItemElementName = orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj ? nfse_vitoria.ItemChoiceType.Cnpj : nfse_vitoria.ItemChoiceType.Cpf;
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item = orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item;

            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal = orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal;
            // The invoice number goes through retornaNumeroNfse, so a long number from the common
            // request is cut and stripped of leading zeros before sending.
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero = retornaNumeroNfse(orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero);
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio = orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio;
            dest.Pedido.InfPedidoCancelamento.CodigoCancelamento = orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.CodigoCancelamento;
            // CodigoCancelamentoSpecified is always true, so the cancellation code element is
            // always written.
            dest.Pedido.InfPedidoCancelamento.CodigoCancelamentoSpecified = true;
            return dest;
        }

        public nfsetipos.CancelarNfseResposta ConverteCancelarNfseResposta(nfse_vitoria.CancelarNfseResposta orig)
        {
            // Turns a deserialized cancellation reply into the common type. A message list is
            // copied as is. A tcRetCancelamento without NfseCancelamento makes the method return
            // with no Item.
            nfsetipos.CancelarNfseResposta dest = new nfsetipos.CancelarNfseResposta();

            if (orig.Item.GetType() == typeof(nfse_vitoria.ListaMensagemRetorno))
            {
                dest.Item = new nfsetipos.ListaMensagemRetorno();
                ConverteListaMensagemRetorno((nfse_vitoria.ListaMensagemRetorno)orig.Item, (nfsetipos.ListaMensagemRetorno)dest.Item);
            }

            if (orig.Item.GetType() == typeof(nfse_vitoria.tcRetCancelamento))
            {
                nfse_vitoria.tcRetCancelamento origRet = (nfse_vitoria.tcRetCancelamento)orig.Item;
                if (origRet.NfseCancelamento == null) return dest;

                nfsetipos.RetCancelamento destRet = new nfsetipos.RetCancelamento();
                // The common reply always holds exactly one cancellation entry, with versao fixed
                // at "2.00".
                destRet.NfseCancelamento = new nfsetipos.tcCancelamentoNfse[1];
                destRet.NfseCancelamento[0] = new nfsetipos.tcCancelamentoNfse();
                destRet.NfseCancelamento[0].versao = "2.00";
                nfsetipos.tcConfirmacaoCancelamento destConfirmacao = new nfsetipos.tcConfirmacaoCancelamento();
                nfse_vitoria.tcCancelamentoNfse origCancelamentoNfse = origRet.NfseCancelamento;
                nfse_vitoria.tcConfirmacaoCancelamento origConfirmacao = origCancelamentoNfse.Confirmacao;
                // The request part of the confirmation is copied only when both Pedido and
                // InfPedidoCancelamento exist. Confirmacao itself must not be null, and DataHora
                // is copied either way.
                if (origConfirmacao.Pedido != null && origConfirmacao.Pedido.InfPedidoCancelamento != null)
                {
                    destConfirmacao.Pedido = new nfsetipos.tcPedidoCancelamento();
                    destConfirmacao.Pedido.InfPedidoCancelamento = new nfsetipos.tcInfPedidoCancelamento();
                    nfsetipos.tcInfPedidoCancelamento destInfPedidoCancelamento = destConfirmacao.Pedido.InfPedidoCancelamento;
                    nfse_vitoria.tcInfPedidoCancelamento origInfPedidoCancelamento = origConfirmacao.Pedido.InfPedidoCancelamento;
                    destInfPedidoCancelamento.Id = origInfPedidoCancelamento.Id;
                    destInfPedidoCancelamento.CodigoCancelamento = origInfPedidoCancelamento.CodigoCancelamento;
                    destInfPedidoCancelamento.CodigoCancelamentoSpecified = true;
                    if (origInfPedidoCancelamento.IdentificacaoNfse != null)
                    {
                        destInfPedidoCancelamento.IdentificacaoNfse = new nfsetipos.tcIdentificacaoNfse();
                        if (origInfPedidoCancelamento.IdentificacaoNfse.CpfCnpj != null)
                        {
                            destInfPedidoCancelamento.IdentificacaoNfse.CpfCnpj = new nfsetipos.tcCpfCnpj();
                            // The choice is set to Cnpj, whatever the city reply holds.
                            destInfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.ItemElementName = nfsetipos.ItemChoiceType.Cnpj;
                            destInfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item = origInfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item;
                        }
                        destInfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal = origInfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal;
                        destInfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio = origInfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio;
                        destInfPedidoCancelamento.IdentificacaoNfse.Numero = origInfPedidoCancelamento.IdentificacaoNfse.Numero;
                    }
                }
                destConfirmacao.DataHora = origConfirmacao.DataHora;
                destRet.NfseCancelamento[0].Confirmacao = destConfirmacao;
                dest.Item = destRet;
            }

            return dest;
        }

        private void ConverteListaMensagemRetorno(nfse_vitoria.ListaMensagemRetorno orig, nfsetipos.ListaMensagemRetorno dest)
        {
            // An empty or missing message array returns early and leaves dest.MensagemRetorno as
            // it was. Otherwise every message is copied with its Codigo, Mensagem and Correcao.
            if (orig.MensagemRetorno == null || orig.MensagemRetorno.Length == 0) return;
            dest.MensagemRetorno = new nfsetipos.tcMensagemRetorno[orig.MensagemRetorno.Length];
            for (int i = 0; i < orig.MensagemRetorno.Length; i++)
            {
                dest.MensagemRetorno[i] = new nfsetipos.tcMensagemRetorno();
                dest.MensagemRetorno[i].Codigo = orig.MensagemRetorno[i].Codigo;
                dest.MensagemRetorno[i].Mensagem = orig.MensagemRetorno[i].Mensagem;
                dest.MensagemRetorno[i].Correcao = orig.MensagemRetorno[i].Correcao;
            }
        }

        private void ConverteListaMensagemRetornoLote(nfse_vitoria.ListaMensagemRetornoLote orig, nfsetipos.ListaMensagemRetornoLote dest)
        {
            // Same early return as ConverteListaMensagemRetorno. Each lot message must carry an
            // IdentificacaoRps, whose number, series and type are copied along with the code and
            // text.
            if (orig.MensagemRetorno == null || orig.MensagemRetorno.Length == 0) return;
            dest.MensagemRetorno = new nfsetipos.tcMensagemRetornoLote[orig.MensagemRetorno.Length];
            for (int i = 0; i < orig.MensagemRetorno.Length; i++)
            {
                dest.MensagemRetorno[i] = new nfsetipos.tcMensagemRetornoLote();
                dest.MensagemRetorno[i].IdentificacaoRps = new nfsetipos.tcIdentificacaoRps();
                dest.MensagemRetorno[i].IdentificacaoRps.Numero = orig.MensagemRetorno[i].IdentificacaoRps.Numero;
                dest.MensagemRetorno[i].IdentificacaoRps.Serie = orig.MensagemRetorno[i].IdentificacaoRps.Serie;
                dest.MensagemRetorno[i].IdentificacaoRps.Tipo = orig.MensagemRetorno[i].IdentificacaoRps.Tipo;
                dest.MensagemRetorno[i].Codigo = orig.MensagemRetorno[i].Codigo;
                dest.MensagemRetorno[i].Mensagem = orig.MensagemRetorno[i].Mensagem;
            }
        }

        private void ConverteNfse(nfse_vitoria.tcInfNfse nfseOrig, nfsetipos.tcInfNfse nfseDest)
        {
            nfseDest.Id = nfseOrig.Id;
            // Copies a city invoice into the common tcInfNfse. Besides filling nfseDest, it writes
            // the invoice number into gsNumeroNota, which is how the query methods learn that the
            // reply held an invoice to store.
            nfseDest.Numero = nfseOrig.Numero;
            //GRAVAR XML PREFEITURA
            gsNumeroNota = nfseOrig.Numero;
            nfseDest.CodigoVerificacao = nfseOrig.CodigoVerificacao;
            nfseDest.DataEmissao = nfseOrig.DataEmissao;
            // Substituted-invoice and extra-information fields are always left null.
            nfseDest.NfseSubstituida = null;
            nfseDest.OutrasInformacoes = null;

            // Invoice totals are copied only when the reply has them, together with their
            // Specified flags.
            if (nfseOrig.ValoresNfse != null)
            {
                nfseDest.ValoresNfse = new nfsetipos.tcValoresNfse();
                nfseDest.ValoresNfse.BaseCalculo = nfseOrig.ValoresNfse.BaseCalculo;
                nfseDest.ValoresNfse.BaseCalculoSpecified = nfseOrig.ValoresNfse.BaseCalculoSpecified;
                nfseDest.ValoresNfse.Aliquota = nfseOrig.ValoresNfse.Aliquota;
                nfseDest.ValoresNfse.AliquotaSpecified = nfseOrig.ValoresNfse.AliquotaSpecified;
                nfseDest.ValoresNfse.ValorIss = nfseOrig.ValoresNfse.ValorIss;
                nfseDest.ValoresNfse.ValorIssSpecified = nfseOrig.ValoresNfse.ValorIssSpecified;
                nfseDest.ValoresNfse.ValorLiquidoNfse = nfseOrig.ValoresNfse.ValorLiquidoNfse;
            }
            // ValorCredito is copied with its flag even when ValoresNfse is absent.
            nfseDest.ValorCredito = nfseOrig.ValorCredito;
            nfseDest.ValorCreditoSpecified = nfseOrig.ValorCreditoSpecified;
            // The provider address is copied only when both the address object and its street text
            // exist. PrestadorServico itself must not be null, since its Endereco is read here.
            if (nfseOrig.PrestadorServico.Endereco != null && nfseOrig.PrestadorServico.Endereco.Endereco != null)
            {
                nfseDest.EnderecoPrestadorServico = new nfsetipos.tcEndereco();
                nfseDest.EnderecoPrestadorServico.Endereco = nfseOrig.PrestadorServico.Endereco.Endereco;
                nfseDest.EnderecoPrestadorServico.Numero = nfseOrig.PrestadorServico.Endereco.Numero;
                nfseDest.EnderecoPrestadorServico.Complemento = nfseOrig.PrestadorServico.Endereco.Complemento;
                nfseDest.EnderecoPrestadorServico.Bairro = nfseOrig.PrestadorServico.Endereco.Bairro;
                nfseDest.EnderecoPrestadorServico.CodigoMunicipioSpecified = nfseOrig.PrestadorServico.Endereco.CodigoMunicipioSpecified;
                nfseDest.EnderecoPrestadorServico.CodigoMunicipio = nfseOrig.PrestadorServico.Endereco.CodigoMunicipio;
                nfseDest.EnderecoPrestadorServico.Uf = nfseOrig.PrestadorServico.Endereco.Uf;
                if (nfseOrig.PrestadorServico.Endereco.CodigoPais != null)
                {
                    // The country code is text in the city type and an int in the common one. Text
                    // that int.Parse rejects is logged, and CodigoPais keeps its initial value.
                    try { nfseDest.EnderecoPrestadorServico.CodigoPais = int.Parse(nfseOrig.PrestadorServico.Endereco.CodigoPais); }
                    catch { Log.WriteLine("ERRO: CodigoPais do tomador não informado."); }
                }
                nfseDest.EnderecoPrestadorServico.Cep = nfseOrig.PrestadorServico.Endereco.Cep;
            }

            // The generating body's municipality and state are copied only when the reply includes
            // OrgaoGerador.
            if (nfseOrig.OrgaoGerador != null)
            {
                nfseDest.OrgaoGerador = new nfsetipos.tcIdentificacaoOrgaoGerador();
                nfseDest.OrgaoGerador.CodigoMunicipio = nfseOrig.OrgaoGerador.CodigoMunicipio;
                nfseDest.OrgaoGerador.Uf = nfseOrig.OrgaoGerador.Uf;
            }

            // Without a declaration the method stops here, so only the invoice header, totals,
            // provider address and generating body are filled.
            if (nfseOrig.DeclaracaoPrestacaoServico == null) return;

            nfseDest.DeclaracaoPrestacaoServico = new nfsetipos.tcDeclaracaoPrestacaoServico();
            nfseDest.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico = new nfsetipos.tcInfDeclaracaoPrestacaoServico();
            nfsetipos.tcInfDeclaracaoPrestacaoServico dest = nfseDest.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico;
            nfse_vitoria.tcInfDeclaracaoPrestacaoServico orig = nfseOrig.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico;

            // Rps and its IdentificacaoRps must exist in the city declaration, because they are
            // read without null checks.
            dest.Rps = new nfsetipos.tcInfRps();
            dest.Rps.IdentificacaoRps = new nfsetipos.tcIdentificacaoRps();
            dest.Rps.IdentificacaoRps.Numero = orig.Rps.IdentificacaoRps.Numero;
            dest.Rps.IdentificacaoRps.Serie = orig.Rps.IdentificacaoRps.Serie;
            dest.Rps.IdentificacaoRps.Tipo = orig.Rps.IdentificacaoRps.Tipo;
            dest.Rps.DataEmissao = orig.Rps.DataEmissao;
            // Rps Status is set to 1 whatever the city reply holds, and RpsSubstituido is left
            // null.
            dest.Rps.Status = 1;
            dest.Rps.RpsSubstituido = null;
            // Competencia is copied after the text cleanup in the callers has already removed a
            // midnight time suffix.
            dest.Competencia = orig.Competencia;

            if (orig.Servico != null)
            {
                dest.Servico = new nfsetipos.tcDadosServico();
                nfse_vitoria.tcDadosServico origServico = orig.Servico;
                nfsetipos.tcDadosServico destServico = dest.Servico;

                if (origServico.Valores != null)
                {
                    dest.Servico.Valores = new nfsetipos.tcValoresDeclaracaoServico();
                    nfse_vitoria.tcValoresDeclaracaoServico origValores = origServico.Valores;
                    nfsetipos.tcValoresDeclaracaoServico destValores = destServico.Valores;
                    destValores.ValorServicos = origValores.ValorServicos;
                    destValores.ValorDeducoesSpecified = origValores.ValorDeducoesSpecified; destValores.ValorDeducoes = origValores.ValorDeducoes;
                    destValores.ValorPisSpecified = origValores.ValorPisSpecified; destValores.ValorPis = origValores.ValorPis;
                    destValores.ValorCofinsSpecified = origValores.ValorCofinsSpecified; destValores.ValorCofins = origValores.ValorCofins;
                    destValores.ValorInssSpecified = origValores.ValorInssSpecified; destValores.ValorInss = origValores.ValorInss;
                    destValores.ValorIrSpecified = origValores.ValorIrSpecified; destValores.ValorIr = origValores.ValorIr;
                    destValores.ValorCsllSpecified = origValores.ValorCsllSpecified; destValores.ValorCsll = origValores.ValorCsll;
                    destValores.OutrasRetencoesSpecified = origValores.OutrasRetencoesSpecified; destValores.OutrasRetencoes = origValores.OutrasRetencoes;
                    destValores.ValorIssSpecified = origValores.ValorIssSpecified; destValores.ValorIss = origValores.ValorIss;
                    destValores.AliquotaSpecified = origValores.AliquotaSpecified; destValores.Aliquota = origValores.Aliquota;
                    destValores.DescontoIncondicionadoSpecified = origValores.DescontoIncondicionadoSpecified; destValores.DescontoIncondicionado = origValores.DescontoIncondicionado;
                    destValores.DescontoCondicionadoSpecified = origValores.DescontoCondicionadoSpecified; destValores.DescontoCondicionado = origValores.DescontoCondicionado;
                }
                destServico.IssRetido = origServico.IssRetido;
                destServico.ResponsavelRetencaoSpecified = origServico.ResponsavelRetencaoSpecified;
                destServico.ResponsavelRetencao = origServico.ResponsavelRetencao;
                destServico.ItemListaServico = origServico.ItemListaServico;
                destServico.CodigoCnaeSpecified = origServico.CodigoCnaeSpecified;
                destServico.CodigoCnae = origServico.CodigoCnae;
                destServico.CodigoTributacaoMunicipio = origServico.CodigoTributacaoMunicipio;
                destServico.Discriminacao = origServico.Discriminacao;
                destServico.CodigoMunicipio = origServico.CodigoMunicipio;
                // The service fields, including the country and incidence municipality, are copied
                // as received, with no default country applied.
                destServico.CodigoPais = origServico.CodigoPais;
                destServico.ExigibilidadeISS = origServico.ExigibilidadeISS;
                destServico.MunicipioIncidenciaSpecified = origServico.MunicipioIncidenciaSpecified;
                destServico.MunicipioIncidencia = origServico.MunicipioIncidencia;
                destServico.NumeroProcesso = origServico.NumeroProcesso;
            }

            if (orig.Prestador != null)
            {
                dest.Prestador = new nfsetipos.tcIdentificacaoPrestador();
                dest.Prestador.CpfCnpj = new nfsetipos.tcCpfCnpj();
                // The provider identification is always marked as Cnpj in the common type.
                dest.Prestador.CpfCnpj.ItemElementName = nfsetipos.ItemChoiceType.Cnpj;
                dest.Prestador.CpfCnpj.Item = orig.Prestador.CpfCnpj.Item;
                dest.Prestador.InscricaoMunicipal = orig.Prestador.InscricaoMunicipal;
            }

            if (orig.Tomador != null)
            {
                dest.Tomador = new nfsetipos.tcDadosTomador();
                dest.Tomador.IdentificacaoTomador = new nfsetipos.tcIdentificacaoTomador();
                dest.Tomador.IdentificacaoTomador.CpfCnpj = new nfsetipos.tcCpfCnpj();
                // When a Tomador exists, its IdentificacaoTomador and CpfCnpj must exist too. Cpf
                // stays Cpf and every other choice becomes Cnpj, the reverse of the default used
                // in the request conversions.
                dest.Tomador.IdentificacaoTomador.CpfCnpj.ItemElementName = orig.Tomador.IdentificacaoTomador.CpfCnpj.ItemElementName == nfse_vitoria.ItemChoiceType.Cpf ? nfsetipos.ItemChoiceType.Cpf : nfsetipos.ItemChoiceType.Cnpj;
                dest.Tomador.IdentificacaoTomador.CpfCnpj.Item = orig.Tomador.IdentificacaoTomador.CpfCnpj.Item;
                dest.Tomador.IdentificacaoTomador.InscricaoMunicipal = orig.Tomador.IdentificacaoTomador.InscricaoMunicipal;
                // RazaoSocial is copied whether or not the reply includes an address or contact.
                dest.Tomador.RazaoSocial = orig.Tomador.RazaoSocial;

                if (orig.Tomador.Endereco != null)
                {
                    dest.Tomador.Endereco = new nfsetipos.tcEndereco();
                    dest.Tomador.Endereco.Endereco = orig.Tomador.Endereco.Endereco;
                    dest.Tomador.Endereco.Numero = orig.Tomador.Endereco.Numero;
                    dest.Tomador.Endereco.Complemento = orig.Tomador.Endereco.Complemento;
                    dest.Tomador.Endereco.Bairro = orig.Tomador.Endereco.Bairro;
                    dest.Tomador.Endereco.CodigoMunicipioSpecified = orig.Tomador.Endereco.CodigoMunicipioSpecified;
                    dest.Tomador.Endereco.CodigoMunicipio = orig.Tomador.Endereco.CodigoMunicipio;
                    dest.Tomador.Endereco.Uf = orig.Tomador.Endereco.Uf;
                    if (orig.Tomador.Endereco.CodigoPais != null)
                    {
                        // Example: "1058" parses to 1058, which is above zero, so
                        // CodigoPaisSpecified becomes true. Text that fails to parse is logged,
                        // and Specified is then set only if the value left in CodigoPais is above
                        // zero.
                        try { dest.Tomador.Endereco.CodigoPais = int.Parse(orig.Tomador.Endereco.CodigoPais); }
                        catch { Log.WriteLine("ERRO: CodigoPais do tomador não informado."); }
                    }
                    if (orig.Tomador.Endereco.CodigoPais != null && dest.Tomador.Endereco.CodigoPais > 0) dest.Tomador.Endereco.CodigoPaisSpecified = true;
                    dest.Tomador.Endereco.Cep = orig.Tomador.Endereco.Cep;
                }

                // Contact data is copied only when the reply has a Contato element.
                if (orig.Tomador.Contato != null)
                {
                    dest.Tomador.Contato = new nfsetipos.tcContato();
                    dest.Tomador.Contato.Email = orig.Tomador.Contato.Email;
                    dest.Tomador.Contato.Telefone = orig.Tomador.Contato.Telefone;
                }
            }
            dest.Intermediario = null;
            dest.ConstrucaoCivil = null;
            // Intermediary and civil-construction data are never carried over; the tax regime is
            // copied with its Specified flag, and the Simples Nacional and incentive flags as
            // received.
            dest.RegimeEspecialTributacaoSpecified = orig.RegimeEspecialTributacaoSpecified;
            dest.RegimeEspecialTributacao = orig.RegimeEspecialTributacao;
            dest.OptanteSimplesNacional = orig.OptanteSimplesNacional;
            dest.IncentivoFiscal = orig.IncentivoFiscal;
        }
    }
}
