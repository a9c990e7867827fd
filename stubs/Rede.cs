// Stand-in for Valheim's networking (ZPackage, ZRoutedRpc, ZNet), not the real game: peers over TCP on loopback.
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace Splatform
{
    /// <summary>
    /// Imitates Valheim's networking over loopback TCP. A host listens and accepts sockets on a
    /// background thread. ZNet.Update then drains the accepted sockets and each connection's queued
    /// frames, so all packet handling runs on the frame thread. Each frame is a 4-byte length
    /// followed by a ZPackage body whose first int is a Msg tag. A client sends Ola with its name,
    /// account and compatibility data, then waits up to about ten seconds for Aceito, which carries
    /// its uid, the server's id, the world, and the initial objects and synced values. Routed RPCs
    /// and object changes or removals go from a client to the server, which relays them to the
    /// other accepted peers; every half second the server sends the player list and each client
    /// sends its own state.
    /// </summary>
    public struct PlatformUserID
    {
        readonly string id;
        public PlatformUserID(string id) => this.id = id;
        public static readonly PlatformUserID None = new("None");
        public override string ToString() => id ?? "None";
    }
}

/// <summary>Escrita e leitura binária, como a do jogo.</summary>
public class ZPackage
{
    readonly MemoryStream dados;
    readonly BinaryWriter escritor;
    readonly BinaryReader leitor;

    public ZPackage() : this(new byte[0]) { }

    public ZPackage(byte[] bytes)
    {
        dados = new MemoryStream();
        dados.Write(bytes, 0, bytes.Length);
        dados.Position = 0;
        escritor = new BinaryWriter(dados);
        leitor = new BinaryReader(dados);
    }

    public void Write(int v) => escritor.Write(v);
    public void Write(long v) => escritor.Write(v);
    public void Write(float v) => escritor.Write(v);
    public void Write(bool v) => escritor.Write(v);
    public void Write(string v) => escritor.Write(v);
    public void Write(byte[] v) { escritor.Write(v.Length); escritor.Write(v); }
    public void Write(ZPackage p) => Write(p.GetArray());
    public void Write(Vector3 v) { Write(v.x); Write(v.y); Write(v.z); }

    public void WriteCompressed(ZPackage p)
    {
        using var saida = new MemoryStream();
        using (var gz = new GZipStream(saida, CompressionLevel.Fastest)) gz.Write(p.GetArray());
        Write(saida.ToArray());
    }

    public int ReadInt() => leitor.ReadInt32();
    public long ReadLong() => leitor.ReadInt64();
    public float ReadSingle() => leitor.ReadSingle();
    public bool ReadBool() => leitor.ReadBoolean();
    public string ReadString() => leitor.ReadString();
    public byte[] ReadByteArray() => leitor.ReadBytes(leitor.ReadInt32());
    public ZPackage ReadPackage() => new(ReadByteArray());
    public Vector3 ReadVector3() => new(ReadSingle(), ReadSingle(), ReadSingle());

    public ZPackage ReadCompressedPackage()
    {
        using var gz = new GZipStream(new MemoryStream(ReadByteArray()), CompressionMode.Decompress);
        using var saida = new MemoryStream();
        gz.CopyTo(saida);
        return new ZPackage(saida.ToArray());
    }

    public byte[] GetArray() => dados.ToArray();
}

/// <summary>RPCs por nome entre os pares: 0 vai a todos, o próprio incluído; sem alvo vai ao servidor.</summary>
public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    public long m_id;
    readonly Dictionary<string, System.Action<long, ZPackage>> tratadores = new();

    public ZRoutedRpc(long id) => m_id = id;

    public void Register<T>(string nome, System.Action<long, T> tratador) =>
        tratadores[nome] = (de, p) => tratador(de, (T)(object)p);

    public void InvokeRoutedRPC(string nome, params object[] args) => InvokeRoutedRPC(ZNet.instance.m_idDoServidor, nome, args);

    /// <summary>
    /// Only the first argument is carried, and only if it is a ZPackage; any further arguments are
    /// dropped. The game serializes each argument instead, and Register's cast here likewise works
    /// only when T is ZPackage.
    /// </summary>
    public void InvokeRoutedRPC(long alvo, string nome, params object[] args)
    {
        var carga = args.Length > 0 ? ((ZPackage)args[0]).GetArray() : new byte[0];
        ZNet.instance.Rotear(m_id, alvo, nome, carga, null);
    }

    internal void Tratar(long de, string nome, byte[] carga)
    {
        if (tratadores.TryGetValue(nome, out var t)) t(de, new ZPackage(carga));
    }
}

public class ZNetPeer
{
    public long m_uid;
    public string m_playerName;
    internal Conexao conexao;
    internal ZNet.PlayerInfo info;
}

public class World
{
    public string m_name;
    public long m_uid;
}

/// <summary>Uma conexão TCP: quadros com o tamanho na frente, lidos numa thread e tratados no quadro do jogo.</summary>
class Conexao
{
    readonly TcpClient tcp;
    readonly NetworkStream fluxo;
    internal readonly ConcurrentQueue<ZPackage> Entrada = new();
    internal volatile bool fechada;

    internal Conexao(TcpClient tcp)
    {
        this.tcp = tcp;
        fluxo = tcp.GetStream();
        new Thread(Ler) { IsBackground = true }.Start();
    }

    void Ler()
    {
        try
        {
            var leitor = new BinaryReader(fluxo);
            while (true) Entrada.Enqueue(new ZPackage(leitor.ReadBytes(leitor.ReadInt32())));
        }
        catch (System.Exception) { fechada = true; }
    }

    internal void Enviar(ZPackage p)
    {
        if (fechada) return;
        var bytes = p.GetArray();
        try
        {
            fluxo.Write(System.BitConverter.GetBytes(bytes.Length));
            fluxo.Write(bytes);
        }
        catch (System.Exception) { fechada = true; }
    }

    internal void Fechar()
    {
        fechada = true;
        tcp.Close();
    }
}

public class ZNet : MonoBehaviour
{
    enum Msg { Ola, Aceito, Recusado, Rpc, ZdoMudou, ZdoSumiu, Estado, Jogadores }

    public class UserInfo
    {
        public Splatform.PlatformUserID m_id;
    }

    public class PlayerInfo
    {
        public string m_name;
        public ZDOID m_characterID;
        public UserInfo m_userInfo = new();
        public bool m_publicPosition;
        public Vector3 m_position;
    }

    public static ZNet instance;
    public static World World { get; private set; }
    public static event System.Action WorldSaveStarted;

    bool servidor, dedicado;
    internal long m_idDoServidor;
    TcpListener ouvinte;
    Conexao doServidor;
    readonly ConcurrentQueue<TcpClient> chegando = new();
    readonly List<ZNetPeer> m_peers = new();
    List<PlayerInfo> jogadores = new();
    bool m_publicReferencePosition;
    float proximoEstado;
    /// <summary>O nome e a conta do jogador deste processo.</summary>
    public static string NomeDoJogador = "", ContaDoJogador = "";

    public bool IsServer() => servidor;
    public bool IsDedicated() => dedicado;
    public ZNetPeer GetPeer(long uid) => m_peers.FirstOrDefault(p => p.m_uid == uid);
    public bool IsReferencePositionPublic() => m_publicReferencePosition;
    public void SetPublicReferencePosition(bool publico) => m_publicReferencePosition = publico;

    static ZNet Criar(bool servidor, bool dedicado, long id)
    {
        var z = new GameObject("_NetSceneRoot").AddComponent<ZNet>();
        z.servidor = servidor;
        z.dedicado = dedicado;
        ZRoutedRpc.instance = new ZRoutedRpc(id);
        new ZDOMan(id);
        return z;
    }

    /// <summary>Um servidor na porta dada (0: uma livre), com o mundo lido de worlds/ sob a pasta do jogo.</summary>
    public static ZNet Hospedar(string mundo, int porta, bool dedicado)
    {
        var z = Criar(true, dedicado, System.Random.Shared.NextInt64(1, long.MaxValue));
        z.m_idDoServidor = ZRoutedRpc.instance.m_id;
        var pasta = Path.Combine(BepInEx.Paths.GameRootPath, "worlds");
        Directory.CreateDirectory(pasta);
        var fwl = Path.Combine(pasta, mundo + ".fwl");
        if (!File.Exists(fwl)) File.WriteAllText(fwl, System.Random.Shared.NextInt64(1, long.MaxValue).ToString());
        World = new World { m_name = mundo, m_uid = long.Parse(File.ReadAllText(fwl)) };
        ZDOMan.instance.Carregar(Path.Combine(pasta, mundo + ".db"));
        z.ouvinte = new TcpListener(IPAddress.Loopback, porta);
        z.ouvinte.Start();
        System.Console.WriteLine($"Server for world {mundo} listening on 127.0.0.1:{z.Porta}");
        new Thread(() =>
        {
            try { while (true) z.chegando.Enqueue(z.ouvinte.AcceptTcpClient()); }
            catch (System.Exception) { }
        }) { IsBackground = true }.Start();
        return z;
    }

    public int Porta => ((IPEndPoint)ouvinte.LocalEndpoint).Port;

    /// <summary>Entra num servidor; devolve null se não conseguiu ou foi recusado.</summary>
    public static ZNet Conectar(string host, int porta)
    {
        Conexao c;
        try { c = new Conexao(new TcpClient(host, porta)); }
        catch (SocketException e)
        {
            System.Console.WriteLine($"Could not connect to {host}:{porta}: {e.Message}");
            return null;
        }
        var ola = Pacote(Msg.Ola);
        ola.Write(NomeDoJogador);
        ola.Write(ContaDoJogador);
        ola.Write(Compatibilidade.Versoes());
        c.Enviar(ola);
        ZPackage resposta = null;
        for (var espera = 0; espera < 1000 && !c.Entrada.TryDequeue(out resposta) && !c.fechada; espera++) Thread.Sleep(10);
        var tipo = resposta == null ? Msg.Recusado : (Msg)resposta.ReadInt();
        if (tipo != Msg.Aceito)
        {
            System.Console.WriteLine("Connection refused by the server: " + (resposta != null ? resposta.ReadString() : "no answer"));
            c.Fechar();
            return null;
        }
        var z = Criar(false, false, resposta.ReadLong());
        z.doServidor = c;
        z.m_idDoServidor = resposta.ReadLong();
        World = new World { m_name = resposta.ReadString(), m_uid = resposta.ReadLong() };
        ZDOMan.instance.Receber(resposta.ReadPackage());
        SynchronizationManager.Receber(resposta.ReadPackage());
        System.Console.WriteLine($"Connected to {host}:{porta}, world {World.m_name}");
        return z;
    }

    static ZPackage Pacote(Msg tipo)
    {
        var p = new ZPackage();
        p.Write((int)tipo);
        return p;
    }

    /// <summary>Entrega um RPC: aqui, ao servidor ou aos outros pares, conforme o alvo.</summary>
    internal void Rotear(long de, long alvo, string nome, byte[] carga, Conexao origem)
    {
        var aqui = ZRoutedRpc.instance.m_id;
        if (alvo == 0 || alvo == aqui) ZRoutedRpc.instance.Tratar(de, nome, carga);
        if (alvo == aqui) return;
        var p = Pacote(Msg.Rpc);
        p.Write(de);
        p.Write(alvo);
        p.Write(nome);
        p.Write(carga);
        if (!servidor)
        {
            if (origem == null) doServidor.Enviar(p);
            return;
        }
        foreach (var par in Entraram().Where(par => par.conexao != origem && (alvo == 0 || alvo == par.m_uid))) par.conexao.Enviar(p);
    }

    /// <summary>Os pares que o servidor já aceitou.</summary>
    IEnumerable<ZNetPeer> Entraram() => m_peers.Where(par => par.m_playerName != null);

    /// <summary>Uma mudança de objeto feita aqui: o servidor manda a todos, o cliente ao servidor.</summary>
    internal void Espalhar(ZPackage p, Conexao origem)
    {
        if (servidor) foreach (var par in Entraram().Where(par => par.conexao != origem)) par.conexao.Enviar(p);
        else if (origem == null) doServidor.Enviar(p);
    }

    internal void ZdoMudou(ZDO zdo)
    {
        var p = Pacote(Msg.ZdoMudou);
        zdo.Escrever(p);
        Espalhar(p, null);
    }

    internal void ZdoSumiu(ZDOID id)
    {
        var p = Pacote(Msg.ZdoSumiu);
        p.Write(id.UserID);
        p.Write(id.ID);
        Espalhar(p, null);
    }

    PlayerInfo MeuJogador()
    {
        var jogador = Player.m_localPlayer;
        if (jogador == null) return null;
        return new PlayerInfo
        {
            m_name = NomeDoJogador, m_characterID = jogador.GetZDOID(), m_publicPosition = m_publicReferencePosition,
            m_position = jogador.transform.position, m_userInfo = new UserInfo { m_id = new Splatform.PlatformUserID(ContaDoJogador) },
        };
    }

    /// <summary>Os jogadores: o servidor monta a lista, os clientes recebem a dele.</summary>
    public List<PlayerInfo> GetPlayerList()
    {
        if (!servidor) return jogadores;
        var lista = m_peers.Where(p => p.info != null).Select(p => p.info).ToList();
        var meu = MeuJogador();
        if (meu != null) lista.Insert(0, meu);
        return lista;
    }

    static void EscreverJogador(ZPackage p, PlayerInfo j)
    {
        p.Write(j.m_name);
        p.Write(j.m_userInfo.m_id.ToString());
        p.Write(j.m_characterID.UserID);
        p.Write(j.m_characterID.ID);
        p.Write(j.m_publicPosition);
        p.Write(j.m_position);
    }

    static PlayerInfo LerJogador(ZPackage p) => new()
    {
        m_name = p.ReadString(), m_userInfo = new UserInfo { m_id = new Splatform.PlatformUserID(p.ReadString()) },
        m_characterID = new ZDOID(p.ReadLong(), p.ReadLong()), m_publicPosition = p.ReadBool(), m_position = p.ReadVector3(),
    };

    void Update()
    {
        if (servidor)
        {
            while (chegando.TryDequeue(out var tcp)) m_peers.Add(new ZNetPeer { conexao = new Conexao(tcp) });
            foreach (var par in m_peers.ToList())
            {
                while (par.conexao.Entrada.TryDequeue(out var p)) Tratar(p, par);
                if (par.conexao.fechada)
                {
                    m_peers.Remove(par);
                    if (par.m_playerName != null) System.Console.WriteLine($"{par.m_playerName} left");
                }
            }
        }
        else if (doServidor != null)
        {
            while (doServidor.Entrada.TryDequeue(out var p)) Tratar(p, null);
            if (doServidor.fechada)
            {
                System.Console.WriteLine("Disconnected from the server");
                doServidor = null;
            }
        }
        if (Time.time < proximoEstado) return;
        proximoEstado = Time.time + 0.5f;
        if (servidor)
        {
            var lista = Pacote(Msg.Jogadores);
            var todos = GetPlayerList();
            lista.Write(todos.Count);
            todos.ForEach(j => EscreverJogador(lista, j));
            foreach (var par in m_peers.Where(p => p.info != null)) par.conexao.Enviar(lista);
        }
        else if (doServidor != null && MeuJogador() is PlayerInfo eu)
        {
            var estado = Pacote(Msg.Estado);
            EscreverJogador(estado, eu);
            doServidor.Enviar(estado);
        }
    }

    void Tratar(ZPackage p, ZNetPeer par)
    {
        var origem = par?.conexao ?? doServidor;
        switch ((Msg)p.ReadInt())
        {
            case Msg.Ola:
                var nome = p.ReadString();
                var conta = p.ReadString();
                var erro = Compatibilidade.Conferir(p.ReadPackage());
                if (erro != null)
                {
                    System.Console.WriteLine($"Refused {nome}: {erro}");
                    var nao = Pacote(Msg.Recusado);
                    nao.Write(erro);
                    origem.Enviar(nao);
                    m_peers.Remove(par);
                    origem.Fechar();
                    return;
                }
                par.m_uid = System.Random.Shared.NextInt64(1, long.MaxValue);
                par.m_playerName = nome;
                var sim = Pacote(Msg.Aceito);
                sim.Write(par.m_uid);
                sim.Write(m_idDoServidor);
                sim.Write(World.m_name);
                sim.Write(World.m_uid);
                sim.Write(ZDOMan.instance.Todos());
                sim.Write(SynchronizationManager.Valores());
                origem.Enviar(sim);
                System.Console.WriteLine($"{nome} joined ({conta})");
                break;
            case Msg.Rpc:
                Rotear(p.ReadLong(), p.ReadLong(), p.ReadString(), p.ReadByteArray(), origem);
                break;
            case Msg.ZdoMudou:
                ZDOMan.instance.Aplicar(ZDO.Ler(p));
                Espalhar(p, origem);
                break;
            case Msg.ZdoSumiu:
                var id = new ZDOID(p.ReadLong(), p.ReadLong());
                if (ZDOMan.instance.Remover(id)) Espalhar(p, origem);
                break;
            case Msg.Estado:
                par.info = LerJogador(p);
                break;
            case Msg.Jogadores:
                var n = p.ReadInt();
                jogadores = Enumerable.Range(0, n).Select(_ => LerJogador(p)).ToList();
                break;
        }
    }

    /// <summary>Grava o mundo: avisa quem salva junto e escreve os objetos.</summary>
    public void Save()
    {
        if (!servidor) return;
        WorldSaveStarted?.Invoke();
        GravarMundo();
    }

    void GravarMundo() => ZDOMan.instance.Gravar(Path.Combine(BepInEx.Paths.GameRootPath, "worlds", World.m_name + ".db"));

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shutdown()
    {
        if (servidor)
        {
            GravarMundo();
            ouvinte?.Stop();
        }
        m_peers.ForEach(p => p.conexao.Fechar());
        doServidor?.Fechar();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    void Awake() => instance = this;
}
