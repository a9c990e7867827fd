using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Testes;

/// <summary>Um par (servidor ou cliente) rodando o início (example/) no seu próprio processo e pasta.</summary>
public sealed class Par : System.IDisposable
{
    readonly Process processo;
    readonly List<string> saida = new();
    public readonly string Raiz;

    public static string NovaRaiz() => Directory.CreateTempSubdirectory("cartografo-").FullName;

    public static int PortaLivre()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        var porta = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return porta;
    }

    public Par(string raiz, params string[] args)
    {
        Raiz = raiz;
        var dll = Path.Combine(System.AppContext.BaseDirectory, "Exemplo.dll");
        var info = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
        info.ArgumentList.Add(dll);
        info.ArgumentList.Add("--root");
        info.ArgumentList.Add(raiz);
        foreach (var a in args) info.ArgumentList.Add(a);
        processo = Process.Start(info);
        processo.OutputDataReceived += (_, e) => { if (e.Data != null) lock (saida) saida.Add(e.Data); };
        processo.BeginOutputReadLine();
    }

    public static string Cfg(string raiz) => Path.Combine(raiz, "BepInEx", "config", "evlalin.cartographer.cfg");
    public static string PastaDoMod(string raiz) => Path.Combine(raiz, "BepInEx", "config", "ValheimCartographer");

    /// <summary>Troca textos no arquivo de ajustes.</summary>
    public static void Ajustar(string cfg, params string[] dePara)
    {
        var texto = File.ReadAllText(cfg);
        for (var i = 0; i < dePara.Length; i += 2) texto = texto.Replace(dePara[i], dePara[i + 1]);
        File.WriteAllText(cfg, texto);
    }

    /// <summary>Um servidor com o próprio jogador, pronto para jogar.</summary>
    public static Par Jogo(string raiz = null)
    {
        var par = Servidor(raiz ?? NovaRaiz(), PortaLivre());
        par.Esperar("Servidor mandou");
        return par;
    }

    /// <summary>Um servidor dedicado já ouvindo; com ajustes, o arquivo vem de uma primeira partida, trocado antes desta.</summary>
    public static Par Dedicado(int porta, string raiz = null, params string[] ajustes)
    {
        raiz ??= NovaRaiz();
        if (ajustes.Length > 0)
        {
            Servidor(raiz, porta, "srv", "--dedicated").Sair();
            Ajustar(Cfg(raiz), ajustes);
        }
        var par = Servidor(raiz, porta, "srv", "--dedicated");
        par.Esperar("listening");
        return par;
    }

    /// <summary>Um cliente que entrou e já recebeu os pontos do servidor.</summary>
    public static Par Entrar(int porta, string nome, params string[] mais)
    {
        var par = Cliente(porta, nome, mais);
        par.Esperar("Servidor mandou");
        return par;
    }

    public static Par Servidor(string raiz, int porta, string nome = "Ana", params string[] mais) =>
        new(raiz, new[] { "--world", "Mundo", "--port", porta.ToString(), "--name", nome }.Concat(mais).ToArray());

    public static Par Cliente(int porta, string nome, params string[] mais) =>
        new(NovaRaiz(), new[] { "--connect", "127.0.0.1:" + porta, "--name", nome, "--account", "conta-" + nome }.Concat(mais).ToArray());

    public void Enviar(params string[] linhas)
    {
        foreach (var l in linhas) processo.StandardInput.WriteLine(l);
        processo.StandardInput.Flush();
    }

    public string[] Linhas()
    {
        lock (saida) return saida.ToArray();
    }

    /// <summary>Espera uma linha que contenha o texto, a partir da linha dada; falha após o prazo.</summary>
    public string Esperar(string texto, int segundos = 20, int desde = 0)
    {
        for (var t = 0; t < segundos * 20; t++)
        {
            var achada = Linhas().Skip(desde).FirstOrDefault(l => l.Contains(texto));
            if (achada != null) return achada;
            Thread.Sleep(50);
        }
        Assert.Fail($"'{texto}' não apareceu. Saída:\n" + string.Join("\n", Linhas()));
        return null;
    }

    /// <summary>Manda o comando e espera a resposta que contém o texto, vinda depois dele.</summary>
    public string Pedir(string comando, string resposta, int segundos = 20)
    {
        var desde = Linhas().Length;
        Enviar(comando);
        return Esperar(resposta, segundos, desde);
    }

    /// <summary>Abre ou fecha o mapa grande e devolve o que ele mostrou, até a linha da seta.</summary>
    public string[] Mapa()
    {
        var desde = Linhas().Length;
        Enviar("map");
        Esperar("own arrow", 20, desde);
        var linhas = Linhas().Skip(desde).ToList();
        return linhas.Take(linhas.FindIndex(l => l.Contains("own arrow")) + 1).ToArray();
    }

    /// <summary>Repete o comando a cada segundo até uma resposta conter o texto.</summary>
    public string Repetir(string comando, string texto, int segundos = 20)
    {
        for (var t = 0; t < segundos; t++)
        {
            var desde = Linhas().Length;
            Enviar(comando);
            Thread.Sleep(1000);
            var achada = Linhas().Skip(desde).FirstOrDefault(l => l.Contains(texto));
            if (achada != null) return achada;
        }
        Assert.Fail($"'{texto}' não apareceu após '{comando}'. Saída:\n" + string.Join("\n", Linhas()));
        return null;
    }

    public string[] Sair()
    {
        if (!processo.HasExited)
        {
            Enviar("quit");
            processo.StandardInput.Close();
            if (!processo.WaitForExit(20000)) processo.Kill(true);
        }
        processo.WaitForExit();
        return Linhas();
    }

    public void Dispose() => Sair();
}
