/*
 * Registers three Jotunn console commands for inspecting the mod. vc_info prints the connection
 * state, point count and last visibility check. vc_capture writes the latest screen capture to a
 * PNG. vc_colors prints the player's map color and saves the player icons to an image.
 */
using Jotunn.Entities;
using Jotunn.Managers;

namespace Cartografo;

static class Comandos
{
    internal static void Registrar()
    {
        CommandManager.Instance.AddConsoleCommand(new Info());
        CommandManager.Instance.AddConsoleCommand(new Capture());
        CommandManager.Instance.AddConsoleCommand(new Colors());
    }

    sealed class Info : ConsoleCommand
    {
        public override string Name => "vc_info";
        public override string Help => "Valheim Cartographer: points received from the server and the last visibility check";

        public override void Run(string[] args)
        {
            Console.instance.Print($"Connected: {Rede.Pronto}. Points on the map: {Marcadores.Pontos.Count}.");
            // An empty Ultima is shown as none yet.
            Console.instance.Print("Last visibility check: " + (Detector.Ultima.Length > 0 ? Detector.Ultima : "none yet"));
        }
    }

    sealed class Capture : ConsoleCommand
    {
        public override string Name => "vc_capture";
        public override string Help => "Valheim Cartographer: saves the last screen capture used for the contrast check";

        public override void Run(string[] args)
        {
            // Gravar returns null when no pixels have been read back, which selects the hint
            // telling the player where to look.
            var caminho = Captura.Gravar();
            Console.instance.Print(caminho != null
                ? "Saved to " + caminho + ". If it is upside down, turn on \"Flip screen capture\" in the config."
                : "No capture yet: look at a place that is not on the map yet.");
        }
    }

    sealed class Colors : ConsoleCommand
    {
        public override string Name => "vc_colors";
        public override string Help => "Valheim Cartographer: your map color, and saves the 10 player icons to a PNG";

        public override void Run(string[] args)
        {
            Console.instance.Print(Cores.Resumo());

            // A null path means the icon could not be painted, so the message points to the log
            // instead.
            var caminho = Cores.GravarPeoes();
            Console.instance.Print(caminho != null
                ? "Player icons saved to " + caminho + "."
                : "Could not paint the player icon: only names and your arrow get colors. See the BepInEx log.");
        }
    }
}
