using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Cartografo
{
    // Rede dos pontos e do mapa explorado. O servidor guarda por mundo; o
    // cliente recebe e espelha.
    internal static class Rede
    {
        // Sobe quando o formato do que trafega muda; vai no primeiro pacote do
        // cliente.
        private const int Protocolo = 3;

        /// <summary>
        /// Each RpcTudo batch carries at most this many points. The server sizes its batches with
        /// it, so 2500 points go out as 1000, 1000 and 500.
        /// </summary>
        internal const int PontosPorMensagem = 1000;

        // "VC_" de Valheim Cartographer: o RPC roteado é só o nome, duas mods
        // escolhendo nomes parecidos iam se roubar ouvintes.
        internal const string RpcOla = "VC_Hello";
        internal const string RpcParteDoMapa = "VC_MapPart";
        internal const string RpcAchei = "VC_Found";
        internal const string RpcAcabou = "VC_Gone";
        internal const string RpcExplorei = "VC_Explored";
        internal const string RpcTudo = "VC_All";
        internal const string RpcFatia = "VC_MapSlice";
        internal const string RpcNovo = "VC_New";
        internal const string RpcSumiu = "VC_Removed";
        internal const string RpcExplorado = "VC_ExploredAll";
        internal const string RpcCores = "VC_Colors";

        /// <summary>
        /// Makes the hello go out once per world entry. Reiniciar clears it, so the next Game.Start
        /// sends it again.
        /// </summary>
        private static bool olaEnviado;
        /// <summary>
        /// Turns true only when the batch marked as last arrives. With zero points, the single
        /// empty batch is both first and last.
        /// </summary>
        internal static bool Pronto { get; private set; }

        /// <summary>
        /// Both server and client handlers are registered on every peer, and the IsDedicated and
        /// ativo checks inside them decide which side acts.
        /// </summary>
        internal static void Registrar()
        {
            var rpc = ZRoutedRpc.instance;
            rpc.Register<ZPackage>(RpcOla, Servidor.RPC_Ola);
            rpc.Register<ZPackage>(RpcParteDoMapa, Servidor.RPC_ParteDoMapa);
            rpc.Register<ZPackage>(RpcAchei, Servidor.RPC_Achei);
            rpc.Register<ZPackage>(RpcAcabou, Servidor.RPC_Acabou);
            rpc.Register<ZPackage>(RpcExplorei, Servidor.RPC_Explorei);
            rpc.Register<ZPackage>(RpcTudo, RPC_Tudo);
            rpc.Register<ZPackage>(RpcFatia, RPC_Fatia);
            rpc.Register<ZPackage>(RpcNovo, RPC_Novo);
            rpc.Register<ZPackage>(RpcSumiu, RPC_Sumiu);
            rpc.Register<ZPackage>(RpcExplorado, RPC_Explorado);
            rpc.Register<ZPackage>(RpcCores, Cores.RPC_Cores);
        }

        /// <summary>
        /// Drops everything the client mirrored from the previous world, so markers and map from
        /// that world never linger into the next.
        /// </summary>
        internal static void Reiniciar()
        {
            olaEnviado = false;
            Pronto = false;
            Marcadores.Limpar();
            Exploracao.Reiniciar();
            Detector.Reiniciar();
            Cores.Reiniciar();
        }

        // Fica tentando até o Minimap do jogador estar pronto e o RPC estar
        // vivo. Não "ouve" uma conexão: quem entra no meio da partida não ouve
        // nada e não ganharia nada.
        internal static void AtualizarCliente()
        {
            if (olaEnviado || ZRoutedRpc.instance == null || Player.m_localPlayer == null
                || Minimap.instance == null || !Minimap.instance.m_hasGenerated)
            {
                return;
            }

            // Set before anything else, so the early returns below still leave the hello sent
            // exactly once.
            olaEnviado = true;
            var ola = new ZPackage();
            ola.Write(Protocolo);
            ZRoutedRpc.instance.InvokeRoutedRPC(RpcOla, ola);

            // Null when sharing is off or there is nothing local. In that case only the hello is
            // sent.
            var partes = Plugin.MapaCompartilhado.Value ? Exploracao.BitsLocais() : null;
            if (partes == null)
            {
                return;
            }
            // Só as fatias com algo explorado viajam.
            for (var i = 0; i < Exploracao.Fatias; i++)
            {
                if (Exploracao.FatiaVazia(partes, i))
                {
                    continue;
                }
                // A client upload is never part of an initial load, hence false and a count of 0.
                // The server ignores both.
                ZRoutedRpc.instance.InvokeRoutedRPC(RpcParteDoMapa, Fatia(i, false, 0, Exploracao.Recortar(partes, i)));
            }
        }

        internal static void Achei(Tipo tipo, Vector3 posicao)
        {
            var p = new ZPackage();
            p.Write(tipo.Id);
            p.Write(posicao);
            ZRoutedRpc.instance.InvokeRoutedRPC(RpcAchei, p);
        }

        /// <summary>
        /// The server acts on this only for base markers.
        /// </summary>
        internal static void Acabou(int id)
        {
            var p = new ZPackage();
            p.Write(id);
            ZRoutedRpc.instance.InvokeRoutedRPC(RpcAcabou, p);
        }

        internal static void Explorei(List<int> indices)
        {
            // Manda em rajadas para não estourar o lote de uma mensagem
            for (var i = 0; i < indices.Count; i += Exploracao.IndicesPorMensagem)
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(RpcExplorei, Indices(indices, i));
            }
        }

        // Lista de posições de bit, comprimida como um todo (padrão do jogo).
        internal static ZPackage Indices(List<int> indices, int inicio)
        {
            // The last batch is shorter: counted from inicio, never past the end of the list.
            var n = Mathf.Min(Exploracao.IndicesPorMensagem, indices.Count - inicio);
            var solto = new ZPackage();
            solto.Write(n);
            for (var k = inicio; k < inicio + n; k++)
            {
                solto.Write(indices[k]);
            }

            var pacote = new ZPackage();
            pacote.WriteCompressed(solto);
            return pacote;
        }

        internal static List<int> LerIndices(ZPackage pacote)
        {
            var solto = pacote.ReadCompressedPackage();
            var total = solto.ReadInt();
            // Cada pacote leva no máximo 10000 posições (ver Indices).
            if (total < 0 || total > Exploracao.IndicesPorMensagem)
            {
                // A count outside that range yields an empty list rather than reading past what
                // was written.
                return new List<int>();
            }
            var indices = new List<int>(total);
            for (var k = 0; k < total; k++)
            {
                indices.Add(solto.ReadInt());
            }
            return indices;
        }

        // Embrulha um bloco de bytes num pacote, para ser comprimido.
        internal static ZPackage Bytes(byte[] bytes)
        {
            var pacote = new ZPackage();
            pacote.Write(bytes);
            return pacote;
        }

        // Uma fatia do mapa, com os bytes comprimidos (padrão do jogo).
        internal static ZPackage Fatia(int fatia, bool inicial, int totalInicial, byte[] dados)
        {
            var pacote = new ZPackage();
            pacote.Write(fatia);
            // Marca se a fatia faz parte da carga inicial de quem acabou de
            // entrar, e quantas fatias essa carga tem.
            pacote.Write(inicial);
            pacote.Write(totalInicial);
            pacote.WriteCompressed(Bytes(dados));
            return pacote;
        }

        // Servidor -> jogador: lista completa dos pontos, em lotes
        private static void RPC_Tudo(long remetente, ZPackage pacote)
        {
            // Servidor dedicado não tem mapa para mostrar
            if (ZNet.instance.IsDedicated())
            {
                return;
            }

            // The read order must match RPC_Ola's write order: replace flag, last flag, count,
            // then id, type and position per point.
            var substitui = pacote.ReadBool();
            var fim = pacote.ReadBool();
            if (substitui)
            {
                // Only the first batch clears, so a rejoin replaces stale markers instead of
                // adding to them.
                Marcadores.Limpar();
            }

            var n = pacote.ReadInt();
            for (var i = 0; i < n; i++)
            {
                var id = pacote.ReadInt();
                var tipo = pacote.ReadString();
                var pos = pacote.ReadVector3();
                Marcadores.Adicionar(id, tipo, pos);
            }

            if (fim)
            {
                Pronto = true;
                Plugin.Log.LogInfo($"Servidor mandou {Marcadores.Pontos.Count} pontos");
            }
        }

        // Servidor -> jogador: uma fatia do mapa explorado
        private static void RPC_Fatia(long remetente, ZPackage pacote)
        {
            if (ZNet.instance.IsDedicated() || !Plugin.MapaCompartilhado.Value)
            {
                return;
            }
            // Same field order as Fatia writes: slice, initial flag, initial count, then the
            // compressed bytes.
            var fatia = pacote.ReadInt();
            var inicial = pacote.ReadBool();
            var totalInicial = pacote.ReadInt();
            Exploracao.ReceberFatia(fatia, inicial, totalInicial,
                pacote.ReadCompressedPackage().ReadByteArray());
        }

        // Servidor -> jogador: avisa que um novo ponto foi descoberto
        private static void RPC_Novo(long remetente, ZPackage pacote)
        {
            if (ZNet.instance.IsDedicated())
            {
                return;
            }
            var id = pacote.ReadInt();
            var tipo = pacote.ReadString();
            var pos = pacote.ReadVector3();
            // The id of whoever reported the point, echoed by the server.
            var de = pacote.ReadLong();

            Marcadores.Adicionar(id, tipo, pos);
            // Every client adds the marker, but only the one whose routed id matches the finder
            // shows the message.
            if (de == ZRoutedRpc.instance.m_id && Plugin.AvisoAoDescobrir.Value &&
                Player.m_localPlayer != null && Catalogo.PorId.TryGetValue(tipo, out var t))
            {
                Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, "$msg_pin_added: " + t.Rotulo,
                    0, Icones.Obter(t));
            }
        }

        // Servidor -> jogador: um ponto foi apagado
        private static void RPC_Sumiu(long remetente, ZPackage pacote)
        {
            if (ZNet.instance.IsDedicated())
            {
                return;
            }
            Marcadores.Remover(pacote.ReadInt());
        }

        // Servidor -> jogador: exploração nova somada de todos
        private static void RPC_Explorado(long remetente, ZPackage pacote)
        {
            if (ZNet.instance.IsDedicated() || !Plugin.MapaCompartilhado.Value)
            {
                return;
            }
            Exploracao.AplicarIndices(LerIndices(pacote));
        }
    }

    [HarmonyPatch(typeof(Game), nameof(Game.Start))]
    internal static class RegistrarRede
    {
        // Game.Start roda de novo a cada entrada num mundo: registra os RPCs,
        // zera o estado do cliente e, no servidor, liga o lado dele.
        private static void Postfix()
        {
            // Registers before resetting state. The server side is started only on the host, after
            // the client state is cleared.
            Rede.Registrar();
            Rede.Reiniciar();
            if (ZNet.instance != null && ZNet.instance.IsServer())
            {
                Servidor.Iniciar();
            }
        }
    }
}
