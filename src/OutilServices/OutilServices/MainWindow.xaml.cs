/*
 * Main window of a tool that stops, starts or restarts a fixed list of Windows services and
 * related processes, with a progress bar and a status label. At construction it reads folder paths
 * and a validation flag from a machine registry key, and it sizes the progress bar to the number
 * of listed services installed. Stop and start walk the service list in array order, run each
 * blocking call on a worker task, and update the UI after each await. Restart chains stop, a pause
 * and start, and the start path may launch the main executable from the registry's program folder.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace OutilServices
{
    /// <summary>
    /// Logique d'interaction pour MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        //Repertoire des datas
        private string DATASDIR;
        private string JULIEDIR;
        private bool ModeValidation;

        /// <summary>
        /// On a 64-bit OS the key is read from the Wow6432Node branch of HKLM\SOFTWARE, where
        /// 32-bit programs' keys are stored.
        /// </summary>
        private string path = @"SOFTWARE\" + (Environment.Is64BitOperatingSystem ? @"Wow6432Node\" : @"") + @"Cyvelix\Cyvelix";

        /// <summary>
        /// Services are stopped and started in this order; only names that exist on the machine are
        /// acted upon.
        /// </summary>
        private readonly string[] ListServiceCyvelixWebName = {
            "CyvelixWebServices",
            "CyvelixRdvService",
            "CyvelixTSService",
            "CyvelixOnlineService",
            "CyvelixAgendaSyncService",
            "CyvelixOnSiteService",
            "CyvelixLinkService",
            "CyvelixFeedjiService",
            "CyvelixAzureAppService",
            "CyvelixSupervisor",
            "CyvelixDataMigrationService"
        };

        /// <summary>
        /// Every running process with one of these names is killed after the services stop.
        /// </summary>
        private readonly string[] ListProcessesCyvelixName = { 
            "Cyvelix",
            "W32MKDE",
            "Pyxvital",
            "WebApiSmartContact",
            "WaitingRoom",
            "CyvelixOnlineService",
            "HostSyncService",
            "JSSClient",
            "DynamikClient",
            "CyvelixWebApp",
            "CyvelixTSNotify",
            "CyvelixTsApi",
            "CyvelixFeedjiService",
            "CyvelixRdvApi",
            "ConfigCyvelixRDV",
            "CyvelixKernelRun",
            "CyvelixOnSite",
            "CyvelixLink",
            "CyvelixAzureApp",
            "Supervisor",
            "jdm"
        };

        /// <summary>
        /// Per-service wait limit, so with all 11 services installed one pass can block for up to
        /// 220 seconds.
        /// </summary>
        private const int TimeOutActionService = 20; //Seconds

        /// <summary>
        /// Holds the service currently being acted upon; each pass through the stop or start loop
        /// overwrites it.
        /// </summary>
        private ServiceController service;

        public MainWindow()
        {
            InitializeComponent();
            // Version comes from the executing assembly, with null checks at each step so a
            // missing version yields a bare "v".
            Title = @"OutilServices v" + Assembly.GetExecutingAssembly()?.GetName()?.Version?.ToString();
            GetCyvelixPaths();
            // Runs after the registry read, so its status messages are not replaced by it.
            SetProgressbar();
        }

        private void GetCyvelixPaths()
        {
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(path))
                {
                    if (key != null)
                    {
                        // Values that are missing or not strings leave the matching field null.
                        object Datas = key.GetValue("Datas");
                        if (Datas != null)
                        {
                            DATASDIR = Datas as string;
                        }

                        object Prg = key.GetValue("Prg");
                        if (Prg != null)
                        {
                            JULIEDIR = Prg as string;
                        }

                        object Validation = key.GetValue("Validation");
                        if (Validation != null)
                        {
                            // Only an integer value of exactly 1 enables validation mode; a string
                            // "1" casts to null and compares false.
                            ModeValidation = Validation as int? == 1;
                            if (ModeValidation) infoLabel.Content = "Mode Validation";
                        }
                    }
                    else
                    {
                        infoLabel.Content = @"Clé registre inexistante.";
                    }
                }
            }
            catch
            {
                infoLabel.Content = @"Erreur à la récuperation des clés registre.";
            }
        }

        private void SetProgressbar()
        {
            int totalServices = 0;
            // Zeroing both bounds first keeps Value within range while Maximum is reset.
            Progress.Minimum = Progress.Maximum = 0;
            foreach (string service in ListServiceCyvelixWebName)
            {
                ServiceController[] services = ServiceController.GetServices();
                // Counts each listed name at most once, so Maximum equals the number of listed
                // services installed, e.g. 4 of 11 gives 4.
                if (services.Any(serviceController => serviceController.ServiceName.Equals(service))) totalServices++;
            }

            Progress.Maximum = totalServices;
        }

        private async void ButtonReboot(object sender, RoutedEventArgs e)
        {
            await Button_Services_StopAsync();
            // Pauses three seconds between the stop pass and the start pass.
            Thread.Sleep(3000);
            await Button_Services_StartAsync();
        }

        private void ButtonStop(object sender, RoutedEventArgs e)
        {
            Button_Services_StopAsync();
        }

        private void ButtonStart(object sender, RoutedEventArgs e)
        {
            Button_Services_StartAsync();
        }

        private async Task Button_Services_StopAsync()
        {
            try
            {
                bool erreur = false;
                // The bar runs downward during a stop, starting full and losing one step per
                // stopped service.
                Progress.Value = Progress.Maximum;
                foreach (string ServiceCyvelixWebName in ListServiceCyvelixWebName)
                {
                    service = ServiceController.GetServices()
                        .FirstOrDefault(serviceController => serviceController.ServiceName == ServiceCyvelixWebName);
                    // Only services in the Running state are stopped; pending, paused or absent
                    // ones are skipped and do not move the bar.
                    if (service is { Status: ServiceControllerStatus.Running })
                    {
                        try
                        {
                            infoLabel.Content = @"Arrêt de " + service.ServiceName + @"...";
                            await Task.Run(() => { Service_Stop(service); });
                            // Reached only if the stop completes, since Service_Stop throws on
                            // failure or timeout; a failed service sets the error flag instead.
                            Progress.Value--;
                        }
                        catch
                        {
                            erreur = true;
                        }
                    }
                }

                foreach (string process in ListProcessesCyvelixName)
                {
                    foreach (Process proc in Process.GetProcessesByName(process))
                    {
                        try
                        {
                            // Failures, such as a process already exited or access denied, are
                            // ignored so the remaining processes are still killed.
                            proc.Kill();
                        }
                        catch
                        {
                            // ignored
                        }
                    }
                }

                infoLabel.Content = erreur ? @"Certains services n'ont pas pu être arrêtés." : @"Tous les services sont arrêtés.";
                Progress.Value = Progress.Minimum;
            }
            catch
            {
                // ignored
            }
        }

        private async Task Button_Services_StartAsync()
        {
            bool erreur = false;
            // The bar runs upward during a start, one step per service that starts.
            Progress.Value = Progress.Minimum;
            foreach (string ServiceCyvelixWebName in ListServiceCyvelixWebName)
            {
                service = ServiceController.GetServices()
                    .FirstOrDefault(serviceController => serviceController.ServiceName == ServiceCyvelixWebName);
                if (service is { Status: ServiceControllerStatus.Stopped })
                {
                    try
                    {
                        infoLabel.Content = @"Démarrage de " + service.ServiceName + @"...";
                        await Task.Run(() => { Service_Start(service); });
                        Progress.Value++;
                        // The executable is launched right after this service starts, unless
                        // validation mode is on.
                        if (service.ServiceName == "CyvelixWebServices")
                        {
                            try
                            {
                                if (!ModeValidation) Process.Start(JULIEDIR + "\\Cyvelix.exe");
                            }
                            catch
                            {
                                // ignored
                            }
                        }
                    }
                    catch
                    {
                        erreur = true;
                    }
                }
            }

            Progress.Value = Progress.Maximum;
            infoLabel.Content = erreur ? @"Certains services n'ont pas pu être démarrés." : @"Tous les services sont démarrés.";

            // A second launch happens only if no process named "Cyvelix" exists yet, for example
            // when the service above was already running and was skipped.
            if (Process.GetProcessesByName("Cyvelix").Length == 0)
            {
                try
                {
                    if(!ModeValidation) Process.Start(JULIEDIR + "\\Cyvelix.exe");
                }
                catch
                {
                    // ignored
                }
            }
        }

        private void Service_Stop(ServiceController service)
        {
            service.Stop();
            // Throws if the status is not reached within the limit, which the caller counts as an
            // error.
            service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(TimeOutActionService));
        }

        private void Service_Start(ServiceController service)
        {
            service.Start();
            // Same timeout rule as Service_Stop, waiting for Running instead.
            service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(TimeOutActionService));
        }
    }
}
