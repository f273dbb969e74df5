using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using Funcoes;

// The framework's common parts: the interface the host program calls, and the signing,
// validation and storage the plug-in relies on.
namespace nfsecomum
{
    public interface IPluginSolucao
    {
        void Versao(ref string versao);
        void RetornaURLs(ref string producao, ref string homologacao);
        void BeltaroEnviarLoteRps(nfsetipos.BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
        void BeltaroEnviarLoteRpsSincrono(nfsetipos.BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, int tentativas, int intervalo, ref string resposta);
        void BeltaroConsultarLoteRps(nfsetipos.BeltaroConsultarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
        void BeltaroConsultarNfseRps(nfsetipos.BeltaroConsultarNfseRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
        void BeltaroConsultarNfse(nfsetipos.BeltaroConsultarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
        void BeltaroCancelarNfse(nfsetipos.BeltaroCancelarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
    }

    public static class Rotinas
    {
        /// <summary>
        /// The reply the host gets for an operation the plug-in lacks: a common
        /// ListaMensagemRetorno naming the operation.
        /// </summary>
        public static string OperacaoNaoImplementada(string operacao)
        {
            nfsetipos.ListaMensagemRetorno lista = new nfsetipos.ListaMensagemRetorno();
            lista.MensagemRetorno = new nfsetipos.tcMensagemRetorno[1];
            lista.MensagemRetorno[0] = new nfsetipos.tcMensagemRetorno();
            lista.MensagemRetorno[0].Codigo = "999";
            lista.MensagemRetorno[0].Mensagem = "Operação " + operacao + " não implementada para este município.";
            StringWriter texto = new StringWriter();
            new XmlSerializer(typeof(nfsetipos.ListaMensagemRetorno)).Serialize(texto, lista);
            return texto.ToString();
        }
    }

    public static class AssinadorXml
    {
        /// <summary>
        /// Signs every element named tag that carries the attribute atributoId with an enveloped
        /// XML-DSig signature (RSA-SHA1, SHA1 digest, C14N). The Signature goes after the
        /// ancestor named tagIrma when one is given, else after the signed element.
        /// </summary>
        public static void AssinaXML(X509Certificate2 certificado, string tag, string atributoId, string tagIrma, ref XmlDocument doc)
        {
            // The list is copied first: each signature added changes the document.
            List<XmlElement> elementos = new List<XmlElement>();
            foreach (XmlElement elemento in doc.GetElementsByTagName(tag, "*"))
                if (elemento.HasAttribute(atributoId)) elementos.Add(elemento);

            foreach (XmlElement elemento in elementos)
            {
                SignedXml signedXml = new SignedXml(doc);
                signedXml.SigningKey = certificado.GetRSAPrivateKey();
                signedXml.SignedInfo.SignatureMethod = SignedXml.XmlDsigRSASHA1Url;
                Reference referencia = new Reference("#" + elemento.GetAttribute(atributoId));
                referencia.DigestMethod = SignedXml.XmlDsigSHA1Url;
                referencia.AddTransform(new XmlDsigEnvelopedSignatureTransform());
                referencia.AddTransform(new XmlDsigC14NTransform());
                signedXml.AddReference(referencia);
                signedXml.KeyInfo = new KeyInfo();
                signedXml.KeyInfo.AddClause(new KeyInfoX509Data(certificado));
                signedXml.ComputeSignature();

                XmlNode irma = elemento;
                while (tagIrma != null && irma.LocalName != tagIrma) irma = irma.ParentNode;
                irma.ParentNode.InsertAfter(doc.ImportNode(signedXml.GetXml(), true), irma);
            }
        }
    }

    public static class ValidadorXml
    {
        /// <summary>
        /// Validates doc against the schema file in the plug-in's folder and throws one exception
        /// listing every error.
        /// </summary>
        public static void ValidaXML(string ns, string arquivoXsd, XmlDocument doc)
        {
            XmlSchemaSet esquemas = new XmlSchemaSet();
            esquemas.Add(ns, Path.Combine(Path.GetDirectoryName(typeof(ValidadorXml).Assembly.Location), arquivoXsd));
            doc.Schemas = esquemas;
            StringBuilder erros = new StringBuilder();
            doc.Validate((origem, e) => erros.AppendLine(e.Message));
            if (erros.Length > 0)
                throw new XmlSchemaValidationException("XML inválido segundo " + arquivoXsd + ":\r\n" + erros);
        }
    }

    /// <summary>
    /// Stores the city's XML in XmlPrefeitura/CNPJ/ in the program's folder, one file per kind
    /// of reply and NFS-e number; a later reply of the same kind replaces it.
    /// </summary>
    public static class GravaXmlPrefeitura
    {
        public static readonly string Pasta = Path.Combine(AppContext.BaseDirectory, "XmlPrefeitura");

        public static void GravaXmlPrefeituraConsulta(string cnpj, string numeroNota, string xml)
        {
            Grava("Consulta", cnpj, numeroNota, xml);
        }

        public static void GravaXmlPrefeituraCancelamento(string cnpj, string numeroNota, string xml)
        {
            Grava("Cancelamento", cnpj, numeroNota, xml);
        }

        private static void Grava(string tipo, string cnpj, string numeroNota, string xml)
        {
            string pasta = Path.Combine(Pasta, cnpj);
            Directory.CreateDirectory(pasta);
            string arquivo = Path.Combine(pasta, tipo + "_" + numeroNota + ".xml");
            File.WriteAllText(arquivo, xml);
            Log.WriteLine("XML da prefeitura gravado em " + arquivo);
        }
    }
}
