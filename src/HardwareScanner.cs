using System;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Threading.Tasks;

namespace EvtaBex
{
    public static class HardwareScanner
    {
        // Host medido pelo Ping ao fim da otimização
        public static string PingHost = "8.8.8.8";

        private static PerformanceCounter? _cpuCounter;
        private static PerformanceCounter? _ramAvailableCounter;
        // Nome da GPU lido na varredura do início
        internal static string GpuName { get; private set; } = "";
        private static double _totalRamGb;

        // Faixas de GPU (pelo nome) e o FPS base de cada uma
        private static readonly (string[] names, int fps)[] GpuTiers =
        {
            (new[] { "RTX 50", "RTX 40", "RX 9", "RX 7" }, 360),
            (new[] { "RTX 30", "RX 6" }, 280),
            (new[] { "RTX 20", "GTX 16", "RX 5" }, 200),
            (new[] { "GTX", "RX" }, 144),
        };

        private static string? QueryWmi(string wmiClass, string property)
        {
            try
            {
                using var searcher = new ManagementObjectSearcher($"SELECT {property} FROM {wmiClass}");
                foreach (ManagementObject obj in searcher.Get())
                {
                    string? value = obj[property]?.ToString()?.Trim();
                    if (!string.IsNullOrEmpty(value)) return value;
                }
            }
            catch { }
            return null;
        }

        public static string GetCPUName() => QueryWmi("Win32_Processor", "Name") ?? "CPU não identificada";

        public static string GetGPUName()
        {
            GpuName = QueryWmi("Win32_VideoController", "Name") ?? "GPU não identificada";
            return GpuName;
        }

        public static string GetTotalRAM()
        {
            if (!ulong.TryParse(QueryWmi("Win32_ComputerSystem", "TotalPhysicalMemory"), out ulong bytes))
                return "RAM não identificada";
            _totalRamGb = bytes / 1073741824.0;
            return $"{Math.Round(_totalRamGb)} GB";
        }

        public static void InitializeCounters()
        {
            try
            {
                _cpuCounter = new PerformanceCounter("Processor", "% Processor Time", "_Total");
                // A primeira leitura do contador de CPU é sempre 0: serve só de referência
                _cpuCounter.NextValue();
                _ramAvailableCounter = new PerformanceCounter("Memory", "Available MBytes");
            }
            catch { }
        }

        public static int GetCpuUsage()
        {
            try
            {
                return _cpuCounter == null ? 0 : (int)Math.Round(_cpuCounter.NextValue());
            }
            catch { return 0; }
        }

        public static string GetRamUsage()
        {
            double usedGb = 0;
            try
            {
                if (_ramAvailableCounter != null)
                    usedGb = Math.Max(0, _totalRamGb - _ramAvailableCounter.NextValue() / 1024.0);
            }
            catch { }
            return $"{usedGb:0.0} / {Math.Round(_totalRamGb):0} GB";
        }

        public static async Task<string> GetRealPingAsync()
        {
            try
            {
                using var ping = new Ping();
                PingReply reply = await ping.SendPingAsync(PingHost, 2000);
                if (reply.Status == IPStatus.Success) return $"{reply.RoundtripTime} ms";
            }
            catch { }
            return "--";
        }

        public static string EstimateFPS()
        {
            string gpu = GpuName.ToUpperInvariant();
            // GPU integrada ou desconhecida fica na faixa mais baixa
            int baseFps = GpuTiers.FirstOrDefault(t => t.names.Any(gpu.Contains)).fps;
            if (baseFps == 0) baseFps = 60;

            // 12 threads é a referência; menos threads limitam, mais threads ajudam até 20%
            double cpuFactor = Math.Clamp(Environment.ProcessorCount / 12.0, 0.5, 1.2);
            double ramFactor = _totalRamGb >= 15 ? 1.0 : _totalRamGb >= 7 ? 0.85 : 0.65;
            return $"~{(int)(baseFps * cpuFactor * ramFactor)}";
        }
    }
}
