/*
 * Starts a dedicated server and separate client processes on a free port, then checks what crosses
 * between them: the explored map, points and their notices, admin-only versus display settings,
 * the version check and per-account colors. Explorados turns the large map's "Map (N of" line into
 * N. The tests compare that number with multiples of one client's lone explored count. The last
 * test ends the server itself with Sair so that a second server can start on the same root and
 * port.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Testes;

/// <summary>Servidor dedicado e clientes, cada um no seu processo (jobs 2, 3, 4, 6, 12, 16).</summary>
public class VariosJogadoresTestes
{
    /// <summary>
    /// For example, "Map (1234 of …" gives 1234. It throws if no line starts with "Map (".
    /// </summary>
    static int Explorados(string[] mapa) => int.Parse(Regex.Match(mapa.First(l => l.StartsWith("Map (")), @"\((\d+) of").Groups[1].Value);

    [Fact]
    public void MapaExploradoChegaATodosTambemAQuemEntraDepois()
    {
        var porta = Par.PortaLivre();
        using var servidor = Par.Dedicado(porta);
        using var a = Par.Entrar(porta, "Ana");
        var sozinho = Explorados(a.Mapa());
        // Discards one Mapa call so that the next Mapa call returns the large map again.
        a.Mapa();
        // Goes far from the spawn so the explored circle doesn't overlap the first one. The 12 s
        // wait is longer than the 5 s upload interval.
        a.Enviar("goto 2000 2000", "wait 12");
        using var b = Par.Entrar(porta, "Bruno");
        b.Enviar("goto -2000 -2000", "wait 12");
        // B recebeu o que A explorou antes de ele entrar: mais que o seu próprio círculo.
        Assert.True(Explorados(b.Mapa()) >= 2 * sozinho);
        // E o que B explorou chegou a A pelo servidor: três círculos.
        Assert.True(Explorados(a.Mapa()) >= 3 * sozinho);
        // O dedicado só roda a parte do servidor: não tem jogador nem pontos recebidos.
        Assert.Contains("Connected: False", servidor.Pedir("vc_info", "Connected"));
    }

    [Fact]
    public void ComOMapaCompartilhadoDesligadoNoServidorNadaEhCompartilhado()
    {
        var porta = Par.PortaLivre();
        // null means no fixed root. It is followed by an old/new config pair, as with Ajustar.
        using var servidor = Par.Dedicado(porta, null, "Shared explored map = true", "Shared explored map = false");
        using var a = Par.Entrar(porta, "Ana");
        var sozinho = Explorados(a.Mapa());
        a.Mapa();
        a.Enviar("goto 2000 2000", "wait 7");
        using var b = Par.Entrar(porta, "Bruno");
        b.Enviar("wait 7");
        // With sharing off, Bruno sees only his own circle, even though Ana has already explored.
        Assert.Equal(sozinho, Explorados(b.Mapa()));
    }

    [Fact]
    public void ClienteComOutraVersaoMenorEhRecusadoEComOutraCorrecaoEntra()
    {
        var porta = Par.PortaLivre();
        using var servidor = Par.Dedicado(porta);
        // Sair ends the client and returns its output lines. A minor version that differs is
        // refused.
        var recusado = Par.Cliente(porta, "Ana", "--mod-version", "1.1.0").Sair();
        Assert.Contains(recusado, l => l.Contains("Connection refused") && l.Contains("server has 1.0.0, client has 1.1.0"));
        servidor.Esperar("Refused Ana");
        // The server is 1.0.0 and this client is 1.0.7, so a different patch number still
        // connects.
        using var aceito = Par.Entrar(porta, "Bruno", "--mod-version", "1.0.7");
    }

    [Fact]
    public void AjustesSoDeAdminVemDoServidorEOsDeTelaFicamDoJogador()
    {
        var porta = Par.PortaLivre();
        using var servidor = Par.Dedicado(porta, null,
            "Remove cartography table = true", "Remove cartography table = false", "Names on minimap = false", "Names on minimap = true");
        using var a = Par.Entrar(porta, "Ana");
        // The table is in the menu, so the server's admin setting overrides the client's file.
        Assert.Contains("piece_cartographytable", a.Pedir("build", "Hammer pieces"));
        a.Enviar("spawn rock4_copper 20 10", "goto 15 8", "look 20 1 10");
        a.Esperar("Map location added");
        a.Mapa();
        // O minimapa do jogador segue o arquivo dele: sem nomes.
        Assert.Contains(a.Mapa(), l => l.Contains("pin (name hidden)"));
        // The server's value is not written into the client's config file.
        Assert.Contains("Remove cartography table = true", File.ReadAllText(Par.Cfg(a.Raiz)));
    }

    [Fact]
    public void PontoAchadoChegaATodosESoQuemAchouRecebeOAviso()
    {
        var porta = Par.PortaLivre();
        using var servidor = Par.Dedicado(porta);
        using var a = Par.Entrar(porta, "Ana");
        using var b = Par.Entrar(porta, "Bruno");
        a.Enviar("spawn rock4_copper 20 10", "goto 15 8", "look 20 1 10");
        Assert.Contains("Map location added: Copper", a.Esperar("Map location added"));
        Assert.Contains(b.Mapa(), l => l.Contains("pin Copper"));
        Assert.Contains("Connected: True. Points on the map: 1.", b.Pedir("vc_info", "Connected"));
        Assert.DoesNotContain(b.Linhas(), l => l.Contains("Map location added"));
        // Only the finder gets the notice, and only once.
        Assert.Single(a.Linhas(), l => l.Contains("Map location added"));
    }

    [Fact]
    public void CadaContaTemSuaCorVistaPorTodosMesmoDepoisDeReiniciarOServidor()
    {
        var porta = Par.PortaLivre();
        var raiz = Par.NovaRaiz();
        // There is no using here because the server is ended with Sair before the restart.
        var servidor = Par.Dedicado(porta, raiz);
        string cor;
        using (var a = Par.Entrar(porta, "Ana"))
        using (var b = Par.Entrar(porta, "Bruno"))
        {
            servidor.Esperar("Bruno ganhou a cor");
            // Takes the last word of the "… ganhou a cor X" line as Bruno's color.
            cor = servidor.Linhas().First(l => l.Contains("Bruno ganhou")).Split(' ').Last();
            var deAna = servidor.Linhas().First(l => l.Contains("Ana ganhou")).Split(' ').Last();
            // The lookup covers only red and blue, so the test expects Ana and Bruno to get those
            // two colors.
            var rgba = new System.Collections.Generic.Dictionary<string, string> { ["red"] = "RGBA(229, 57, 53, 255)", ["blue"] = "RGBA(30, 110, 235, 255)" };
            // O ícone e o nome de Bruno na cor dele, e a seta de Ana na dela.
            var bruno = a.Repetir("map", "icon vc_player_" + cor);
            Assert.Contains("player Bruno", bruno);
            Assert.Contains("name color " + rgba[cor], bruno);
            Assert.Contains("own arrow color " + rgba[deAna], a.Mapa().Last());
            Assert.Contains("Your color: " + deAna, a.Pedir("vc_colors", "Your color"));
        }
        servidor.Sair();
        servidor = Par.Dedicado(porta, raiz);
        using (var c = Par.Cliente(porta, "Carla"))
        using (var b = Par.Entrar(porta, "Bruno"))
        {
            // A terceira conta fica com a cor menos usada; Bruno mantém a sua.
            servidor.Esperar("Carla ganhou a cor yellow");
            // After the restart, Bruno must keep the color he had before.
            b.Repetir("vc_colors", "Your color: " + cor);
        }
        servidor.Sair();
    }
}
