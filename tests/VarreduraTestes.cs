using System.IO;
using Exemplo;
using UnityEngine;
using Xunit;

namespace Testes;

/// <summary>
/// A varredura (job 8) neste mesmo processo, com o tempo do jogo passado aos quadros pelo teste: o único teste
/// que carrega o plugin aqui, porque o estado do jogo é um só por processo.
/// </summary>
public class VarreduraTestes
{
    static void Rodar(float segundos)
    {
        for (var t = 0f; t < segundos; t += Inicio.Quadro) Quadros.Rodar(Inicio.Quadro);
    }

    [Fact]
    public void NinhoComOOvoColhidoSaiNaVarreduraEOOutroFica()
    {
        var antes = System.Console.Out;
        var saida = new StringWriter();
        System.Console.SetOut(saida);
        try
        {
            Assert.True(Inicio.Iniciar(new[] { "--root", Par.NovaRaiz(), "--world", "Ninhos", "--port", "0", "--name", "Ana" }));
            foreach (var linha in new[] { "spawn VoltureNest 100 160", "spawn Pickable_VoltureEgg 100 160", "spawn VoltureNest -100 -100",
                         "spawn Pickable_VoltureEgg -100 -100", "goto 100 152", "wait 3", "goto -100 -92", "wait 3", "pick 100 160" })
            {
                Inicio.Linha(linha);
                Rodar(linha.StartsWith("wait") ? 3f : 0.1f);
            }
            Inicio.Linha("vc_info");
            Assert.Contains("Points on the map: 2.", saida.ToString());
            // A primeira varredura roda um minuto depois de o servidor subir.
            Rodar(60f);
            Inicio.Linha("vc_info");
            Assert.EndsWith("Points on the map: 1.", saida.ToString().Split('\n')[^3].Trim());
        }
        finally
        {
            Inicio.Sair();
            System.Console.SetOut(antes);
        }
    }
}
