/*
 * Tests the plugin's number rule, its converters between the generic nfsetipos types and the
 * nfse_vitoria ones, the XML signing of a converted lot, and how the generated web service proxy
 * reports a SOAP fault. The converter tests feed either the sample enviar.xml or inline XML
 * through Le, which is imported statically from Ambiente, and read back the typed result. The
 * signing and fault tests each open an Ambiente in a using block. That Ambiente supplies the
 * certificate or the server URL and is disposed when the test ends.
 */
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography.Xml;
using System.Xml;
using System.Xml.Serialization;
using nfsecomum;
using Xunit;
using static plugin_vitoria.Tests.Ambiente;

namespace plugin_vitoria.Tests
{
    /// <summary>
    /// The rules under the jobs: the number rule, the converters, the signature and the web
    /// service client's error path.
    /// </summary>
    public class ConversoesTests
    {
        /// <summary>
        /// xUnit makes a new instance of the class for each test method, so every test gets its own
        /// plugin instance.
        /// </summary>
        private readonly plugins.plugin_vitoria plugin = new plugins.plugin_vitoria();

        /// <summary>
        /// Reads the sample file, deserializes it into the generic lot type and converts it. The
        /// conversion test and the signing test both start from this same lot.
        /// </summary>
        private nfse_vitoria.EnviarLoteRpsEnvio LoteDeExemplo()
        {
            return plugin.ConverteEnviarLoteRpsEnvio(Le<nfsetipos.BeltaroEnviarLoteRpsEnvio>(File.ReadAllText(Ambiente.Amostra("enviar.xml"))));
        }

        [Fact]
        public void RetornaNumeroNfse()
        {
            // Per these cases, "201500000042" and "00042" both give "42", and null or empty input
            // gives "0" instead of throwing.
            Assert.Equal("42", plugin.retornaNumeroNfse("201500000042"));
            Assert.Equal("42", plugin.retornaNumeroNfse("00042"));
            Assert.Equal("0", plugin.retornaNumeroNfse(null));
            Assert.Equal("0", plugin.retornaNumeroNfse(""));
        }

        [Fact]
        public void ConverteEnviarLoteRpsEnvio()
        {
            nfse_vitoria.tcLoteRps lote = LoteDeExemplo().LoteRps;
            nfse_vitoria.tcInfDeclaracaoPrestacaoServico rps1 = lote.ListaRps[0].InfDeclaracaoPrestacaoServico;
            nfse_vitoria.tcInfDeclaracaoPrestacaoServico rps2 = lote.ListaRps[1].InfDeclaracaoPrestacaoServico;

            // The lot's CpfCnpj choice must come out as Cnpj and the first taker's as Cpf, so the
            // choice is set for each value.
            Assert.Equal(nfse_vitoria.ItemChoiceType.Cnpj, lote.CpfCnpj.ItemElementName);
            Assert.Equal(nfse_vitoria.ItemChoiceType.Cpf, rps1.Tomador.IdentificacaoTomador.CpfCnpj.ItemElementName);
            Assert.Equal("12345678909", rps1.Tomador.IdentificacaoTomador.CpfCnpj.Item);
            Assert.Equal("rps1", rps1.Rps.Id);
            // With XmlSerializer, an optional value type is written only when its Specified flag
            // is true, so without the flag the value would be lost on serialization.
            Assert.True(rps1.Servico.ResponsavelRetencaoSpecified);
            // ExigibilidadeISS 1 sends the service's city as MunicipioIncidencia; 4 sends none.
            Assert.True(rps1.Servico.MunicipioIncidenciaSpecified);
            // With ExigibilidadeISS 1 the value must arrive as this int and the flag must be set;
            // rps2 must have no value at all.
            Assert.Equal(3205309, rps1.Servico.MunicipioIncidencia);
            Assert.False(rps2.Servico.MunicipioIncidenciaSpecified);
            // No country in ComplementoServicos: 1058.
            Assert.Equal("1058", rps2.Servico.CodigoPais);
            // A taker with no identification must stay null rather than become an empty element.
            Assert.Null(rps2.Tomador.IdentificacaoTomador);
        }

        [Fact]
        public void ConverteRespostaComNfse()
        {
            nfsetipos.ConsultarNfseRpsResposta resposta = plugin.ConverteConsultarNfseRpsResposta(Le<nfse_vitoria.ConsultarNfseRpsResposta>(
                "<ConsultarNfseRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><CompNfse><Nfse><InfNfse><Numero>7</Numero>" +
                "<DataEmissao>2026-12-15T10:00:00</DataEmissao><PrestadorServico/><DeclaracaoPrestacaoServico><InfDeclaracaoPrestacaoServico>" +
                "<Rps><IdentificacaoRps><Numero>3</Numero><Serie>A</Serie><Tipo>1</Tipo></IdentificacaoRps><DataEmissao>2026-12-15</DataEmissao></Rps>" +
                "<Competencia>2026-12-15</Competencia><Servico><Valores><ValorServicos>10</ValorServicos></Valores><IssRetido>1</IssRetido>" +
                "<ResponsavelRetencao>2</ResponsavelRetencao></Servico></InfDeclaracaoPrestacaoServico></DeclaracaoPrestacaoServico>" +
                "</InfNfse></Nfse></CompNfse></ConsultarNfseRpsResposta>"));

            // Item holds one branch of a choice; the cast fails the test with InvalidCastException
            // if the converter picked another branch.
            nfsetipos.tcInfNfse nfse = ((nfsetipos.tcCompNfse)resposta.Item).Nfse.InfNfse;
            Assert.Equal("7", nfse.Numero);
            Assert.Equal("3", nfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero);
            Assert.True(nfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Servico.ResponsavelRetencaoSpecified);
            // The Specified flag must be set again on the way back from the city type to the
            // generic one, or ResponsavelRetencao 2 would be dropped.
            Assert.Equal(2, nfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Servico.ResponsavelRetencao);
        }

        [Fact]
        public void ConverteCancelarNfseResposta()
        {
            nfsetipos.CancelarNfseResposta confirmacao = plugin.ConverteCancelarNfseResposta(Le<nfse_vitoria.CancelarNfseResposta>(
                "<CancelarNfseResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><RetCancelamento><NfseCancelamento><Confirmacao><Pedido>" +
                "<InfPedidoCancelamento Id=\"c1\"><IdentificacaoNfse><Numero>5</Numero><CpfCnpj><Cnpj>11222333000181</Cnpj></CpfCnpj>" +
                "<CodigoMunicipio>3205309</CodigoMunicipio></IdentificacaoNfse><CodigoCancelamento>2</CodigoCancelamento></InfPedidoCancelamento>" +
                "</Pedido><DataHora>2026-12-15T11:00:00</DataHora></Confirmacao></NfseCancelamento></RetCancelamento></CancelarNfseResposta>"));
            nfsetipos.tcConfirmacaoCancelamento conf = ((nfsetipos.RetCancelamento)confirmacao.Item).NfseCancelamento[0].Confirmacao;
            Assert.Equal("5", conf.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero);
            Assert.Equal(2, conf.Pedido.InfPedidoCancelamento.CodigoCancelamento);
            // DateTime equality compares ticks only, so the Kind given by parsing a time with no
            // zone does not affect this check.
            Assert.Equal(new DateTime(2026, 12, 15, 11, 0, 0), conf.DataHora);

            nfsetipos.CancelarNfseResposta recusa = plugin.ConverteCancelarNfseResposta(Le<nfse_vitoria.CancelarNfseResposta>(
                "<CancelarNfseResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno><Codigo>E79</Codigo>" +
                "<Mensagem>NFS-e ja cancelada</Mensagem></MensagemRetorno></ListaMensagemRetorno></CancelarNfseResposta>"));
            // A refusal carries ListaMensagemRetorno in the same Item field, where a confirmation
            // carries RetCancelamento.
            Assert.Equal("E79", ((nfsetipos.ListaMensagemRetorno)recusa.Item).MensagemRetorno[0].Codigo);
        }

        [Fact]
        public void AssinaturasDoLoteConferemEFalhamSeOValorMuda()
        {
            using (Ambiente amb = new Ambiente())
            {
                StringWriter texto = new StringWriter();
                new XmlSerializer(typeof(nfse_vitoria.EnviarLoteRpsEnvio)).Serialize(texto, LoteDeExemplo());
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(texto.ToString());
                // Each Rps is signed first and the lot after it. The lot's signature then covers
                // the Rps signatures inside LoteRps, and signing in the other order would change
                // LoteRps after its digest was taken.
                AssinadorXml.AssinaXML(amb.Certificado, "Rps", "Id", "InfDeclaracaoPrestacaoServico", ref doc);
                AssinadorXml.AssinaXML(amb.Certificado, "LoteRps", "Id", null, ref doc);

                XmlNodeList assinaturas = doc.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl);
                // GetElementsByTagName returns nodes in document order, so the two Rps signatures
                // come first and the lot's signature, appended under the root, comes last.
                Assert.Equal(3, assinaturas.Count);
                Assert.Equal("Rps", assinaturas[0].ParentNode.LocalName);
                Assert.Equal("EnviarLoteRpsEnvio", assinaturas[2].ParentNode.LocalName);
                // CheckSignature with no argument takes the key from the signature's own KeyInfo.
                foreach (XmlElement assinatura in assinaturas) Assert.True(Confere(doc, assinatura));

                // Changing the first Rps's Serie must break that Rps's signature; the namespace
                // "*" matches Serie in any namespace.
                doc.GetElementsByTagName("Serie", "*")[0].InnerText = "B";
                Assert.False(Confere(doc, (XmlElement)assinaturas[0]));
            }
        }

        /// <summary>
        /// Builds a SignedXml over the whole document, so that the reference by Id resolves against
        /// the tree as it is now, including any edits.
        /// </summary>
        private static bool Confere(XmlDocument doc, XmlElement assinatura)
        {
            SignedXml signedXml = new SignedXml(doc);
            signedXml.LoadXml(assinatura);
            return signedXml.CheckSignature();
        }

        [Fact]
        public void FalhaSoapDoServidorViraExcecaoComOTexto()
        {
            using (Ambiente amb = new Ambiente())
            {
                proxy_vitoria.NotaFiscalService servico = new proxy_vitoria.NotaFiscalService();
                servico.Url = amb.Url;
                // "<x" is not well-formed XML, so the server answers with a SOAP fault that names
                // mensagemXML. The proxy must raise that fault as a WebException whose message
                // keeps the fault's text.
                WebException erro = Assert.Throws<WebException>(() => servico.ConsultarLoteRps("<x"));
                Assert.Contains("mensagemXML", erro.Message);
            }
        }
    }
}
