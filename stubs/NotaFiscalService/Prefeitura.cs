// Stand-in for the city's NotaFiscalService server, for trying the plug-in here; it keeps
// everything in memory. This part is the city: the providers of prestadores.xml, the lots
// received, the NFS-e issued and cancelled, and the six operations of the ABRASF 2.0 layout.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace stubs
{
    internal class Prefeitura
    {
        public const string NS = "http://www.abrasf.org.br/nfse.xsd";
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        private static readonly string[] CamposEndereco = { "Endereco", "Numero", "Complemento", "Bairro", "CodigoMunicipio", "Uf", "CodigoPais", "Cep" };
        private static readonly string[] CamposRps = { "Numero", "Serie", "Tipo" };
        // operação -> raiz do pedido; a da resposta troca Envio por Resposta
        private static readonly Dictionary<string, string> Operacoes = new Dictionary<string, string>
        {
            { "RecepcionarLoteRps", "EnviarLoteRpsEnvio" }, { "RecepcionarLoteRpsSincrono", "EnviarLoteRpsSincronoEnvio" },
            { "ConsultarLoteRps", "ConsultarLoteRpsEnvio" }, { "ConsultarNfsePorRps", "ConsultarNfseRpsEnvio" },
            { "ConsultarNfseFaixa", "ConsultarNfseFaixaEnvio" }, { "CancelarNfse", "CancelarNfseEnvio" },
        };

        private class Prestador
        {
            public string Tipo, Documento, InscricaoMunicipal, RazaoSocial;
            public string[] Endereco;
            public long UltimaNfse;
        }

        private class Nota
        {
            public Prestador Prestador;
            public long Numero;
            public string[] Rps; // Numero, Serie, Tipo
            public XmlElement Nfse, Confirmacao;
        }

        private class Lote
        {
            public Prestador Prestador;
            public List<Nota> Notas = new List<Nota>();
            public XmlElement Erros; // ListaMensagemRetornoLote quando o lote falhou
        }

        /// <summary>Answered with a ListaMensagemRetorno in the operation's reply.</summary>
        private class Recusa : Exception
        {
            public string Codigo;
            public Recusa(string codigo, string mensagem) : base(mensagem) { Codigo = codigo; }
        }

        private readonly List<Prestador> prestadores = new List<Prestador>();
        private readonly List<Nota> notas = new List<Nota>();
        private readonly Dictionary<string, Lote> lotes = new Dictionary<string, Lote>();
        private readonly XmlDocument armazem = new XmlDocument();
        private long protocolos;

        public Prefeitura(string arquivo)
        {
            XmlDocument dados = new XmlDocument();
            dados.Load(arquivo);
            foreach (XmlElement e in dados.DocumentElement.ChildNodes.OfType<XmlElement>())
            {
                XmlElement documento = e["Cnpj"] ?? e["Cpf"];
                prestadores.Add(new Prestador
                {
                    Tipo = documento.LocalName,
                    Documento = documento.InnerText.Trim(),
                    InscricaoMunicipal = e["InscricaoMunicipal"]?.InnerText.Trim(),
                    RazaoSocial = e["RazaoSocial"]?.InnerText.Trim(),
                    Endereco = CamposEndereco.Select(c => e["Endereco"]?[c]?.InnerText.Trim()).ToArray(),
                });
            }
        }

        public static bool Conhece(string operacao)
        {
            return Operacoes.ContainsKey(operacao);
        }

        /// <summary>Runs the operation on the request and returns the reply document as text.</summary>
        public string Executa(string operacao, XmlDocument envio)
        {
            XmlDocument documento = new XmlDocument();
            XmlElement resposta = (XmlElement)documento.AppendChild(documento.CreateElement(Operacoes[operacao].Replace("Envio", "Resposta"), NS));
            try
            {
                XmlElement raiz = envio.DocumentElement;
                if (raiz.LocalName != Operacoes[operacao] || raiz.NamespaceURI != NS)
                    throw new Recusa("E1", operacao + " espera " + Operacoes[operacao] + " no namespace " + NS + "; recebeu " + raiz.Name);
                switch (operacao)
                {
                    case "RecepcionarLoteRps": RecebeLote(raiz, resposta, false); break;
                    case "RecepcionarLoteRpsSincrono": RecebeLote(raiz, resposta, true); break;
                    case "ConsultarLoteRps": ConsultaLote(raiz, resposta); break;
                    case "ConsultarNfsePorRps": ConsultaPorRps(raiz, resposta); break;
                    case "ConsultarNfseFaixa": ConsultaFaixa(raiz, resposta); break;
                    default: Cancela(raiz, resposta); break;
                }
            }
            catch (Recusa recusa)
            {
                resposta.RemoveAll();
                if (operacao == "ConsultarLoteRps") Add(resposta, "Situacao", "1");
                XmlElement mensagem = Add(Add(resposta, "ListaMensagemRetorno"), "MensagemRetorno");
                Add(mensagem, "Codigo", recusa.Codigo);
                Add(mensagem, "Mensagem", recusa.Message);
            }
            return documento.OuterXml;
        }

        // Everything is checked before anything changes; then the lot gets a protocol and is
        // processed at once: an RPS already issued or repeated in the lot fails the whole lot.
        private void RecebeLote(XmlElement envio, XmlElement resposta, bool sincrono)
        {
            XmlElement lote = Exige(envio, "LoteRps");
            if (!Assinado(envio, lote.GetAttribute("Id"))) throw AssinaturaInvalida();
            string numeroLote = Exige(lote, "NumeroLote").InnerText.Trim();
            List<XmlElement> listaRps = Filhos(Exige(lote, "ListaRps"), "Rps").ToList();
            List<string[]> ids = new List<string[]>();
            foreach (XmlElement rps in listaRps)
            {
                XmlElement infRps = Exige(Exige(rps, "InfDeclaracaoPrestacaoServico"), "Rps");
                if (!Assinado(rps, infRps.GetAttribute("Id"))) throw AssinaturaInvalida();
                ids.Add(IdentificacaoRps(Exige(infRps, "IdentificacaoRps")));
            }
            Prestador prestador = Identifica(lote);
            if (listaRps.Count == 0) throw new Recusa("E4", "Lote sem RPS");
            if (sincrono && listaRps.Count > 1) throw new Recusa("E5", "O envio síncrono aceita um único RPS; o lote tem " + listaRps.Count);

            string protocolo = "VT" + DateTime.Now.ToString("yyyyMMdd", Inv) + "-" + (++protocolos).ToString("D10", Inv);
            Add(resposta, "NumeroLote", numeroLote);
            Add(resposta, "DataRecebimento", Agora());
            Add(resposta, "Protocolo", protocolo);
            Lote recebido = lotes[protocolo] = new Lote { Prestador = prestador };
            XmlElement erros = armazem.CreateElement("ListaMensagemRetornoLote", NS);
            for (int i = 0; i < ids.Count; i++)
            {
                if (notas.Any(n => n.Prestador == prestador && MesmoRps(n.Rps, ids[i])))
                    ErroLote(erros, ids[i], "E6", "RPS já convertido em NFS-e");
                else if (ids.Take(i).Any(anterior => MesmoRps(anterior, ids[i])))
                    ErroLote(erros, ids[i], "E7", "RPS repetido no lote");
            }
            if (erros.HasChildNodes)
                recebido.Erros = erros;
            else
                for (int i = 0; i < listaRps.Count; i++) recebido.Notas.Add(Emite(prestador, listaRps[i], ids[i]));
            if (!sincrono) return;
            if (recebido.Erros != null) resposta.AppendChild(resposta.OwnerDocument.ImportNode(erros, true));
            else CompNfse(Add(resposta, "ListaNfse"), recebido.Notas[0]);
        }

        private Nota Emite(Prestador prestador, XmlElement rps, string[] id)
        {
            Nota nota = new Nota { Prestador = prestador, Numero = ++prestador.UltimaNfse, Rps = id };
            notas.Add(nota);
            nota.Nfse = armazem.CreateElement("Nfse", NS);
            nota.Nfse.SetAttribute("versao", "2.00");
            XmlElement inf = Add(nota.Nfse, "InfNfse");
            inf.SetAttribute("Id", "nfse" + nota.Numero);
            Add(inf, "Numero", nota.Numero.ToString(Inv));
            Add(inf, "CodigoVerificacao", RandomNumberGenerator.GetString("ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789", 8));
            Add(inf, "DataEmissao", Agora());

            XmlElement servico = Filho(Filho(rps, "InfDeclaracaoPrestacaoServico"), "Servico");
            XmlElement valores = Filho(servico, "Valores");
            Func<string, decimal> v = nome =>
            {
                decimal valor;
                return decimal.TryParse(Filho(valores, nome)?.InnerText, NumberStyles.Float, Inv, out valor) ? valor : 0m;
            };
            decimal baseCalculo = v("ValorServicos") - v("ValorDeducoes") - v("DescontoIncondicionado");
            decimal iss = Math.Round(baseCalculo * v("Aliquota") / 100, 2, MidpointRounding.AwayFromZero);
            decimal liquido = v("ValorServicos") - v("ValorPis") - v("ValorCofins") - v("ValorInss") - v("ValorIr") - v("ValorCsll")
                - v("OutrasRetencoes") - (Filho(servico, "IssRetido")?.InnerText.Trim() == "1" ? iss : 0m) - v("DescontoIncondicionado") - v("DescontoCondicionado");
            XmlElement valoresNfse = Add(inf, "ValoresNfse");
            Add(valoresNfse, "BaseCalculo", baseCalculo.ToString("0.00", Inv));
            Add(valoresNfse, "Aliquota", v("Aliquota").ToString("0.00##", Inv));
            Add(valoresNfse, "ValorIss", iss.ToString("0.00", Inv));
            Add(valoresNfse, "ValorLiquidoNfse", liquido.ToString("0.00", Inv));

            XmlElement prestadorServico = Add(inf, "PrestadorServico");
            XmlElement identificacao = Add(prestadorServico, "IdentificacaoPrestador");
            Add(Add(identificacao, "CpfCnpj"), prestador.Tipo, prestador.Documento);
            Add(identificacao, "InscricaoMunicipal", prestador.InscricaoMunicipal);
            Add(prestadorServico, "RazaoSocial", prestador.RazaoSocial);
            XmlElement endereco = Add(prestadorServico, "Endereco");
            for (int i = 0; i < CamposEndereco.Length; i++)
                if (!string.IsNullOrEmpty(prestador.Endereco[i])) Add(endereco, CamposEndereco[i], prestador.Endereco[i]);
            XmlElement orgao = Add(inf, "OrgaoGerador");
            Add(orgao, "CodigoMunicipio", "3205309");
            Add(orgao, "Uf", "ES");
            XmlElement declaracao = Add(inf, "DeclaracaoPrestacaoServico");
            foreach (XmlElement filho in rps.ChildNodes.OfType<XmlElement>()) CopiaSemVazios(filho, declaracao);
            return nota;
        }

        private void ConsultaLote(XmlElement envio, XmlElement resposta)
        {
            Prestador prestador = Identifica(Exige(envio, "Prestador"));
            string protocolo = Exige(envio, "Protocolo").InnerText.Trim();
            Lote lote;
            if (!lotes.TryGetValue(protocolo, out lote) || lote.Prestador != prestador)
                throw new Recusa("E8", "Lote não recebido: protocolo " + protocolo + " desconhecido para este prestador");
            Add(resposta, "Situacao", lote.Erros != null ? "3" : "4");
            if (lote.Erros != null)
            {
                resposta.AppendChild(resposta.OwnerDocument.ImportNode(lote.Erros, true));
                return;
            }
            XmlElement lista = Add(resposta, "ListaNfse");
            foreach (Nota nota in lote.Notas) CompNfse(lista, nota);
        }

        private void ConsultaPorRps(XmlElement envio, XmlElement resposta)
        {
            string[] id = IdentificacaoRps(Exige(envio, "IdentificacaoRps"));
            Prestador prestador = Identifica(Exige(envio, "Prestador"));
            Nota nota = notas.FirstOrDefault(n => n.Prestador == prestador && MesmoRps(n.Rps, id));
            if (nota == null) throw new Recusa("E9", "Nenhuma NFS-e para o RPS número " + id[0] + " série " + id[1] + " tipo " + id[2]);
            CompNfse(resposta, nota);
        }

        private void ConsultaFaixa(XmlElement envio, XmlElement resposta)
        {
            Prestador prestador = Identifica(Exige(envio, "Prestador"));
            XmlElement faixa = Exige(envio, "Faixa");
            string inicial = Exige(faixa, "NumeroNfseInicial").InnerText.Trim();
            string final = Filho(faixa, "NumeroNfseFinal")?.InnerText.Trim();
            if (string.IsNullOrEmpty(final)) final = inicial;
            string textoPagina = Filho(envio, "Pagina")?.InnerText.Trim();
            int pagina = 1;
            if (!string.IsNullOrEmpty(textoPagina) && (!int.TryParse(textoPagina, NumberStyles.None, Inv, out pagina) || pagina < 1))
                throw new Recusa("E13", "Pagina inválida: " + textoPagina);
            long de, ate;
            List<Nota> achadas = !long.TryParse(inicial, NumberStyles.None, Inv, out de) || !long.TryParse(final, NumberStyles.None, Inv, out ate) ? new List<Nota>()
                : notas.Where(n => n.Prestador == prestador && n.Numero >= de && n.Numero <= ate).OrderBy(n => n.Numero).ToList();
            long inicio = (pagina - 1L) * 50;
            if (inicio >= achadas.Count)
                throw new Recusa("E10", "Nenhuma NFS-e de " + inicial + " a " + final + (pagina > 1 ? " na página " + pagina : ""));
            XmlElement lista = Add(resposta, "ListaNfse");
            foreach (Nota nota in achadas.Skip((int)inicio).Take(50)) CompNfse(lista, nota);
            if (achadas.Count > inicio + 50) Add(lista, "ProximaPagina", (pagina + 1).ToString(Inv));
        }

        private void Cancela(XmlElement envio, XmlElement resposta)
        {
            XmlElement pedido = Exige(envio, "Pedido");
            XmlElement inf = Exige(pedido, "InfPedidoCancelamento");
            if (!Assinado(pedido, inf.GetAttribute("Id"))) throw AssinaturaInvalida();
            XmlElement identificacao = Exige(inf, "IdentificacaoNfse");
            Prestador prestador = Identifica(identificacao);
            string numero = Exige(identificacao, "Numero").InnerText.Trim();
            Nota nota = notas.FirstOrDefault(n => n.Prestador == prestador && n.Numero.ToString(Inv) == Numero(numero));
            if (nota == null) throw new Recusa("E11", "NFS-e " + numero + " não encontrada para este prestador");
            if (nota.Confirmacao != null) throw new Recusa("E12", "NFS-e " + numero + " já está cancelada");

            nota.Confirmacao = armazem.CreateElement("Confirmacao", NS);
            XmlElement copia = Add(nota.Confirmacao, "Pedido");
            foreach (XmlElement filho in pedido.ChildNodes.OfType<XmlElement>()) copia.AppendChild(armazem.ImportNode(filho, true));
            Add(nota.Confirmacao, "DataHora", Agora());
            Add(Add(resposta, "RetCancelamento"), "NfseCancelamento").AppendChild(resposta.OwnerDocument.ImportNode(nota.Confirmacao, true));
        }

        // <CompNfse><Nfse/>[<NfseCancelamento><Confirmacao/></NfseCancelamento>]</CompNfse>
        private static void CompNfse(XmlElement pai, Nota nota)
        {
            XmlElement comp = Add(pai, "CompNfse");
            comp.AppendChild(pai.OwnerDocument.ImportNode(nota.Nfse, true));
            if (nota.Confirmacao != null) Add(comp, "NfseCancelamento").AppendChild(pai.OwnerDocument.ImportNode(nota.Confirmacao, true));
        }

        // The provider of pai's CpfCnpj (Cnpj or Cpf) and, when given, InscricaoMunicipal.
        private Prestador Identifica(XmlElement pai)
        {
            XmlElement cpfCnpj = Exige(pai, "CpfCnpj");
            XmlElement documento = Filho(cpfCnpj, "Cnpj") ?? Exige(cpfCnpj, "Cpf");
            string inscricao = Filho(pai, "InscricaoMunicipal")?.InnerText.Trim();
            Prestador prestador = prestadores.FirstOrDefault(p => p.Tipo == documento.LocalName && p.Documento == documento.InnerText.Trim()
                && (string.IsNullOrEmpty(inscricao) || inscricao == p.InscricaoMunicipal));
            if (prestador == null) throw new Recusa("E3", ("Prestador não cadastrado: " + documento.LocalName + " " + documento.InnerText.Trim() + " " + inscricao).TrimEnd());
            return prestador;
        }

        // Whether pai holds a Signature whose Reference is "#"+id and that checks with its KeyInfo's key.
        private static bool Assinado(XmlElement pai, string id)
        {
            foreach (XmlElement assinatura in pai.ChildNodes.OfType<XmlElement>())
            {
                if (id.Length == 0 || assinatura.LocalName != "Signature" || assinatura.NamespaceURI != SignedXml.XmlDsigNamespaceUrl) continue;
                try
                {
                    SignedXml verificador = new SignedXml(assinatura.OwnerDocument);
                    verificador.LoadXml(assinatura);
                    if (verificador.SignedInfo.References.Cast<Reference>().Any(r => r.Uri == "#" + id) && verificador.CheckSignature()) return true;
                }
                catch (Exception)
                {
                    // assinatura malformada
                }
            }
            return false;
        }

        private static Recusa AssinaturaInvalida()
        {
            return new Recusa("L3", "Certificado de assinatura invalido");
        }

        private static string[] IdentificacaoRps(XmlElement e)
        {
            return CamposRps.Select(c => Exige(e, c).InnerText.Trim()).ToArray();
        }

        private static bool MesmoRps(string[] a, string[] b)
        {
            return Numero(a[0]) == Numero(b[0]) && a[1] == b[1] && a[2] == b[2];
        }

        // Digits without leading zeros, so that numbers compare as numbers.
        private static string Numero(string texto)
        {
            if (texto.Length == 0 || !texto.All(char.IsAsciiDigit)) return texto;
            return texto.TrimStart('0').Length == 0 ? "0" : texto.TrimStart('0');
        }

        private static void ErroLote(XmlElement erros, string[] id, string codigo, string mensagem)
        {
            XmlElement erro = Add(erros, "MensagemRetorno");
            XmlElement identificacao = Add(erro, "IdentificacaoRps");
            for (int i = 0; i < 3; i++) Add(identificacao, CamposRps[i], id[i]);
            Add(erro, "Codigo", codigo);
            Add(erro, "Mensagem", mensagem);
        }

        // Copies orig under destino without prefixes or whitespace between tags, leaving out,
        // recursively, elements with no child nodes, text or attributes. A Signature goes as it came.
        private static void CopiaSemVazios(XmlNode orig, XmlElement destino)
        {
            if (orig is XmlText || orig is XmlCDataSection || orig is XmlSignificantWhitespace)
                destino.AppendChild(destino.OwnerDocument.CreateTextNode(orig.Value));
            if (!(orig is XmlElement)) return;
            if (orig.LocalName == "Signature" && orig.NamespaceURI == SignedXml.XmlDsigNamespaceUrl)
            {
                destino.AppendChild(destino.OwnerDocument.ImportNode(orig, true));
                return;
            }
            XmlElement copia = destino.OwnerDocument.CreateElement(orig.LocalName, orig.NamespaceURI);
            foreach (XmlAttribute atributo in orig.Attributes)
                if (atributo.NamespaceURI.Length == 0) copia.SetAttribute(atributo.Name, atributo.Value);
            foreach (XmlNode filho in orig.ChildNodes) CopiaSemVazios(filho, copia);
            if (copia.HasChildNodes || copia.HasAttributes) destino.AppendChild(copia);
        }

        private static IEnumerable<XmlElement> Filhos(XmlElement pai, string nome)
        {
            return pai == null ? Enumerable.Empty<XmlElement>() : pai.ChildNodes.OfType<XmlElement>().Where(e => e.LocalName == nome && e.NamespaceURI == NS);
        }

        private static XmlElement Filho(XmlElement pai, string nome)
        {
            return Filhos(pai, nome).FirstOrDefault();
        }

        private static XmlElement Exige(XmlElement pai, string nome)
        {
            XmlElement e = Filho(pai, nome);
            if (e == null) throw new Recusa("E2", "Elemento obrigatório ausente: " + pai.LocalName + "/" + nome);
            return e;
        }

        private static XmlElement Add(XmlElement pai, string nome, string texto = null)
        {
            XmlElement e = pai.OwnerDocument.CreateElement(nome, NS);
            if (texto != null) e.InnerText = texto;
            return (XmlElement)pai.AppendChild(e);
        }

        private static string Agora()
        {
            return DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss", Inv);
        }
    }
}
