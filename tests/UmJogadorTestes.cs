/*
 * Runs one game process per test through Par, drives it with console commands, and checks the
 * printed lines, the config file, the map dump and the files the mod writes. Enviar sends a batch
 * of commands. Pedir sends one command and returns output that matches a text. Esperar waits for a
 * text, and Repetir retries until the text appears. Several tests reuse one root from Par.NovaRaiz
 * across processes and edit the config with Par.Ajustar in between, so each process is disposed
 * before the next one starts on that root. Timing checks depend on in-game waits that are sent in
 * the same batch.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Testes;

/// <summary>Um servidor com o próprio jogador, rodando o início como um jogador rodaria (jobs 1, 5, 7–11, 13–15).</summary>
public class UmJogadorTestes
{
    /// <summary>
    /// Reads the PNG width from the header. After the 8-byte signature, the 4-byte chunk length and
    /// the 4-byte IHDR type, bytes 16 to 19 hold the width as a big-endian integer, so bytes 0, 0,
    /// 1, 224 give 1 × 256 + 224 = 480. A file shorter than 20 bytes throws.
    /// </summary>
    static int LarguraDoPng(string caminho)
    {
        var b = File.ReadAllBytes(caminho);
        return b[16] << 24 | b[17] << 16 | b[18] << 8 | b[19];
    }

    [Fact]
    public void PluginCarregaComOsAjustesEOsTresComandos()
    {
        using var jogo = Par.Jogo();
        jogo.Esperar("Valheim Cartographer: Shared Map & Auto Discover 1.0.0 carregado");
        var cfg = File.ReadAllLines(Par.Cfg(jogo.Raiz));
        // Counts only the lines that start with a word character and contain " = ", which leaves
        // out section headers and "#" description lines, so this is the number of settings.
        Assert.Equal(13, cfg.Count(l => Regex.IsMatch(l, @"^\w.* = ")));
        Assert.Equal(new[] { "[1 - Shared map]", "[2 - Visibility]", "[3 - Display]", "[4 - Troubleshooting]" }, cfg.Where(l => l.StartsWith("[")));
        Assert.Contains("# Acceptable value range: From 0.25 to 10", cfg);
        Assert.Contains("Seconds looking = 1.5", cfg);
        Assert.Contains("Connected: True. Points on the map: 0.", jogo.Pedir("vc_info", "Connected"));
        // Reads the "Last visibility check" line printed by the vc_info request above, which must
        // report no check while nothing has been looked at.
        Assert.Contains("none yet", jogo.Esperar("Last visibility check"));
        Assert.Contains("No capture yet", jogo.Pedir("vc_capture", "capture"));
        Assert.Contains("Your color", jogo.Pedir("vc_colors", "Your color"));
    }

    [Fact]
    public void MinerioEhAchadoPelaMiraUmaVezPorRaioENuncaNaMasmorra()
    {
        using var jogo = Par.Jogo();
        // Places two surface rocks 6 m apart and a third rock at height 4000, which the player
        // reaches later with "goto 15 8 4000".
        jogo.Enviar("spawn rock4_copper 20 10", "spawn rock4_copper 26 10", "spawn rock4_copper 20 10 4000", "goto 15 8", "look 20 1 10");
        Assert.Contains("Map location added: Copper", jogo.Esperar("[TopLeft]"));
        // From (15, 8) the rock at (20, 10) is √(25 + 4) ≈ 5.4 m away, which the message rounds to
        // 5 m.
        Assert.Contains("Descoberta cobre a 5 m (crosshair)", jogo.Esperar("Descoberta"));
        // Looking at the second rock 6 m away, and at the high rock from height 4000, must add
        // nothing, so the count stays at 1.
        jogo.Enviar("look 26 1 10", "wait 1", "goto 15 8 4000", "look 20 4001 10", "wait 1");
        Assert.Contains("Points on the map: 1.", jogo.Pedir("vc_info", "Connected"));
    }

    [Fact]
    public void SpawnerEhAchadoDepoisDoTempoDeOlharENaHoraAoChegarPerto()
    {
        using var jogo = Par.Jogo();
        // Tudo de uma vez: o tempo que conta é o do jogo, não o que o teste leva entre um pedido e outro.
        // Olhar para outro lado no meio zera o tempo: conta só o tempo sem interrupção.
        jogo.Enviar("spawn Spawner_GreydwarfNest 125 100", "spawn BonePileSpawner 100 160", "goto 100 100", "wait 2.5", "look 125 1 100",
            "wait 1", "vc_info", "look 125 1 -100", "wait 0.5", "look 125 1 100", "wait 1", "vc_info", "wait 0.5", "vc_info");
        // With "Seconds looking = 1.5", the first vc_info comes after 1 s of looking and the
        // second after 1 s since looking back, so both still show 0 points. The nest appears only
        // after 1.5 s of uninterrupted looking.
        Assert.Contains("(seen: anao", jogo.Esperar("Descoberta anao"));
        var infos = jogo.Linhas().Where(l => l.StartsWith("Connected") || l.StartsWith("Last visibility")).ToList();
        // Only the first two "Connected" lines are checked, and each maps to 0 while it still
        // reports no points.
        Assert.Equal(new[] { 0, 0 }, infos.Where(l => l.StartsWith("Connected")).Take(2).Select(l => l.Contains("Points on the map: 0.") ? 0 : 1));
        // Index 1 is the "Last visibility check" line from the first vc_info, assuming each
        // vc_info prints its Connected line before it. It shows the nest measured against the 5.0%
        // size threshold with all 9 parts seen.
        Assert.Matches(@"anao: size \d+\.\d% / needs 5\.0% \(contrast \d+, parts seen 9/9\)", infos[1]);
        // Moving to (100, 152) puts the player 8 m from the bone pile at (100, 160), so it is
        // found by entering the area, not by sight.
        jogo.Enviar("goto 100 152");
        Assert.Contains("(entered the area)", jogo.Esperar("Descoberta esqueleto"));
    }

    [Fact]
    public void SpawnerAtrasDeUmaParedeNaoEhVisto()
    {
        using var jogo = Par.Jogo();
        // The wall at z = 94 lies between the player at z = 88 and the nest at z = 100. 5.5 s of
        // waiting is well past the 1.5 s needed, so 0 points means the wall blocked the view.
        jogo.Enviar("spawn Spawner_GreydwarfNest 100 100", "spawn wood_wall 100 94", "goto 100 88", "wait 2.5", "look 100 1 100", "wait 3");
        Assert.Contains("Points on the map: 0.", jogo.Pedir("vc_info", "Connected"));
        // The look direction stays fixed, so removing the wall alone lets the nest be seen.
        jogo.Enviar("destroy 100 94");
        Assert.Contains("(seen: anao", jogo.Esperar("Descoberta anao"));
    }

    [Fact]
    public void LocalEhAchadoPelaVistaOuAoEntrar()
    {
        using var jogo = Par.Jogo();
        // The crypt is 60 m ahead in the look direction. The troll cave is found only when "goto
        // -95 -100" brings the player 5 m from it.
        jogo.Enviar("spawn Crypt2 100 160", "spawn TrollCave02 -100 -100", "goto 100 100", "look 100 5 160");
        Assert.Contains("(seen: cripta", jogo.Esperar("Descoberta cripta"));
        jogo.Enviar("goto -95 -100");
        Assert.Contains("(entered the area)", jogo.Esperar("Descoberta caverna_troll"));
    }

    [Fact]
    public void CamaConfortavelSobTetoEhBaseESomeQuandoPerdeOFogo()
    {
        using var jogo = Par.Jogo();
        // Puts a bed with a fire pit and a chair under a roof at (40, -30). Puts a bed under a
        // roof with neither at (120, -30), and the player visits that one first for 3 s.
        jogo.Enviar("spawn bed 40 -30", "spawn fire_pit 42 -30", "spawn piece_chair 40 -32", "spawn wood_roof 40 -30 3",
            "spawn bed 120 -30", "spawn wood_roof 120 -30 3", "goto 120 -25", "wait 3", "goto 40 -25");
        Assert.Contains("Map location added: Base", jogo.Esperar("[TopLeft]"));
        // A cama sem fogo nem cadeira, visitada antes, não virou base.
        Assert.Contains("Points on the map: 1.", jogo.Pedir("vc_info", "Connected"));
        // Removing the fire pit ends the base conditions. After 14 s the point must be gone, and
        // this Pedir gets a larger last argument than the other calls.
        jogo.Enviar("destroy 42 -30", "wait 14");
        Assert.Contains("Points on the map: 0.", jogo.Pedir("vc_info", "Connected", 30));
    }

    [Fact]
    public void PontoSomeDezSegundosDepoisDeAcabarOMinerioEFicaSeSobrouRocha()
    {
        using var jogo = Par.Jogo();
        // The rocks at (20, 10) and (24, 10) count as one point, and the rock at (60, 10) gets its
        // own, which makes 2.
        jogo.Enviar("spawn rock4_copper 20 10", "spawn rock4_copper 24 10", "spawn rock4_copper 60 10", "goto 15 8", "look 20 1 10", "wait 1", "look 60 1 10", "wait 1");
        Assert.Contains("Points on the map: 2.", jogo.Pedir("vc_info", "Connected"));
        // Mines (20, 10) and (60, 10) together. After 8 s both points remain.
        jogo.Enviar("destroy 20 10", "destroy 60 10", "wait 8");
        Assert.Contains("Points on the map: 2.", jogo.Pedir("vc_info", "Connected"));
        // At 11 s the (60, 10) point is gone because no rock is left there.
        jogo.Enviar("wait 3");
        Assert.Contains("Points on the map: 1.", jogo.Pedir("vc_info", "Connected"));
        // The (20, 10) point stays because the rock at (24, 10) still stands.
        Assert.Contains(jogo.Mapa(), l => l.Contains("pin Copper at (20.0, 0.0, 10.0)"));
    }

    [Fact]
    public void PinosTemIconeNomeETamanhoDoMapaEDoMinimapa()
    {
        var raiz = Par.NovaRaiz();
        using (var jogo = Par.Jogo(raiz))
        {
            jogo.Enviar("spawn rock4_copper 20 10", "spawn Crypt2 100 160", "goto 15 8", "look 20 1 10", "wait 1", "goto 100 155");
            jogo.Esperar("Descoberta cripta");
            // As this test uses it, successive Mapa calls alternate between the large map, which
            // shows size 36, and the minimap, which shows size 18.
            var grande = jogo.Mapa();
            Assert.Contains(grande, l => l.Contains("pin Copper at (20.0, 0.0, 10.0), icon vc_cobre 18x18, size 36"));
            Assert.Contains(grande, l => l.Contains("pin Crypt at (100.0, 0.0, 160.0), icon vc_cripta 16x16, size 36"));
            var pequeno = jogo.Mapa().Where(l => l.Contains("pin ")).ToList();
            Assert.Equal(2, pequeno.Count);
            Assert.All(pequeno, l => Assert.Contains("pin (name hidden)", l));
            Assert.All(pequeno, l => Assert.EndsWith("size 18", l));
        }
        // Each pair passed to Ajustar is old text, then new text. The restart on the same root
        // keeps both points.
        Par.Ajustar(Par.Cfg(raiz), "Names on minimap = false", "Names on minimap = true");
        using var denovo = Par.Jogo(raiz);
        // Discards one Mapa call so that the next call returns the minimap.
        denovo.Mapa();
        Assert.Contains(denovo.Mapa(), l => l.Contains("pin Copper at (20.0, 0.0, 10.0), icon vc_cobre 18x18, size 18"));
    }

    [Fact]
    public void MesaSaiDoMenuEJogadoresFicamVisiveisComOsAjustesLigados()
    {
        var raiz = Par.NovaRaiz();
        using (var jogo = Par.Jogo(raiz))
        {
            Assert.DoesNotContain("piece_cartographytable", jogo.Pedir("build", "Hammer pieces"));
            // With the default settings, the last map line shows the public position forced on and
            // locked.
            Assert.EndsWith("public position on (locked)", jogo.Mapa().Last());
        }
        Par.Ajustar(Par.Cfg(raiz),
            "Remove cartography table = true", "Remove cartography table = false", "Players always visible on map = true", "Players always visible on map = false");
        using var denovo = Par.Jogo(raiz);
        Assert.Contains("piece_cartographytable", denovo.Pedir("build", "Hammer pieces"));
        Assert.EndsWith("public position off", denovo.Mapa().Last());
    }

    [Fact]
    public void PontosEMapaVoltamDepoisDeSalvarCaemNoBakESeparamOutroMundo()
    {
        var raiz = Par.NovaRaiz();
        string explorado;
        using (var jogo = Par.Jogo(raiz))
        {
            jogo.Enviar("spawn rock4_copper 20 10", "spawn rock4_copper 60 10", "goto 15 8", "look 20 1 10", "wait 1");
            // The first save holds only the copper point at (20, 10).
            jogo.Pedir("save", "World saved");
            // O mapa do jogador chega ao servidor a cada 5 s.
            jogo.Enviar("look 60 1 10", "wait 6");
            jogo.Pedir("save", "World saved");
            // Records the explored-area line after the second save so the restart can be compared
            // with it.
            explorado = jogo.Mapa().First(l => l.StartsWith("Map ("));
        }
        using (var denovo = Par.Jogo(raiz))
        {
            Assert.Equal(explorado, denovo.Mapa().First(l => l.StartsWith("Map (")));
            Assert.Contains("Points on the map: 2.", denovo.Pedir("vc_info", "Connected"));
        }
        var vcmap = Path.Combine(Par.PastaDoMod(raiz), "Mundo.vcmap");
        // Corrupting the current file makes the load fall back to the backup from the first save,
        // which has 1 point.
        File.WriteAllText(vcmap, "estragado");
        using (var doBak = Par.Jogo(raiz))
            Assert.Contains("Points on the map: 1.", doBak.Pedir("vc_info", "Connected"));
        // The corrupt file is kept aside under a "corrompido-" name.
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(vcmap), "Mundo.vcmap.corrompido-*"));
        // Deleting the world file creates a new world. Its points start at 0, and the old map file
        // is moved to an "outro-mundo-" name.
        File.Delete(Path.Combine(raiz, "worlds", "Mundo.fwl"));
        using (var outro = Par.Jogo(raiz))
            Assert.Contains("Points on the map: 0.", outro.Pedir("vc_info", "Connected"));
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(vcmap), "Mundo.vcmap.outro-mundo-*"));
    }

    [Fact]
    public void CapturaEIconesDosJogadoresViramPng()
    {
        var raiz = Par.NovaRaiz();
        string contraste;
        using (var jogo = Par.Jogo(raiz))
        {
            // Looks slightly downward at the nest so that the capture includes it.
            jogo.Enviar("spawn Spawner_GreydwarfNest 125 100", "goto 100 100", "wait 2.5", "look 125 -6 100", "wait 1");
            Assert.Contains("Saved to", jogo.Pedir("vc_capture", "capture"));
            Assert.Equal(480, LarguraDoPng(Path.Combine(Par.PastaDoMod(raiz), "capture.png")));
            contraste = Regex.Match(jogo.Pedir("vc_info", "Last visibility check"), @"contrast \d+").Value;
            // Repetir resends vc_colors until red is reported, after which the icon sheet is
            // checked.
            Assert.Contains("Your color: red", jogo.Repetir("vc_colors", "Your color: red"));
            Assert.Equal(640, LarguraDoPng(Path.Combine(Par.PastaDoMod(raiz), "player-icons.png")));
        }
        // Com as linhas invertidas, a leitura do contraste pega outras cores.
        Par.Ajustar(Par.Cfg(raiz), "Flip screen capture = false", "Flip screen capture = true");
        using var invertido = Par.Jogo(raiz);
        invertido.Enviar("spawn Spawner_GreydwarfNest 125 100", "goto 100 100", "wait 2.5", "look 125 -6 100", "wait 1");
        // The same scene with flipped rows must read a different contrast value.
        Assert.NotEqual(contraste, Regex.Match(invertido.Pedir("vc_info", "Last visibility check"), @"contrast \d+").Value);
    }
}
