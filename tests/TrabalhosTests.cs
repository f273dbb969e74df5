/*
 * Drives the plug-in's jobs through example.Program and the Ambiente fixture, then checks the XML
 * replies by element local names in the Ns namespace. Each test opens its own Ambiente in a using
 * block, so lots, protocols and NFS-e numbers build up only within that test. Executa takes a job
 * name, a sample file, a flag that is false only in the unsigned-lot test, and trailing strings in
 * pairs; the assertions show the first of each pair replaced by the second in the sample. Files
 * kept under GravaXmlPrefeitura.Pasta and the ini file outlive a test, so the tests that read them
 * first delete or rewrite them.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using System.Xml.Schema;
using Funcoes;
using nfsecomum;
using nfsetipos;
using Xunit;
using static plugin_vitoria.Tests.Ambiente;

namespace plugin_vitoria.Tests
{
    /// <summary>
    /// The jobs of the plug-in, run as the example runs them against the stand-in of the city's
    /// server, then the error paths they rest on.
    /// </summary>
    public class TrabalhosTests
    {
        /// <summary>
        /// Used as the folder name under GravaXmlPrefeitura.Pasta, as the ini section name, and as
        /// the provider expected back in a cancellation.
        /// </summary>
        private const string Cnpj = "11222333000181";

        [Fact]
        public void VersaoEUrls()
        {
            // versao and urls need no Ambiente; every argument after the job name is null.
            Assert.Equal("7", example.Program.Executa("versao", null, null, null));
            string urls = example.Program.Executa("urls", null, null, null);
            Assert.Contains("https://wsnfse.vitoria.es.gov.br/Producao/NotaFiscalService.asmx", urls);
            Assert.Contains("https://wsnfse.vitoria.es.gov.br/Homologacao/NotaFiscalService.asmx", urls);
        }

        [Fact]
        public void EnviarLoteRpsDevolveOProtocoloDaPrefeitura()
        {
            using (Ambiente amb = new Ambiente())
            {
                XDocument resposta = amb.Executa("enviar", "enviar.xml");
                Assert.Equal("EnviarLoteRpsResposta", resposta.Root.Name.LocalName);
                Assert.Equal("1", Valor(resposta, "NumeroLote"));
                Assert.Equal("2026-12-15T09:30:00", Valor(resposta, "DataRecebimento"));
                // The protocol is VT, eight digits, a dash and ten digits, the same shape as the
                // VT20261215-0000000001 placeholder that other tests replace in
                // consultar-lote.xml.
                Assert.Matches(new Regex(@"^VT\d{8}-\d{10}$"), Valor(resposta, "Protocolo"));
            }
        }

        [Fact]
        public void EnviarLoteRpsSincronoDevolveANfse()
        {
            using (Ambiente amb = new Ambiente())
            {
                XDocument resposta = amb.Executa("enviar-sincrono", "enviar-sincrono.xml");
                Assert.Equal("ConsultarLoteRpsResposta", resposta.Root.Name.LocalName);
                Assert.Equal("4", Valor(resposta, "Situacao"));
                Assert.Equal("1", Valor(resposta, "Numero"));
                // ResponsavelRetencao goes to the city and comes back in the NFS-e.
                Assert.Equal("1", Valor(resposta, "ResponsavelRetencao"));

                // A tomador's address without Cep.
                resposta = amb.Executa("enviar-sincrono", "enviar-sincrono.xml", true, "<Cep>29010000</Cep>", "", "<Numero>3</Numero>", "<Numero>9</Numero>");
                // The sample's Numero 3 becomes 9, and since this is the second NFS-e issued in
                // this Ambiente it comes back numbered 2.
                Assert.Equal("2", Valor(resposta, "Numero"));
                // Valor is null for a missing element; the search stays inside Tomador so that a
                // Cep elsewhere in the reply does not count.
                Assert.Null(Valor(resposta.Descendants(Ns + "Tomador").Single(), "Cep"));
            }
        }

        [Fact]
        public void ConsultarLoteRpsDevolveANfseEGuardaOXmlDaPrefeitura()
        {
            using (Ambiente amb = new Ambiente())
            {
                string arquivo = Path.Combine(GravaXmlPrefeitura.Pasta, Cnpj, "Consulta_1.xml");
                // Deleting first makes the Load below read a file written in this run, not one
                // left by an earlier run.
                if (File.Exists(arquivo)) File.Delete(arquivo);
                string protocolo = Valor(amb.Executa("enviar", "enviar.xml"), "Protocolo");

                // The sample's placeholder protocol is swapped for the one the send just returned.
                XDocument resposta = amb.Executa("consultar-lote", "consultar-lote.xml", true, "VT20261215-0000000001", protocolo);
                Assert.Equal("4", Valor(resposta, "Situacao"));
                Assert.Equal("1", Valor(resposta, "Numero"));
                Assert.Equal("12345678909", Valor(resposta, "Cpf"));
                XDocument guardado = XDocument.Load(arquivo);
                Assert.Equal("ConsultarLoteRpsResposta", guardado.Root.Name.LocalName);
                Assert.Equal("1", Valor(guardado, "Numero"));

                // On one instance, as a host keeps it, a later reply with only messages is not
                // stored over the NFS-e of the earlier one.
                plugins.plugin_vitoria plugin = new plugins.plugin_vitoria();
                string texto = null;
                // texto is passed by ref and holds the reply after each call; both calls use one
                // plug-in instance and the fixture's Url.
                plugin.BeltaroConsultarLoteRps(Le<BeltaroConsultarLoteRpsEnvio>(File.ReadAllText(Amostra("consultar-lote.xml", "VT20261215-0000000001", protocolo))), amb.Url, null, ref texto);
                // The all-zero protocol is unknown to the server, so this reply carries only
                // messages, checked below together with the file still holding NFS-e 1.
                plugin.BeltaroConsultarLoteRps(Le<BeltaroConsultarLoteRpsEnvio>(File.ReadAllText(Amostra("consultar-lote.xml", "VT20261215-0000000001", "VT00000000-0000000000"))), amb.Url, null, ref texto);
                Assert.NotNull(Valor(XDocument.Parse(texto), "Mensagem"));
                Assert.Equal("1", Valor(XDocument.Load(arquivo), "Numero"));
            }
        }

        [Fact]
        public void ConsultarNfseRpsAchaANfseDoRps()
        {
            using (Ambiente amb = new Ambiente())
            {
                amb.Executa("enviar", "enviar.xml");
                XDocument resposta = amb.Executa("consultar-rps", "consultar-rps.xml");
                Assert.Equal("ConsultarNfseRpsResposta", resposta.Root.Name.LocalName);
                Assert.Equal("2", Valor(resposta, "Numero"));
            }
        }

        [Fact]
        public void ConsultarNfseSegueOParametroNumeroNotaPrefeitura()
        {
            using (Ambiente amb = new Ambiente())
            {
                // With the ini file gone, the job takes the missing-parameter path, which also
                // writes the parameter for this Cnpj.
                File.Delete(FunGenericas.ArquivoIni);
                amb.Executa("enviar", "enviar.xml");

                // Missing parameter: written as N, and "201500000001" is sent as 1.
                XDocument resposta = amb.Executa("consultar-nfse", "consultar-nfse.xml");
                Assert.Equal("1", Valor(resposta.Root.Element(Ns + "ListaNfse"), "Numero"));
                // The plug-in writes the section header with Environment.NewLine before the key.
                Assert.Contains("[" + Cnpj + "]" + System.Environment.NewLine + "NumeroNotaPrefeitura=N", File.ReadAllText(FunGenericas.ArquivoIni));

                // S: the number goes as given, and the city has no NFS-e 201500000001.
                File.WriteAllText(FunGenericas.ArquivoIni, "[" + Cnpj + "]\nNumeroNotaPrefeitura=S\n");
                resposta = amb.Executa("consultar-nfse", "consultar-nfse.xml");
                Assert.NotNull(resposta.Root.Element(Ns + "ListaMensagemRetorno"));
            }
        }

        [Fact]
        public void CancelarNfseUmaVezSo()
        {
            using (Ambiente amb = new Ambiente())
            {
                string arquivo = Path.Combine(GravaXmlPrefeitura.Pasta, Cnpj, "Cancelamento_1.xml");
                if (File.Exists(arquivo)) File.Delete(arquivo);
                amb.Executa("enviar", "enviar.xml");

                XDocument resposta = amb.Executa("cancelar", "cancelar.xml");
                // RetCancelamento, NfseCancelamento, Confirmacao and Pedido are followed one level
                // at a time, so any missing level ends in a NullReferenceException.
                XElement pedido = resposta.Root.Element(Ns + "RetCancelamento").Element(Ns + "NfseCancelamento").Element(Ns + "Confirmacao").Element(Ns + "Pedido");
                Assert.Equal("1", Valor(pedido, "Numero"));
                Assert.Equal(Cnpj, Valor(pedido, "Cnpj"));
                Assert.Equal("1", Valor(pedido, "CodigoCancelamento"));
                Assert.NotNull(Valor(resposta, "DataHora"));
                Assert.Equal("CancelarNfseResposta", XDocument.Load(arquivo).Root.Name.LocalName);

                // Cancelled already: the city's messages come back.
                resposta = amb.Executa("cancelar", "cancelar.xml");
                Assert.Null(resposta.Root.Element(Ns + "RetCancelamento"));
                Assert.NotNull(Valor(resposta, "Mensagem"));

                // A request without InscricaoMunicipal.
                resposta = amb.Executa("cancelar", "cancelar.xml", true, "<Numero>1</Numero>", "<Numero>2</Numero>", "<InscricaoMunicipal>123456</InscricaoMunicipal>", "");
                Assert.Equal("2", Valor(resposta, "Numero"));
                Assert.Null(Valor(resposta, "InscricaoMunicipal"));

                // A provider identified by Cpf.
                string[] cpf = { "<Cnpj>" + Cnpj + "</Cnpj>", "<Cpf>52998224725</Cpf>", ">123456<", ">789012<" };
                amb.Executa("enviar", "enviar.xml", true, cpf);
                // The same pairs go to both send and cancel, so the cancellation names the
                // provider that issued the NFS-e.
                resposta = amb.Executa("cancelar", "cancelar.xml", true, cpf);
                Assert.Equal("52998224725", Valor(resposta, "Cpf"));
                Assert.Equal("789012", Valor(resposta, "InscricaoMunicipal"));
            }
        }

        [Fact]
        public void LoteSemAssinaturaVoltaComAsMensagensDaPrefeitura()
        {
            using (Ambiente amb = new Ambiente())
            {
                // With false, the reply keeps the EnviarLoteRpsResposta root but has no Protocolo,
                // only the city's message with code L3.
                XDocument resposta = amb.Executa("enviar", "enviar.xml", false);
                Assert.Equal("EnviarLoteRpsResposta", resposta.Root.Name.LocalName);
                Assert.Null(Valor(resposta, "Protocolo"));
                Assert.Equal("L3", Valor(resposta.Root.Element(Ns + "ListaMensagemRetorno"), "Codigo"));
            }
        }

        [Fact]
        public void PedidoQueOEsquemaRecusaNaoEEnviado()
        {
            using (Ambiente amb = new Ambiente())
            {
                // Removing the Protocolo element makes schema validation throw before any request
                // leaves, and the exception message names the element.
                XmlSchemaValidationException erro = Assert.Throws<XmlSchemaValidationException>(() =>
                    amb.Executa("consultar-lote", "consultar-lote.xml", true, "<Protocolo>VT20261215-0000000001</Protocolo>", ""));
                Assert.Contains("Protocolo", erro.Message);
            }
        }

        [Fact]
        public void ProtocoloDesconhecidoVoltaComMensagens()
        {
            using (Ambiente amb = new Ambiente())
            {
                // Without replacements, the sample's placeholder protocol is unknown in a fresh
                // Ambiente, so the lot comes back with Situacao 3.
                XDocument resposta = amb.Executa("consultar-lote", "consultar-lote.xml");
                Assert.Equal("3", Valor(resposta, "Situacao"));
                Assert.NotNull(Valor(resposta.Root.Element(Ns + "ListaMensagemRetorno"), "Mensagem"));
            }
        }

        [Fact]
        public void RpsEnviadoDuasVezesNaoViraOutraNfse()
        {
            using (Ambiente amb = new Ambiente())
            {
                amb.Executa("enviar", "enviar.xml");
                // The same lot is sent a second time and only its protocol is kept.
                string protocolo = Valor(amb.Executa("enviar", "enviar.xml"), "Protocolo");
                XDocument resposta = amb.Executa("consultar-lote", "consultar-lote.xml", true, "VT20261215-0000000001", protocolo);
                Assert.Equal("3", Valor(resposta, "Situacao"));
                // The lot error names RPS number 1, the one already turned into an NFS-e by the
                // first send.
                Assert.Equal("1", Valor(resposta.Root.Element(Ns + "ListaMensagemRetornoLote"), "Numero"));

                amb.Executa("enviar-sincrono", "enviar-sincrono.xml");
                resposta = amb.Executa("enviar-sincrono", "enviar-sincrono.xml");
                Assert.Equal("3", Valor(resposta, "Situacao"));
                // The synchronous sample's RPS is number 3, the same Numero another test replaces,
                // so the lot error names 3.
                Assert.Equal("3", Valor(resposta.Root.Element(Ns + "ListaMensagemRetornoLote"), "Numero"));
            }
        }
    }
}
