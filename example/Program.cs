// O início: faz pelo mod o que o BepInEx e o jogo fazem (ver README), sobre o stand-in de stubs/.
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using BepInEx;
using Cartografo;
using UnityEngine;

namespace Exemplo;

public static class Inicio
{
    public const float Quadro = 1f / 30f;
    static float esperarAte;

    /// <summary>
    /// --root DIR --world NAME [--port P] --name PLAYER [--account ID] [--dedicated], ou
    /// --root DIR --connect 127.0.0.1:P --name PLAYER --account ID [--mod-version V].
    /// </summary>
    public static bool Iniciar(string[] args)
    {
        var opcoes = new Dictionary<string, string>();
        for (var i = 0; i < args.Length; i++)
            opcoes[args[i]] = i + 1 < args.Length && !args[i + 1].StartsWith("--") ? args[++i] : "";
        Paths.SetGameRoot(opcoes.GetValueOrDefault("--root", "."));
        ZNet.NomeDoJogador = opcoes.GetValueOrDefault("--name", "");
        ZNet.ContaDoJogador = opcoes.GetValueOrDefault("--account", ZNet.NomeDoJogador);
        // Como o BepInEx: o plugin nasce num objeto do jogo, e o Awake dele roda.
        var plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        // Só para experimentar a conferência de versão: o cliente se apresenta com outra versão do mod.
        if (opcoes.TryGetValue("--mod-version", out var versao)) plugin.Info.Version = System.Version.Parse(versao);
        if (opcoes.TryGetValue("--connect", out var endereco))
        {
            var partes = endereco.Split(':');
            if (ZNet.Conectar(partes[0], int.Parse(partes[1])) == null) return false;
        }
        else
        {
            ZNet.Hospedar(opcoes.GetValueOrDefault("--world", "Mundo"), int.Parse(opcoes.GetValueOrDefault("--port", "2456")), opcoes.ContainsKey("--dedicated"));
        }
        // Entrar no mundo: o Game.Start roda no primeiro quadro.
        new GameObject("_Game").AddComponent<Game>();
        Quadros.Rodar(Quadro);
        return true;
    }

    /// <summary>Roda uma linha do console; false para sair. "wait S" deixa S segundos de jogo passar antes da próxima.</summary>
    public static bool Linha(string linha)
    {
        var a = linha.Trim().Split(' ');
        if (a[0] == "quit") return false;
        if (a[0] == "wait" && a.Length > 1) esperarAte = Time.time + float.Parse(a[1], CultureInfo.InvariantCulture);
        else global::Console.instance.TryRunCommand(linha);
        return true;
    }

    public static bool Esperando => Time.time < esperarAte;

    /// <summary>Sair como o jogo sai: OnApplicationQuit, ZNet.Shutdown e o OnDestroy do ZNet.</summary>
    public static void Sair()
    {
        Quadros.Sair();
        if (ZNet.instance == null) return;
        ZNet.instance.Shutdown();
        Object.Destroy(ZNet.instance.gameObject);
    }

    static int Main(string[] args)
    {
        if (!Iniciar(args)) return 1;
        var linhas = new BlockingCollection<string>();
        new Thread(() =>
        {
            for (string l; (l = System.Console.ReadLine()) != null;) linhas.Add(l);
            linhas.CompleteAdding();
        }) { IsBackground = true }.Start();
        var relogio = System.Diagnostics.Stopwatch.StartNew();
        for (long quadro = 1; ; quadro++)
        {
            if (!Esperando)
            {
                if (linhas.TryTake(out var linha))
                {
                    if (!Linha(linha)) break;
                }
                else if (linhas.IsCompleted) break;
            }
            Quadros.Rodar(Quadro);
            // Uns 30 quadros por segundo de relógio.
            var adiante = (int)(quadro * Quadro * 1000 - relogio.ElapsedMilliseconds);
            if (adiante > 0) Thread.Sleep(adiante);
        }
        Sair();
        return 0;
    }
}
