using HarmonyLib;

namespace Cartografo
{
    // Salva os pontos antes de o ZNet ir embora, seja pelo Shutdown, seja
    // pelo OnDestroy.
    [HarmonyPatch(typeof(ZNet), nameof(ZNet.Shutdown))]
    internal static class SalvarAoDesligar
    {
        /// <summary>
        /// Running twice is harmless: after the first call ativo is false and Salvar returns.
        /// </summary>
        private static void Prefix() => Servidor.Encerrar();
    }

    /// <summary>
    /// OnDestroy is private, so it is named by string.
    /// </summary>
    [HarmonyPatch(typeof(ZNet), "OnDestroy")]
    internal static class SalvarAoSair
    {
        private static void Prefix() => Servidor.Encerrar();
    }
}
