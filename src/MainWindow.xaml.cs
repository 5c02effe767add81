/*
 * Drives the main window of a Windows tuning tool. The constructor fills a hardware summary,
 * starts a one-second monitor timer and a five-minute auto RAM-cleaning timer, builds a hidden
 * tray icon and starts a background update check. Button handlers hand slow work to
 * SystemToolsService, OptimizerService and AdvancedOptimizer through Task.Run, then write the
 * results to text blocks on the UI thread after each await. The eight-stage optimize handler keeps
 * a 16-step counter and ends in a three-second cooldown that re-enables its button. Sidebar
 * buttons switch pages through ShowPage, and CleanupOnExit undoes the timer resolution and removes
 * the tray icon.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using System.Diagnostics;
using System.Management;
using System.Text.Json;
using System.Windows.Input;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Forms;
using Microsoft.Win32;

namespace EvtaBex
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Created anew by each StartCooldown call; its Tick handler stops it once _cooldownSeconds
        /// reaches zero.
        /// </summary>
        private DispatcherTimer? _cooldownTimer;
        /// <summary>
        /// Seconds left before the optimize button is re-enabled; StartCooldown sets it and each
        /// tick decrements it.
        /// </summary>
        private int _cooldownSeconds = 0;
        private DispatcherTimer? _monitorTimer;
        private DispatcherTimer? _autoRamTimer;
        private NotifyIcon? _trayIcon;
        /// <summary>
        /// Address opened by the download button; CheckForAppUpdateAsync replaces it only with an
        /// absolute http or https URL, otherwise this default stays.
        /// </summary>
        private string _pendingUpdateUrl = "https://downloads.app.example/app/App_.exe";

        public MainWindow()
        {
            InitializeComponent();

            // The three hardware strings are read synchronously on the UI thread during
            // construction and joined with double-spaced pipes into one spec line.
            string cpu = HardwareScanner.GetCPUName();
            string gpu = HardwareScanner.GetGPUName();
            string ram = HardwareScanner.GetTotalRAM();
            TxtSpecs.Text = $"{cpu}  |  {gpu}  |  {ram}";

            // Inicia contadores de hardware em background (não trava a interface)
            Task.Run(() => HardwareScanner.InitializeCounters());

            // Monitoramento em tempo real da CPU e RAM (atualiza a cada 1 segundo)
            _monitorTimer = new DispatcherTimer();
            _monitorTimer.Interval = TimeSpan.FromSeconds(1);
            // DispatcherTimer ticks on the UI thread, so the handler can write TxtCPU and TxtRAM
            // directly; the CPU value gets a percent sign appended, while the RAM text is shown as
            // returned.
            _monitorTimer.Tick += (s, e) => {
                TxtCPU.Text = $"{HardwareScanner.GetCpuUsage()}%";
                TxtRAM.Text = HardwareScanner.GetRamUsage();
            };
            _monitorTimer.Start();

            // AUTO-CLEANING RAM: Roda limpeza silenciosa a cada 5 minutos caso a opção esteja marcada
            _autoRamTimer = new DispatcherTimer();
            _autoRamTimer.Interval = TimeSpan.FromMinutes(5);
            // The checkbox is read at each tick rather than when the timer starts, so toggling it
            // takes effect at the next five-minute mark, and the first cleanup comes five minutes
            // after startup at the earliest. The cleanup runs on a pool thread so the UI does not
            // stall, and the amount it returns is discarded here.
            _autoRamTimer.Tick += async (s, e) => {
                if (ChkAutoRam.IsChecked == true)
                {
                    await Task.Run(() => SystemToolsService.CleanRamWorkingSets());
                }
            };
            _autoRamTimer.Start();

            // Inicializa ícone da bandeja do sistema
            InitializeSystemTray();

            // Verifica atualização silenciosamente na inicialização
            _ = CheckForAppUpdateAsync();

            // Permite arrastar a janela sem bordas do Windows
            this.MouseLeftButtonDown += (s, e) =>
            {
                // DragMove only works while the left button is held, so the state check guards the
                // call; this is what lets the borderless window be moved by dragging it.
                if (e.ButtonState == MouseButtonState.Pressed)
                    this.DragMove();
            };

            // Ties cleanup to the window closing, so the timer resolution and tray icon are
            // released even when the window closes by a path other than the close button.
            this.Closed += (s, e) => CleanupOnExit();
        }

        private void CleanupOnExit()
        {
            // Errors are swallowed so closing always proceeds. Setting the field to null after
            // disposal makes any later call skip the tray part.
            try
            {
                // Restaura a resolução original do cronômetro do Windows ao fechar o app (segurança)
                SystemToolsService.SetTimerResolution(false);
                if (_trayIcon != null)
                {
                    _trayIcon.Visible = false;
                    _trayIcon.Dispose();
                    _trayIcon = null;
                }
            }
            catch { }
        }

        // ==========================================
        // BANDEJA DO SISTEMA (SEGUNDO PLANO)
        // ==========================================

        private void InitializeSystemTray()
        {
            // Builds the tray icon and its menu but leaves the icon hidden;
            // BtnMinimizeToTray_Click shows it and RestoreFromTray hides it again. Errors are
            // swallowed, so if NotifyIcon cannot be created _trayIcon stays null and the
            // minimize-to-tray button falls back to a plain minimize.
            try
            {
                _trayIcon = new NotifyIcon();
                _trayIcon.Text = "Calnefen ZeroDelay v2.0";
                
                // Tenta carregar o ícone do executável atual, fallback para o ícone do sistema
                try
                {
                    // The icon is taken from the running executable when its path resolves to an
                    // existing file; a missing path, a missing file or an extraction error all
                    // fall back to the generic application icon.
                    string? exePath = Process.GetCurrentProcess().MainModule?.FileName;
                    if (!string.IsNullOrEmpty(exePath) && File.Exists(exePath))
                    {
                        _trayIcon.Icon = System.Drawing.Icon.ExtractAssociatedIcon(exePath);
                    }
                    else
                    {
                        _trayIcon.Icon = System.Drawing.SystemIcons.Application;
                    }
                }
                catch
                {
                    _trayIcon.Icon = System.Drawing.SystemIcons.Application;
                }

                ContextMenuStrip contextMenu = new ContextMenuStrip();
                contextMenu.Items.Add("Abrir Calnefen ZeroDelay", null, (s, e) => RestoreFromTray());
                // The RAM cleanup runs on a pool thread; after the await, a balloon shows the
                // returned value as megabytes for 2.5 seconds. The null-conditional call covers
                // the icon having been disposed while the cleanup ran.
                contextMenu.Items.Add("Limpar RAM Agora", null, async (s, e) =>
                {
                    long freed = await Task.Run(() => SystemToolsService.CleanRamWorkingSets());
                    _trayIcon?.ShowBalloonTip(2500, "Calnefen ZeroDelay", $"Limpeza concluída: {freed} MB de RAM liberados!", ToolTipIcon.Info);
                });
                contextMenu.Items.Add(new ToolStripSeparator());
                // Exit goes through CleanupOnExit first, so the timer resolution is restored
                // before the application shuts down.
                contextMenu.Items.Add("Sair", null, (s, e) => 
                {
                    CleanupOnExit();
                    System.Windows.Application.Current.Shutdown();
                });

                _trayIcon.ContextMenuStrip = contextMenu;
                // Double-click restores the window in the same way as the Open menu item.
                _trayIcon.DoubleClick += (s, e) => RestoreFromTray();

                _trayIcon.Visible = false; // Inicialmente invisível
            }
            catch { }
        }

        private void BtnMinimizeToTray_Click(object sender, RoutedEventArgs e)
        {
            // If the tray icon could not be created, the window is minimized to the taskbar
            // instead of hidden, so it stays reachable.
            if (_trayIcon != null)
            {
                this.Hide();
                _trayIcon.Visible = true;
                // The balloon text depends on whether the timer resolution is currently held, to
                // note that the setting stays active while the window is hidden.
                string msg = SystemToolsService.IsTimerResolutionActive ? "Timer 0.5ms ativo em segundo plano." : "Clique duas vezes no ícone para abrir novamente.";
                _trayIcon.ShowBalloonTip(2500, "Calnefen ZeroDelay em 2º Plano", msg, ToolTipIcon.Info);
            }
            else
            {
                this.WindowState = WindowState.Minimized;
            }
        }

        private void RestoreFromTray()
        {
            // Dispatcher.Invoke runs the restore on the window's thread, and runs it directly when
            // the call is already there; the method is reached from tray menu and double-click
            // handlers. Show, then Normal, then Activate brings a hidden or minimized window to
            // the front. The tray icon is hidden again, so it only appears while the window is
            // hidden by the minimize-to-tray button.
            this.Dispatcher.Invoke(() =>
            {
                this.Show();
                this.WindowState = WindowState.Normal;
                this.Activate();
                if (_trayIcon != null)
                {
                    _trayIcon.Visible = false;
                }
            });
        }



        /// <summary>
        /// Started without await from the constructor; its continuation resumes on the UI thread
        /// and can set banner text directly. A null result changes nothing. Otherwise the banner is
        /// shown even when the download URL is rejected, and in that case the button keeps the
        /// previous address.
        /// </summary>
        private async Task CheckForAppUpdateAsync()
        {
            var remote = await SystemToolsService.CheckForUpdatesAsync();
            if (remote != null)
            {
                if (IsWebUrl(remote.downloadUrl))
                {
                    _pendingUpdateUrl = remote.downloadUrl;
                }
                TxtUpdateTitle.Text = "🚀 Nova atualização disponível: v" + remote.version + "!";
                if (!string.IsNullOrWhiteSpace(remote.notes))
                {
                    TxtUpdateNotes.Text = remote.notes;
                }
                UpdateBanner.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Accepts only absolute URIs with an http or https scheme. Null, relative strings such as
        /// "app.exe", and ftp or file URIs all return false, so only a web address reaches the
        /// shell launch below.
        /// </summary>
        private static bool IsWebUrl(string? url)
        {
            return Uri.TryCreate(url, UriKind.Absolute, out Uri? uri)
                && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp);
        }

        private void BtnDownloadUpdate_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The string is handed to the shell with UseShellExecute, which opens a web URL in
                // the default browser; launch errors are swallowed.
                if (!IsWebUrl(_pendingUpdateUrl)) return;

                Process.Start(new ProcessStartInfo
                {
                    FileName = _pendingUpdateUrl,
                    UseShellExecute = true
                });
            }
            catch { }
        }

        private void BtnMinimize_Click(object sender, RoutedEventArgs e)
        {
            this.WindowState = WindowState.Minimized;
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            CleanupOnExit();
            // Cleanup runs before Shutdown, so the timer resolution is restored on this exit path
            // as well.
            System.Windows.Application.Current.Shutdown();
        }

        private void BtnCreateShortcut_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // If the main module path cannot be read, the method returns without showing any
                // message.
                string appPath = Process.GetCurrentProcess().MainModule?.FileName ?? "";
                if (string.IsNullOrEmpty(appPath)) return;

                string desktop = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                string shortcutPath = Path.Combine(desktop, "Calnefen ZeroDelay.lnk");

                // Usa PowerShell para criar o atalho nativo
                string psShortcutPath = shortcutPath.Replace("'", "''");
                // Both paths go inside single-quoted PowerShell strings, where a quote is escaped
                // by doubling it; a folder named Bob's becomes Bob''s, so the string is not cut
                // short.
                string psAppPath = appPath.Replace("'", "''");
                // The whole script is passed as one double-quoted -Command argument. It creates
                // the shortcut through the WScript.Shell COM object, using the executable as both
                // target and icon, and -NoProfile skips the user's profile scripts.
                string psCommand = $"-NoProfile -ExecutionPolicy Bypass -Command \"$WshShell = New-Object -comObject WScript.Shell; $Shortcut = $WshShell.CreateShortcut('{psShortcutPath}'); $Shortcut.TargetPath = '{psAppPath}'; $Shortcut.IconLocation = '{psAppPath}'; $Shortcut.Save()\"";
                
                using var process = Process.Start(new ProcessStartInfo
                {
                    FileName = "powershell",
                    Arguments = psCommand,
                    CreateNoWindow = true,
                    UseShellExecute = false
                });
                // WaitForExit blocks the UI thread until PowerShell finishes. Success requires
                // three things: the process started, the exit code is zero, and the .lnk file
                // exists.
                process?.WaitForExit();
                if (process == null || process.ExitCode != 0 || !File.Exists(shortcutPath))
                {
                    System.Windows.MessageBox.Show("Não foi possível criar o atalho na Área de Trabalho.", "Erro", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                System.Windows.MessageBox.Show("Atalho criado com sucesso na sua Área de Trabalho!", "Atalho Criado", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                // Errors from starting the process or resolving paths are shown to the user rather
                // than swallowed.
                System.Windows.MessageBox.Show("Erro ao criar atalho: " + ex.Message, "Erro", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // ==========================================
        // BOTÕES DE HARDWARE NATIVO (Opcionais)
        // ==========================================

        private void BtnTimerRes_Click(object sender, RoutedEventArgs e)
        {
            // Toggles by requesting the opposite of the current state; the button is then drawn
            // from the state and interval the service returns, not from the requested value.
            var (active, currentMs) = SystemToolsService.SetTimerResolution(!SystemToolsService.IsTimerResolutionActive);
            UpdateTimerButtonUI(active, currentMs);
        }

        private void UpdateTimerButtonUI(bool active, double currentMs)
        {
            // The interval is formatted with two decimals, so 0.5 shows as "0.50ms". The off
            // branch ignores currentMs and shows a fixed label.
            if (active)
            {
                BtnTimerRes.Content = $"⏱️ Timer {currentMs:0.00}ms: ON";
                BtnTimerRes.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#10B981"));
                BtnTimerRes.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#4ade80"));
                TxtStatus.Text = $"⏱️ Timer Resolution travado em {currentMs:0.00}ms (use 'Ficar Aberto em 2º Plano' ao jogar).";
            }
            else
            {
                BtnTimerRes.Content = "⏱️ Timer 0.5ms: OFF";
                BtnTimerRes.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#2e2e3d"));
                BtnTimerRes.Foreground = new SolidColorBrush(System.Windows.Media.Colors.White);
                TxtStatus.Text = "Timer Resolution retornado ao padrão do Windows.";
            }
        }

        private async void BtnCleanRam_Click(object sender, RoutedEventArgs e)
        {
            // The button is disabled so a second cleanup cannot start, and it is re-enabled only
            // after the await returns.
            BtnCleanRam.IsEnabled = false;
            BtnCleanRam.Content = "🧹 Limpando...";

            long freed = await Task.Run(() => SystemToolsService.CleanRamWorkingSets());
            
            // RAM usage is refreshed at once instead of waiting for the next one-second monitor
            // tick.
            TxtRAM.Text = HardwareScanner.GetRamUsage();
            TxtStatus.Text = $"🧹 Limpeza concluída! {freed} MB de memória RAM liberados.";
            TxtStatus.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#4ade80"));

            BtnCleanRam.Content = "🧹 Limpar RAM Agora";
            BtnCleanRam.IsEnabled = true;
        }

        private async void BtnRestore_Click(object sender, RoutedEventArgs e)
        {
            var result = System.Windows.MessageBox.Show("Deseja restaurar as configurações padrão do Windows?\n\nIsso reativa: Efeitos Visuais, Impressora (Spooler), Busca do Windows, Plano Equilibrado e configurações padrão de USB/Mouse.",
                "Restaurar Padrões do Windows", MessageBoxButton.YesNo, MessageBoxImage.Warning);

            // Any answer other than Yes, including closing the dialog, cancels.
            if (result != MessageBoxResult.Yes) return;

            BtnRestore.IsEnabled = false;
            BtnRestore.Content = "↩️ Restaurando...";
            TxtStatus.Text = "Restaurando configurações padrão do Windows...";

            // The restore runs on a pool thread. The timer button is reset to off afterwards
            // whether or not the restore succeeded; 15.62 is passed, but the off branch does not
            // display it.
            bool success = await Task.Run(() => SystemToolsService.RestoreDefaultSettings());
            UpdateTimerButtonUI(false, 15.62);

            if (success)
            {
                // The optimization counter is cleared only on full success; a partial failure
                // leaves the previous count shown.
                TxtOptCount.Text = "0/16";
                TxtStatus.Text = "✅ Padrões do Windows restaurados! Reinicie o PC para concluir.";
                TxtStatus.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#4ade80"));
                System.Windows.MessageBox.Show("Configurações padrão do Windows restauradas com sucesso!", "Restauração Concluída", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                TxtStatus.Text = "⚠️ Não foi possível restaurar todas as chaves.";
            }

            // Both outcomes restore the label and re-enable the button.
            BtnRestore.Content = "↩️ Restaurar Padrões";
            BtnRestore.IsEnabled = true;
        }

        // ==========================================
        // NAVEGAÇÃO DO MENU SIDEBAR
        // ==========================================
        
        private void ShowPage(string page)
        {
            // Oculta todas as páginas
            PageDashboard.Visibility = Visibility.Collapsed;
            // Every page is collapsed and every nav button reset before the requested one is
            // highlighted, so a known key shows exactly one page. An unknown key leaves all pages
            // hidden and no button active.
            PageComoFunciona.Visibility = Visibility.Collapsed;
            PageBios.Visibility = Visibility.Collapsed;
            PageProcessos.Visibility = Visibility.Collapsed;

            // Reseta as cores de todos os botões de menu
            var inactiveColor = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#888888"));
            var transparent = new SolidColorBrush(System.Windows.Media.Colors.Transparent);
            BtnNavDash.Background = transparent;
            BtnNavDash.Foreground = inactiveColor;
            BtnNavDash.BorderBrush = transparent;
            BtnNavComoFunciona.Background = transparent;
            BtnNavComoFunciona.Foreground = inactiveColor;
            BtnNavComoFunciona.BorderBrush = transparent;
            BtnNavBios.Background = transparent;
            BtnNavBios.Foreground = inactiveColor;
            BtnNavBios.BorderBrush = transparent;
            BtnNavProcessos.Background = transparent;
            BtnNavProcessos.Foreground = inactiveColor;
            BtnNavProcessos.BorderBrush = transparent;

            // Define as cores estilo Terminal Roxo Premium
            var activeBorderColor = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#7a42f4"));
            var activeBgColor = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1d1533"));

            // The processes page reloads its list on every visit, so it reflects the moment it is
            // opened.
            switch (page)
            {
                case "dashboard":
                    PageDashboard.Visibility = Visibility.Visible;
                    BtnNavDash.Background = activeBgColor;
                    BtnNavDash.Foreground = new SolidColorBrush(System.Windows.Media.Colors.White);
                    BtnNavDash.BorderBrush = activeBorderColor;
                    break;
                case "como_funciona":
                    PageComoFunciona.Visibility = Visibility.Visible;
                    BtnNavComoFunciona.Background = activeBgColor;
                    BtnNavComoFunciona.Foreground = new SolidColorBrush(System.Windows.Media.Colors.White);
                    BtnNavComoFunciona.BorderBrush = activeBorderColor;
                    break;
                case "bios":
                    PageBios.Visibility = Visibility.Visible;
                    BtnNavBios.Background = activeBgColor;
                    BtnNavBios.Foreground = new SolidColorBrush(System.Windows.Media.Colors.White);
                    BtnNavBios.BorderBrush = activeBorderColor;
                    break;
                case "processos":
                    PageProcessos.Visibility = Visibility.Visible;
                    BtnNavProcessos.Background = activeBgColor;
                    BtnNavProcessos.Foreground = new SolidColorBrush(System.Windows.Media.Colors.White);
                    BtnNavProcessos.BorderBrush = activeBorderColor;
                    RefreshProcessList();
                    break;
            }
        }

        private void BtnNavDash_Click(object sender, RoutedEventArgs e) => ShowPage("dashboard");
        private void BtnNavComoFunciona_Click(object sender, RoutedEventArgs e) => ShowPage("como_funciona");
        private void BtnNavBios_Click(object sender, RoutedEventArgs e) => ShowPage("bios");
        private void BtnNavProcessos_Click(object sender, RoutedEventArgs e) => ShowPage("processos");

        // ==========================================
        // NATIVE TASK MANAGER / PROCESSOS RODANDO
        // ==========================================

        private void BtnRefreshProcessos_Click(object sender, RoutedEventArgs e) => RefreshProcessList();

        private void BtnKillProcess_Click(object sender, RoutedEventArgs e)
        {
            // The clicked row button carries its ProcessItem in Tag; a missing or different Tag
            // does nothing. The list is reloaded after every attempt, and a failure message from
            // the service is shown as a warning.
            var btn = sender as System.Windows.Controls.Button;
            if (btn != null)
            {
                var item = btn.Tag as ProcessItem;
                if (item != null)
                {
                    var (success, msg) = SystemToolsService.KillProcessSafely(item.Id, item.Name);
                    if (!success)
                    {
                        System.Windows.MessageBox.Show(msg, "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                    RefreshProcessList();
                }
            }
        }

        private async void BtnGameModeApps_Click(object sender, RoutedEventArgs e)
        {
            var result = System.Windows.MessageBox.Show(
                "O Modo Jogo vai fechar navegadores (Chrome, Edge, Opera, Brave, Firefox), Spotify, Teams, OneDrive e limpar a RAM.\n\nDeseja continuar?",
                "Ativar Modo Jogo", MessageBoxButton.YesNo, MessageBoxImage.Question
            );

            if (result != MessageBoxResult.Yes) return;

            BtnGameModeApps.IsEnabled = false;

            // The service returns the number of closed processes and the megabytes freed; both
            // appear in the summary after the process list has been reloaded.
            var (killed, freed) = await Task.Run(() => SystemToolsService.ActivateGameModeCloseApps());

            RefreshProcessList();
            BtnGameModeApps.IsEnabled = true;

            System.Windows.MessageBox.Show(
                $"Modo Jogo concluído!\n\n• {killed} processos pesados encerrados\n• {freed} MB de memória RAM liberados",
                "Modo Jogo Ativo", MessageBoxButton.OK, MessageBoxImage.Information
            );
        }

        private void RefreshProcessList()
        {
            // Any error while enumerating leaves the list bound to whatever items were collected
            // before it, possibly none.
            ListProcessos.ItemsSource = null;
            var items = new List<ProcessItem>();
            try
            {
                var processes = Process.GetProcesses()
                    .Where(p => {
                        // Keeps only processes above 10 MB (10 * 1024 * 1024 = 10,485,760 bytes)
                        // and excludes the app's own process by name. Reading WorkingSet64 can
                        // throw for processes that have exited or deny access, so those are
                        // dropped here and sort as 0 below. The 35 largest are kept.
                        try { return p.WorkingSet64 > 10 * 1024 * 1024 && p.ProcessName != "EvtaBex"; } 
                        catch { return false; }
                    })
                    .OrderByDescending(p => { try { return p.WorkingSet64; } catch { return 0; } })
                    .Take(35);

                foreach (var p in processes)
                {
                    try
                    {
                        // Converts bytes to megabytes with one decimal: 157,286,400 / 1,048,576 =
                        // 150.0, shown as "150.0 MB". CanKill comes from the service's
                        // protected-name check, and a process that fails between listing and
                        // reading is skipped.
                        double memMb = p.WorkingSet64 / 1048576.0;
                        items.Add(new ProcessItem
                        {
                            Id = p.Id,
                            Name = p.ProcessName,
                            Memory = $"{memMb:F1} MB",
                            CanKill = !SystemToolsService.IsProtectedProcess(p.ProcessName)
                        });
                    }
                    catch { }
                }
            }
            catch { }
            ListProcessos.ItemsSource = items;
        }

        // ==========================================
        // OTIMIZAÇÃO NATIVA COMPLETA (16 PASSOS)
        // ==========================================

        private async void BtnOtimizar_Click(object sender, RoutedEventArgs e)
        {
            // Runs eight stages in order, each on a pool thread, updating the UI between them. The
            // button stays disabled throughout, and StartCooldown keeps it disabled for three more
            // seconds. The counter adds 2+2+2+1+2+2+2+3 = 16, matching the final 16/16, while the
            // status labels count stages out of 8.
            BtnOtimizar.IsEnabled = false;
            BtnOtimizar.Content = "⚡ OTIMIZANDO...";
            var amber = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F59E0B"));
            var green = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#10B981"));
            int steps = 0;

            // 1. Plano de Energia Máxima + Core Parking
            TxtStatus.Text = "[1/8] Ativando plano de Energia Máxima e desativando Core Parking...";
            TxtStatus.Foreground = amber;
            await Task.Run(() => {
                OptimizerService.OptimizePowerPlan();
                AdvancedOptimizer.DisableCoreParking();
            });
            steps += 2;
            TxtOptCount.Text = $"{steps}/16";
            // The pauses keep each status line on screen. Seven 450 ms waits and one 400 ms wait
            // add 3,550 ms in total.
            await Task.Delay(450);

            // 2. HPET / Timer Resolution / Dynamic Tick
            TxtStatus.Text = "[2/8] Ajustando HPET, Dynamic Tick e Timer Resolution (0.50ms)...";
            // HPET is changed before the timer resolution is requested, in the same background
            // task. The returned tuple feeds the timer button now and the final status line later.
            var timerResult = await Task.Run(() => {
                AdvancedOptimizer.DisableHPET();
                return SystemToolsService.SetTimerResolution(true);
            });
            UpdateTimerButtonUI(timerResult.active, timerResult.currentMs);
            steps += 2;
            TxtOptCount.Text = $"{steps}/16";
            await Task.Delay(450);

            // 3. USB e Mouse
            TxtStatus.Text = "[3/8] Otimizando portas USB, fila de Mouse e Teclado (Zero Aceleração)...";
            await Task.Run(() => SystemToolsService.OptimizeUsbAndPeripherals());
            steps += 2;
            TxtOptCount.Text = $"{steps}/16";
            await Task.Delay(450);

            // 4. Visual Effects
            TxtStatus.Text = "[4/8] Desativando Efeitos Visuais pesados do Windows...";
            await Task.Run(() => AdvancedOptimizer.DisableVisualEffects());
            steps += 1;
            TxtOptCount.Text = $"{steps}/16";
            await Task.Delay(400);

            // 5. Serviços Pesados
            TxtStatus.Text = "[5/8] Desativando Telemetria, Superfetch e Prefetch...";
            await Task.Run(() => {
                AdvancedOptimizer.DisableHeavyServices();
                AdvancedOptimizer.DisablePrefetch();
            });
            steps += 2;
            TxtOptCount.Text = $"{steps}/16";
            await Task.Delay(450);

            // 6. Limpeza de cache do sistema, Shader Cache e RAM
            TxtStatus.Text = "[6/8] Limpando cache do sistema, shaders do Fortnite e Memória RAM...";
            // These locals are assigned inside the background lambda and read only after the
            // await, which guarantees the task has finished writing them.
            int shadersRemoved = 0;
            long freedRamMb = 0;
            await Task.Run(() => {
                OptimizerService.ClearTempFiles();
                shadersRemoved = AdvancedOptimizer.ClearFortniteShaderCache();
                freedRamMb = SystemToolsService.CleanRamWorkingSets();
            });
            steps += 2;
            TxtOptCount.Text = $"{steps}/16";
            await Task.Delay(450);

            // 7. Rede e DNS
            TxtStatus.Text = "[7/8] Otimizando rede (Throttling, Prioridade de Jogos e DNS)...";
            await Task.Run(() => {
                OptimizerService.OptimizeNetwork();
                AdvancedOptimizer.AdvancedNetworkOptimization();
            });
            steps += 2;
            TxtOptCount.Text = $"{steps}/16";
            await Task.Delay(450);

            // 8. GPU Otimizada e Fortnite Priority
            bool isAmd = SystemToolsService.IsAmdGpu();
            TxtStatus.Text = isAmd ? "[8/8] GPU AMD detectada! Desativando ULPS e otimizando Fortnite..." : "[8/8] Otimizando GPU NVIDIA, desativando FSO e priorizando Fortnite...";
            await Task.Run(() => {
                // Otimizações de Driver
                AdvancedOptimizer.OptimizeGPUSettings();
                if (isAmd)
                {
                    SystemToolsService.OptimizeAmdGpuSettings();
                }
                else
                {
                    AdvancedOptimizer.OptimizeNvidiaSettings();
                }

                // Desativação Global do Fullscreen Optimizations
                AdvancedOptimizer.DisableFullScreenOptimizations();

                // Prioridade Máxima no Fortnite
                OptimizerService.OptimizeFortnitePriority();
            });
            steps += 3;
            TxtOptCount.Text = $"{steps}/16";
            await Task.Delay(450);

            // This status stays visible while the ping is measured. It is then replaced by a line
            // that reports the freed RAM and the interval returned by the timer call.
            TxtStatus.Text = $"✅ OTIMIZADO! {shadersRemoved} caches removidos + {freedRamMb} MB de RAM liberados. Medindo Ping...";
            
            // Atualiza o Ping e o FPS estimado
            string ping = await HardwareScanner.GetRealPingAsync();
            string fps = HardwareScanner.EstimateFPS();
            
            TxtStatus.Text = $"✅ OTIMIZADO! ({freedRamMb} MB RAM livres | Timer {timerResult.currentMs:0.00}ms ativo)";
            TxtStatus.Foreground = green;

            TxtFPS.Text = fps;
            TxtPing.Text = ping;
            // Set explicitly to 16/16, although the running total already reaches 16.
            TxtOptCount.Text = "16/16";
            StartCooldown(3);
        }

        // ==========================================
        // COOLDOWN (3 SEGUNDOS)
        // ==========================================

        private void StartCooldown(int totalSeconds)
        {
            // Counts down once per second. With 3, the ticks go 3→2, 2→1 and 1→0; at zero the
            // timer stops and the optimize button's label is restored and the button re-enabled,
            // about three seconds after the call. A value of 0 or less still waits for one tick.
            _cooldownSeconds = totalSeconds;
            BtnOtimizar.IsEnabled = false;
            BtnOtimizar.Content = "✅ SISTEMA OTIMIZADO (16/16)";

            _cooldownTimer = new DispatcherTimer();
            _cooldownTimer.Interval = TimeSpan.FromSeconds(1);
            _cooldownTimer.Tick += (s, e) =>
            {
                _cooldownSeconds--;
                if (_cooldownSeconds <= 0)
                {
                    _cooldownTimer.Stop();
                    BtnOtimizar.Content = "⚡ OTIMIZAR AGORA (16/16) ⚡";
                    BtnOtimizar.IsEnabled = true;
                }
            };
            _cooldownTimer.Start();
        }
    }
}
