using System;
using System.IO;
using Microsoft.Win32;

namespace EvtaBex
{
    public static class OptimizerService
    {
        private const string UltimatePerformancePlan = "e9a42b02-d5df-448d-aa00-03f14749eb61";
        private const string SystemProfileKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile";

        public static void OptimizePowerPlan()
        {
            // Energia Máxima: ativa o plano, criando-o com o próprio GUID quando ainda não existe;
            // sem ele, Alto Desempenho
            if (SystemToolsService.RunHidden("powercfg", $"/setactive {UltimatePerformancePlan}") == 0) return;
            SystemToolsService.RunHidden("powercfg", $"/duplicatescheme {UltimatePerformancePlan} {UltimatePerformancePlan}");
            if (SystemToolsService.RunHidden("powercfg", $"/setactive {UltimatePerformancePlan}") == 0) return;
            SystemToolsService.RunHidden("powercfg", "/setactive SCHEME_MIN");
        }

        /// <summary>Apaga o que puder ser apagado dentro da pasta; o que está em uso fica.</summary>
        internal static int DeleteFolderContents(string folder)
        {
            int removed = 0;
            if (!Directory.Exists(folder)) return 0;
            try
            {
                foreach (string file in Directory.EnumerateFiles(folder, "*", new EnumerationOptions { RecurseSubdirectories = true }))
                {
                    try { File.Delete(file); removed++; } catch { }
                }
                foreach (string dir in Directory.GetDirectories(folder))
                {
                    try { Directory.Delete(dir, true); } catch { }
                }
            }
            catch { }
            return removed;
        }

        public static void ClearTempFiles()
        {
            DeleteFolderContents(Path.GetTempPath());
            string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            if (windows != "") DeleteFolderContents(Path.Combine(windows, "Temp"));
        }

        public static void OptimizeNetwork()
        {
            // Sem limitação de rede e com o processador reservado para jogos
            SystemToolsService.SetRegistryValue(Registry.LocalMachine, SystemProfileKey, "NetworkThrottlingIndex", unchecked((int)0xFFFFFFFF));
            SystemToolsService.SetRegistryValue(Registry.LocalMachine, SystemProfileKey, "SystemResponsiveness", 0);
            string games = SystemProfileKey + @"\Tasks\Games";
            SystemToolsService.SetRegistryValue(Registry.LocalMachine, games, "GPU Priority", 8);
            SystemToolsService.SetRegistryValue(Registry.LocalMachine, games, "Priority", 6);
            SystemToolsService.SetRegistryValue(Registry.LocalMachine, games, "Scheduling Category", "High", RegistryValueKind.String);
            SystemToolsService.SetRegistryValue(Registry.LocalMachine, games, "SFIO Priority", "High", RegistryValueKind.String);
            SystemToolsService.RunHidden("ipconfig", "/flushdns");
        }

        public static void OptimizeFortnitePriority()
        {
            // CpuPriorityClass 3 = Alta
            SystemToolsService.SetRegistryValue(Registry.LocalMachine,
                @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Image File Execution Options\FortniteClient-Win64-Shipping.exe\PerfOptions",
                "CpuPriorityClass", 3);
        }
    }
}
