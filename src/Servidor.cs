using System.Collections.Generic;
using System.IO;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace Cartografo
{
    /// <summary>
    /// Does anything only between Iniciar and Encerrar (ativo). It holds the points, the summed
    /// explored map and the watch over resources.
    /// </summary>
    internal static class Servidor
    {
        // --- pontos ---
        private sealed class Ponto
        {
            internal int Id;
            internal string Tipo;
            internal Vector3 Pos;
            /// <summary>
            /// Quem and Quando are only written to the file and never sent to clients.
            /// </summary>
            internal string Quem;
            internal long Quando;
        }

        /// <summary>
        /// A file with a different version is set aside by Ler and the world starts empty.
        /// </summary>
        private const int VersaoDoArquivo = 2;
        private static readonly Dictionary<int, Ponto> Pontos = new Dictionary<int, Ponto>();
        /// <summary>
        /// Saved in the file and never lowered, so ids of removed points are not handed out again.
        /// </summary>
        private static int proximoId = 1;
        private static string mundo;
        private static long idDoMundo;
        /// <summary>
        /// Salvar writes only while this is set. It is cleared only after a successful write.
        /// </summary>
        private static bool sujo;
        private static bool ativo;

        // --- exploração ---
        // Mapa explorado somado de todos os jogadores, um bit por posição.
        private static byte[] explorado = new byte[524288];
        /// <summary>
        /// Bit indices gained since the last burst, each added once.
        /// </summary>
        private static readonly List<int> NovosExplorados = new List<int>();
        /// <summary>
        /// Slices changed by whole-slice uploads, sent again whole at the next burst.
        /// </summary>
        private static readonly HashSet<int> FatiasNovas = new HashSet<int>();
        private const float EsperaParaConferir = 10f;
        private const float IntervaloDaVarredura = 600f;
        private const float IntervaloDoMapa = 5f;

        // A exploração nova sai em rajadas, no máximo uma a cada IntervaloDoMapa
        // segundos.
        private static float proximoMapa;
        private static float proximaVarredura;

        // --- vigilância ---
        private static readonly Queue<(float quando, Vector3 pos, int prefab)> AConferir =
            new Queue<(float quando, Vector3 pos, int prefab)>();
        /// <summary>
        /// Cached per type id, including empty sets. It is cleared on Iniciar.
        /// </summary>
        private static readonly Dictionary<string, HashSet<int>> HashesPorTipo = new Dictionary<string, HashSet<int>>();
        private static readonly HashSet<int> Vigiados = new HashSet<int>();
        /// <summary>
        /// Scratch buffers reused by Existe, cleared on every call.
        /// </summary>
        private static readonly List<ZDO> Achados = new List<ZDO>();
        private static readonly HashSet<ZoneSystem.SectorIndex> Visitados = new HashSet<ZoneSystem.SectorIndex>();

        // --- ciclo de vida ---

        internal static void Iniciar()
        {
            ativo = true;
            AConferir.Clear();
            NovosExplorados.Clear();
            FatiasNovas.Clear();
            Vigiados.Clear();
            HashesPorTipo.Clear();
            // Does nothing if the same world (name and uid) is already in memory.
            Carregar();
            ZDOMan.instance.m_onZDODestroyed += AoDestruirZdo;
            // Salva junto com o mundo; o -= evita inscrever duas vezes.
            ZNet.WorldSaveStarted -= Salvar;
            ZNet.WorldSaveStarted += Salvar;
            // Primeira varredura um minuto depois de subir.
            proximaVarredura = Time.time + 60f;
        }

        /// <summary>
        /// Salvar must run before ativo goes false, because it returns at once when inactive.
        /// </summary>
        internal static void Encerrar()
        {
            Salvar();
            ativo = false;
        }

        // --- persistência dos pontos ---

        private static string Arquivo(string nomeDoMundo)
        {
            // Arquivo próprio por mundo, na pasta de configuração.
            var pasta = Path.Combine(Paths.ConfigPath, "ValheimCartographer");
            Directory.CreateDirectory(pasta);
            // The file is named only by the world name. Ler tells apart same-name worlds by uid.
            return Path.Combine(pasta, nomeDoMundo + ".vcmap");
        }

        // Lê os pontos do mundo atual, se não forem os que já estão na memória.
        // Roda também a cada RPC, porque o mundo pode ter mudado sem o Iniciar
        // rodar.
        private static void Carregar()
        {
            var agora = ZNet.World;
            if (agora == null || string.IsNullOrEmpty(agora.m_name) ||
                (agora.m_name == mundo && agora.m_uid == idDoMundo))
            {
                return;
            }

            // The previous world's unsaved points and map are written before they are cleared.
            Salvar();
            mundo = agora.m_name;
            idDoMundo = agora.m_uid;
            // Cleared before reading, so nothing from the previous world survives.
            Zerar();

            var caminho = Arquivo(mundo);
            if (!File.Exists(caminho))
            {
                Plugin.Log.LogInfo($"Mundo {mundo}: começando sem pontos");
                return;
            }

            try
            {
                // A false return (other world or format) leaves the cleared state as it is.
                Ler(caminho);
            }
            catch (System.Exception e)
            {
                // O arquivo ilegível fica guardado numa cópia antes de tentar o .bak.
                Guardar(caminho, "corrompido");
                Plugin.Log.LogError($"Não consegui ler {caminho} ({e.Message}); tentando o .bak");
                // Discards whatever the failed read loaded before throwing.
                Zerar();
                try
                {
                    if (File.Exists(caminho + ".bak") && Ler(caminho + ".bak"))
                    {
                        // Marca sujo: ao primeiro pin novo, o salvar regrava o
                        // arquivo principal já consertado em vez de seguir lendo
                        // do backup a cada partida
                        sujo = true;
                        return;
                    }
                }
                catch (System.Exception e2)
                {
                    Plugin.Log.LogError($"O .bak também falhou ({e2.Message}); começando sem pontos");
                }
                // Reached when the .bak is missing, belongs to another world, or also throws.
                Zerar();
            }
        }

        private static void Zerar()
        {
            Pontos.Clear();
            explorado = new byte[524288];
            proximoId = 1;
            sujo = false;
        }

        // Devolve false se o arquivo é de outro mundo ou de outro formato,
        // depois de pô-lo de lado numa cópia.
        private static bool Ler(string caminho)
        {
            // Layout: version, uid, proximoId, count, then per point id, type, position, who,
            // when, then the compressed explored bytes. Salvar must write the same order.
            var pacote = new ZPackage(File.ReadAllBytes(caminho));
            var versao = pacote.ReadInt();
            var uid = pacote.ReadLong();
            if (versao != VersaoDoArquivo || uid != idDoMundo)
            {
                // Copiado de outro mundo com o mesmo nome, ou de outro formato.
                Guardar(caminho, $"outro-mundo-{uid}");
                Plugin.Log.LogWarning($"{caminho} é de outro mundo com o mesmo nome (id {uid}, versão {versao}); arquivo posto de lado, começando sem pontos");
                return false;
            }

            proximoId = pacote.ReadInt();
            var n = pacote.ReadInt();
            for (var i = 0; i < n; i++)
            {
                var p = new Ponto
                {
                    Id = pacote.ReadInt(),
                    Tipo = pacote.ReadString(),
                    Pos = pacote.ReadVector3(),
                    Quem = pacote.ReadString(),
                    Quando = pacote.ReadLong()
                };
                // A repeated id keeps the last one read.
                Pontos[p.Id] = p;
            }

            var vetor = pacote.ReadCompressedPackage().ReadByteArray();
            // A map of the wrong size is ignored, but the points still load.
            if (vetor.Length == explorado.Length)
            {
                explorado = vetor;
            }

            Plugin.Log.LogInfo($"Mundo {mundo}: {Pontos.Count} pontos carregados");
            return true;
        }

        private static void Guardar(string caminho, string motivo)
        {
            // Só cópia, com data no nome: o original segue onde está
            try
            {
                // The timestamp in the name keeps copies made in different seconds from
                // overwriting each other.
                File.Copy(caminho, $"{caminho}.{motivo}-{System.DateTime.Now:yyyyMMdd-HHmmss}", true);
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogError($"Não consegui copiar {caminho} ({e.Message})");
            }
        }

        internal static void Salvar()
        {
            if (!ativo || !sujo || string.IsNullOrEmpty(mundo))
            {
                return;
            }

            try
            {
                var pacote = new ZPackage();
                pacote.Write(VersaoDoArquivo);
                pacote.Write(idDoMundo);
                pacote.Write(proximoId);
                pacote.Write(Pontos.Count);
                foreach (var p in Pontos.Values)
                {
                    pacote.Write(p.Id);
                    pacote.Write(p.Tipo);
                    pacote.Write(p.Pos);
                    // A null finder is stored as an empty string.
                    pacote.Write(p.Quem ?? "");
                    pacote.Write(p.Quando);
                }
                pacote.WriteCompressed(Rede.Bytes(explorado));

                var caminho = Arquivo(mundo);
                var temporario = caminho + ".tmp";
                File.WriteAllBytes(temporario, pacote.GetArray());
                // Grava num temporário e troca de uma vez, guardando o anterior
                // como .bak.
                if (File.Exists(caminho))
                {
                    // The previous file becomes the .bak that Carregar falls back to.
                    File.Replace(temporario, caminho, caminho + ".bak");
                }
                else
                {
                    // The first save has nothing to replace, so there is no .bak yet.
                    File.Move(temporario, caminho);
                }
                sujo = false;
            }
            catch (System.Exception e)
            {
                // sujo stays set, so the next save tries again.
                Plugin.Log.LogError($"Não consegui gravar os pontos do mundo {mundo}: {e.Message}");
            }
        }

        // --- vigilância ---

        internal static void Atualizar()
        {
            if (!ativo)
            {
                return;
            }

            // Manda a exploração nova a todos, em rajadas.
            if (Time.time >= proximoMapa && (NovosExplorados.Count > 0 || FatiasNovas.Count > 0))
            {
                proximoMapa = Time.time + IntervaloDoMapa;
                for (var i = 0; i < NovosExplorados.Count; i += Exploracao.IndicesPorMensagem)
                {
                    // 0L goes to every peer.
                    ZRoutedRpc.instance.InvokeRoutedRPC(0L, Rede.RpcExplorado, Rede.Indices(NovosExplorados, i));
                }
                // Cleared only after all batches are sent.
                NovosExplorados.Clear();
                foreach (var fatia in FatiasNovas)
                {
                    ZRoutedRpc.instance.InvokeRoutedRPC(0L, Rede.RpcFatia, Rede.Fatia(fatia, false, 0, Exploracao.Recortar(explorado, fatia)));
                }
                FatiasNovas.Clear();
            }

            // The queue is in time order, so the loop stops at the first entry younger than
            // EsperaParaConferir (10 s).
            while (AConferir.Count > 0 && Time.time - AConferir.Peek().quando >= EsperaParaConferir)
            {
                var (_, pos, prefab) = AConferir.Dequeue();
                ConferirPerto(pos, prefab);
            }

            if (Time.time >= proximaVarredura)
            {
                proximaVarredura = Time.time + IntervaloDaVarredura;
                Varrer();
            }

            Cores.AtualizarServidor();
        }

        // --- servidor recebendo ---

        internal static void RPC_Ola(long remetente, ZPackage pacote)
        {
            if (!ativo)
            {
                return;
            }

            // The world may have changed without Iniciar running.
            Carregar();
            // Os pontos vão atrás das cores: a legenda já tem as suas quando
            // as bolinhas aparecem, e o contrário dá uma piscada sem cor.
            Cores.Enviar(remetente);

            // Copia para poder mandar em lotes por índice.
            var todos = new List<Ponto>(Pontos.Values);
            var enviados = 0;
            // Manda ao menos um pacote mesmo sem pontos: é ele que limpa os
            // pontos antigos do cliente e marca o fim da lista.
            do
            {
                // For example, 2500 points go as 1000, 1000 and 500. The first batch carries
                // replace=true and the last carries last=true. With zero points one empty batch
                // carries both.
                var n = Mathf.Min(Rede.PontosPorMensagem, todos.Count - enviados);
                var lote = new ZPackage();
                lote.Write(enviados == 0); // substitui o que o cliente tem
                lote.Write(enviados + n >= todos.Count); // último lote
                lote.Write(n);
                for (var i = enviados; i < enviados + n; i++)
                {
                    lote.Write(todos[i].Id);
                    lote.Write(todos[i].Tipo);
                    lote.Write(todos[i].Pos);
                }
                // Para este jogador só: os outros já tinham recebido cada ponto
                // na hora em que nasceu.
                ZRoutedRpc.instance.InvokeRoutedRPC(remetente, Rede.RpcTudo, lote);
                enviados += n;
            } while (enviados < todos.Count);

            // Exploração vai por último, só as fatias que têm algo.
            if (!Plugin.MapaCompartilhado.Value)
            {
                return;
            }
            var fatias = new List<int>();
            // Initial slices carry true and the count, so the client knows how many to expect.
            for (var i = 0; i < Exploracao.Fatias; i++)
            {
                if (!Exploracao.FatiaVazia(explorado, i))
                {
                    fatias.Add(i);
                }
            }
            foreach (var fatia in fatias)
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(remetente, Rede.RpcFatia, Rede.Fatia(fatia, true, fatias.Count, Exploracao.Recortar(explorado, fatia)));
            }
        }

        internal static void RPC_ParteDoMapa(long remetente, ZPackage pacote)
        {
            if (!ativo || !Plugin.MapaCompartilhado.Value)
            {
                return;
            }
            var fatia = pacote.ReadInt();
            // Marca de carga inicial e total: não servem aqui.
            pacote.ReadBool();
            pacote.ReadInt();
            var bits = pacote.ReadCompressedPackage().ReadByteArray();
            // Rejects out-of-range slices and wrongly sized data before touching the shared array.
            if (fatia < 0 || fatia >= Exploracao.Fatias || bits.Length != Exploracao.BytesPorFatia)
            {
                return;
            }

            // Só o que o servidor ainda não tinha marca a fatia para sair de novo.
            var inicio = fatia * Exploracao.BytesPorFatia;
            for (var i = 0; i < bits.Length; i++)
            {
                // Only bits the client has and the server lacks. Resending known ground changes
                // nothing and broadcasts nothing.
                var novo = (byte)(bits[i] & ~explorado[inicio + i]);
                if (novo != 0)
                {
                    explorado[inicio + i] |= novo;
                    FatiasNovas.Add(fatia);
                    sujo = true;
                }
            }
        }

        internal static void RPC_Achei(long remetente, ZPackage pacote)
        {
            if (!ativo)
            {
                return;
            }

            Carregar();
            // Same order as Rede.Achei writes: type id, then position.
            var tipo = pacote.ReadString();
            var pos = pacote.ReadVector3();
            // Unknown types are dropped.
            if (!Catalogo.PorId.TryGetValue(tipo, out var t))
            {
                return;
            }

            // Já tem um desse tipo perto: quem achou só não tinha o ponto.
            foreach (var ponto in Pontos.Values)
            {
                // Strictly closer than the type's Raio counts as the same spot.
                if (ponto.Tipo == tipo && Utils.DistanceXZ(ponto.Pos, pos) < t.Raio)
                {
                    return;
                }
            }

            // Ids grow by one and are never reused.
            var novo = new Ponto { Id = proximoId++, Tipo = tipo, Pos = pos };
            // Sem peer é o próprio servidor que achou (jogo local): fica o nome
            // do jogador dele.
            novo.Quem = ZNet.instance.GetPeer(remetente)?.m_playerName ?? Player.m_localPlayer?.GetPlayerName() ?? "";
            novo.Quando = System.DateTime.UtcNow.Ticks;
            Pontos[novo.Id] = novo;
            sujo = true;

            // Todos os jogadores veem o pin na hora; só quem achou recebe o aviso.
            var avisa = new ZPackage();
            avisa.Write(novo.Id);
            avisa.Write(tipo);
            avisa.Write(pos);
            // Echoed so only the finder's client shows the message.
            avisa.Write(remetente);
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, Rede.RpcNovo, avisa);
        }

        internal static void RPC_Acabou(long remetente, ZPackage pacote)
        {
            if (!ativo)
            {
                return;
            }
            var id = pacote.ReadInt();
            // Só pontos de base são apagados à mão; os outros somem sozinhos
            // quando o recurso acaba.
            if (Pontos.TryGetValue(id, out var ponto) && ponto.Tipo == Catalogo.Base.Id)
            {
                Remover(id);
            }
        }

        internal static void RPC_Explorei(long remetente, ZPackage pacote)
        {
            if (!ativo || !Plugin.MapaCompartilhado.Value)
            {
                return;
            }

            foreach (var i in Rede.LerIndices(pacote))
            {
                // Out-of-range indices are skipped rather than indexing past the array.
                if (i < 0 || i >= explorado.Length * 8)
                {
                    continue;
                }
                // Só chega o que o cliente achou novo, mas confere mesmo assim:
                // a próxima rajada sai com base em NovosExplorados, e colocar o
                // mesmo índice duas vezes mandava uma cópia a mais para todo mundo.
                var mascara = (byte)(1 << (i & 7));
                if ((explorado[i >> 3] & mascara) == 0)
                {
                    explorado[i >> 3] |= mascara;
                    NovosExplorados.Add(i);
                    sujo = true;
                }
            }
        }

        private static void Remover(int id)
        {
            // An unknown id changes nothing and broadcasts nothing.
            if (!Pontos.Remove(id))
            {
                return;
            }
            sujo = true;

            var pacote = new ZPackage();
            pacote.Write(id);
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, Rede.RpcSumiu, pacote);
        }

        // --- quem vigia o quê -------------------------------------------------

        // Pontos cujo recurso sumiu são apagados: uma conferência pouco depois
        // de cada destruição vigiada e uma varredura periódica de todos.

        // Prefabs que mantêm um ponto desse tipo vivo, ou null se o tipo não é
        // vigiado. A base é vigiada pelas camas.
        private static HashSet<int> Hashes(Tipo tipo)
        {
            // The base is watched through beds. With no bed hashes known, bases are never removed
            // automatically.
            if (ReferenceEquals(tipo, Catalogo.Base))
            {
                return Camas.Hashes.Count > 0 ? Camas.Hashes : null;
            }
            // This case is not cached, so it is asked again once the scene exists.
            if (tipo.Restos == null || ZNetScene.instance == null)
            {
                return null;
            }

            // Built once per type. Missing prefabs are logged once, when the set is built.
            if (!HashesPorTipo.TryGetValue(tipo.Id, out var hashes))
            {
                hashes = new HashSet<int>();
                foreach (var nome in tipo.Restos)
                {
                    if (ZNetScene.instance.GetPrefab(nome) != null)
                    {
                        hashes.Add(nome.GetStableHashCode());
                    }
                    else
                    {
                        Plugin.Log.LogWarning($"Tipo {tipo.Id}: prefab {nome} não existe no jogo");
                    }
                }
                HashesPorTipo[tipo.Id] = hashes;
            }
            // An empty set means unwatched, same as null.
            return hashes.Count > 0 ? hashes : null;
        }

        private static void AoDestruirZdo(ZDO zdo)
        {
            if (!ativo)
            {
                return;
            }

            // Montado na primeira destruição, e de novo enquanto vazio.
            if (Vigiados.Count == 0)
            {
                foreach (var tipo in Catalogo.PorId.Values)
                {
                    var hashes = Hashes(tipo);
                    if (hashes != null)
                    {
                        Vigiados.UnionWith(hashes);
                    }
                }
            }

            var prefab = zdo.GetPrefab();
            if (Vigiados.Contains(prefab))
            {
                // Only time, position and prefab are kept, not the ZDO itself.
                AConferir.Enqueue((Time.time, zdo.GetPosition(), prefab));
            }
        }

        private static void ConferirPerto(Vector3 pos, int prefab)
        {
            var sumidos = new List<int>();
            foreach (var ponto in Pontos.Values)
            {
                if (!Catalogo.PorId.TryGetValue(ponto.Tipo, out var tipo))
                {
                    continue;
                }
                var hashes = Hashes(tipo);
                if (hashes != null && hashes.Contains(prefab) &&
                    Utils.DistanceXZ(ponto.Pos, pos) <= tipo.Raio + 15f && !Existe(tipo, ponto.Pos))
                {
                    sumidos.Add(ponto.Id);
                }
            }
            // Removal waits until the loop ends, because Remover changes Pontos.
            sumidos.ForEach(Remover);
        }

        private static void Varrer()
        {
            var sumidos = new List<int>();
            foreach (var ponto in Pontos.Values)
            {
                if (Catalogo.PorId.TryGetValue(ponto.Tipo, out var tipo) && Hashes(tipo) != null &&
                    !Existe(tipo, ponto.Pos))
                {
                    sumidos.Add(ponto.Id);
                }
            }
            // Same as above: Remover must not run while iterating Pontos.
            sumidos.ForEach(Remover);
        }

        // Procura, nas zonas em volta do ponto, algum objeto que ainda o mantém.
        private static bool Existe(Tipo tipo, Vector3 pos)
        {
            var hashes = Hashes(tipo);
            if (hashes == null)
            {
                // A type without watched prefabs always counts as present, so it is never removed.
                return true;
            }

            // For example, Raio 20 gives a search radius of 30.
            var alcance = tipo.Raio + 10f;
            // Looks in the 3×3 zones around the point's zone. Achados collects across all nine
            // calls.
            var zona = ZoneSystem.GetZone(pos);
            Achados.Clear();
            Visitados.Clear();
            for (var dy = -1; dy <= 1; dy++)
            {
                for (var dx = -1; dx <= 1; dx++)
                {
                    ZDOMan.instance.FindObjects(new Vector2s(zona.x + dx, zona.y + dy), Achados, Visitados);
                }
            }

            foreach (var zdo in Achados)
            {
                if (hashes.Contains(zdo.GetPrefab()) && Utils.DistanceXZ(zdo.GetPosition(), pos) <= alcance &&
                    (!tipo.SoNaoColhidos || !zdo.GetBool(ZDOVars.s_picked, false)))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
