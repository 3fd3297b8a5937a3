// Stand-in for the integrator's library Funcoes (the host program is not available here):
// the look-ups that the plug-in calls, in the RPS's complements and in the integrator's settings.
using System.IO;
using System.Linq;
using nfsetipos;

namespace Funcoes
{
    public static class FunGenericas
    {
        public static string BuscaCampoComplementoRps(BeltaroEnviarLoteRpsEnvio envio, string campo, string numero, string serie, string tipo)
        {
            var complemento = envio.ComplementoRps?.FirstOrDefault(c => c.Numero == numero && c.Serie == serie && c.Tipo == tipo);
            return complemento?.Campos?.FirstOrDefault(c => c.Nome == campo)?.Valor;
        }

        // configurador.txt: uma linha "cnpj;chave;valor" por configuração
        public static string BuscaComplementosConfigurador(string cnpj, string chave)
        {
            if (!File.Exists("configurador.txt"))
                return "";
            return File.ReadAllLines("configurador.txt")
                .Select(linha => linha.Split(new[] { ';' }, 3))
                .Where(partes => partes.Length == 3 && partes[0] == cnpj && partes[1] == chave)
                .Select(partes => partes[2])
                .FirstOrDefault() ?? "";
        }
    }
}
