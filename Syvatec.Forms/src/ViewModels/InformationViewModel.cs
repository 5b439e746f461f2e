/*
 * Builds the data behind an information screen: the app name and version, release notes read from
 * an embedded XML resource in each module assembly, a fixed list of people with images, and a
 * two-entry action menu. The constructor loads every module's notes, plus the note whose version
 * matches the file version of the first module flagged true. It then wires two commands and calls
 * RefreshOptions to re-evaluate the menu on the main thread. ModuleCommand opens a detail page for
 * one module. MenuCommand exports the database or opens a problem-report page, depending on the
 * menu item's Index.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Syvatec.Forms.Resources;
using Syvatec.Forms.Services;
using Syvatec.Forms.Views;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Syvatec.Forms.ViewModels
{
    /// <summary>
    /// All release entries for one assembly. Name holds the assembly's simple name.
    /// </summary>
    public class ReleaseNotes
    {
        public string Name { get; set; }

        /// <summary>
        /// GetReleaseNotes sorts Notes newest first, so the first entry's version is the latest.
        /// The result is null when Notes is null or empty.
        /// </summary>
        public string LastVersion => Notes?.FirstOrDefault()?.Version;

        public List<ReleaseNote> Notes { get; set; }
    }

    public class ReleaseNote
    {
        public string Version { get; set; }

        public string ReleaseDate { get; set; }

        public string Title => string.Format(AppResources.Version_Of_, Version, ReleaseDate);

        /// <summary>
        /// Reorders a dd/MM/yyyy date into yyyyMMdd so that plain string ordering sorts by date,
        /// e.g. "25/03/2021" becomes "20210325". A null date concatenates to an empty string. A
        /// non-null date needs at least 10 characters, or Substring throws.
        /// </summary>
        public string ReleaseDateOrderField =>
            ReleaseDate?.Substring(6,4) + ReleaseDate?.Substring(3, 2) + ReleaseDate?.Substring(0, 2);

        public List<string> ReleaseNotes { get; set; }
    }


    public class EasterEggsData
    {
        public string Name { get; set; }

        public string Role { get; set; }

        public ImageSource Image { get; set; }
    }

    /// <summary>
    /// The `new` Options hides the base class member of the same name, so bindings to this type see
    /// this collection.
    /// </summary>
    public class InformationViewModel : BaseViewModel
    {
        public string Name => Syvatec.App.Name;

        public string Version => Syvatec.App.Version;

        public List<ReleaseNotes> Modules { get; private set; }

        /// <summary>
        /// Each module row is 48 units tall, so three modules give a height of 144.
        /// </summary>
        public double ModulesHeight => Modules.Count * 48;

        public ReleaseNote CurrentNote { get; set; }

        public new ObservableCollection<SyvatecMenuItem> Options { get; private set; }

        public Command<SyvatecMenuItem> MenuCommand { get; private set; }

        public Command<ReleaseNotes> ModuleCommand { get; private set; }

        public ObservableCollection<EasterEggsData> Items { get; private set; }

        private bool showEasterEggs;

        public bool ShowEasterEggs
        {
            get => this.showEasterEggs;
            set => this.SetProperty(ref this.showEasterEggs, value);
        }

        public InformationViewModel(IPageHasViewModel page) : base(page)
        {
            // Each key of Syvatec.Modules is an assembly. Its resource name is its simple name
            // with "-" replaced by "_" plus ".Resources.ReleaseNotes.xml", so "My-Module" reads
            // "My_Module.Resources.ReleaseNotes.xml". The list is sorted by assembly name.
            Modules = Syvatec.Modules.Keys.Select(i => GetReleaseNotes(i, i.GetName().Name.Replace("-", "_") + ".Resources.ReleaseNotes.xml")).OrderBy(i => i.Name).ToList();

            // Takes the first entry whose flag is true. With no such entry, Key is null and the
            // next line throws.
            var core = Syvatec.Modules.Where(i => i.Value).FirstOrDefault().Key;

            // Picks the single release whose Version attribute equals the assembly's file version.
            // CurrentNote is null when the XML has no release with that exact string.
            CurrentNote = GetReleaseNotes(core, core.GetName().Name.Replace("-", "_") + ".Resources.ReleaseNotes.xml", core.GetCustomAttribute<AssemblyFileVersionAttribute>().Version);


            // Fixed entries whose images come from embedded resources named after each entry,
            // loaded through Forms9Patch.
            Items = new ObservableCollection<EasterEggsData>
            {
                new EasterEggsData { Name = "Elena Fontana", Role = "CONSULTANT", Image = Forms9Patch.ImageSource.FromResource("Syvatec.Forms.Resources.Images.Elena Fontana.png", null) },
                new EasterEggsData { Name = "Luca Moretti", Role = "PROJECT MANAGER", Image = Forms9Patch.ImageSource.FromResource("Syvatec.Forms.Resources.Images.Luca Moretti.png", null) },
                new EasterEggsData { Name = "Bruno Galli", Role = "SALES & MARKETING DIRECTOR", Image = Forms9Patch.ImageSource.FromResource("Syvatec.Forms.Resources.Images.Bruno Galli.png", null) },
                new EasterEggsData { Name = "Sergio Conti", Role = "DEVELOPER", Image = Forms9Patch.ImageSource.FromResource("Syvatec.Forms.Resources.Images.Sergio Conti.png", null) },
                new EasterEggsData { Name = "Mario Ricci", Role = "PROJECT MANAGER", Image = Forms9Patch.ImageSource.FromResource("Syvatec.Forms.Resources.Images.Mario Ricci.png", null) },
                new EasterEggsData { Name = "Enrico Ferri", Role = "DEVELOPER", Image = Forms9Patch.ImageSource.FromResource("Syvatec.Forms.Resources.Images.Enrico Ferri.png", null) },
                new EasterEggsData { Name = "Giulio Santoro", Role = "DEVELOPER", Image = Forms9Patch.ImageSource.FromResource("Syvatec.Forms.Resources.Images.Giulio Santoro.png", null) },
                new EasterEggsData { Name = "Pietro Barbieri", Role = "DEVELOPER", Image = Forms9Patch.ImageSource.FromResource("Syvatec.Forms.Resources.Images.Pietro Barbieri.png", null) },
                new EasterEggsData { Name = "Chiara Lombardi", Role = "DEVELOPER", Image = Forms9Patch.ImageSource.FromResource("Syvatec.Forms.Resources.Images.Chiara Lombardi.png", null) },
                new EasterEggsData { Name = "Stefano Colombo", Role = "CEO", Image = Forms9Patch.ImageSource.FromResource("Syvatec.Forms.Resources.Images.Stefano Colombo.png", null) },
                new EasterEggsData { Name = "Dario Longo", Role = "DESIGNER", Image = Forms9Patch.ImageSource.FromResource("Syvatec.Forms.Resources.Images.Dario Longo.png", null) },
                new EasterEggsData { Name = "Franco Rinaldi", Role = "DEVELOPER", Image = Forms9Patch.ImageSource.FromResource("Syvatec.Forms.Resources.Images.Franco Rinaldi.png", null) },
                new EasterEggsData { Name = "Renato Greco", Role = "DEVELOPER", Image = Forms9Patch.ImageSource.FromResource("Syvatec.Forms.Resources.Images.Renato Greco.png", null) },
                new EasterEggsData { Name = "Tommaso Costa", Role = "PROJECT MANAGER", Image = Forms9Patch.ImageSource.FromResource("Syvatec.Forms.Resources.Images.Tommaso Costa.png", null) }
            };

            // Sets IsBusy before the page opens and clears it in finally, so the busy state ends
            // even if Show throws.
            ModuleCommand = new Command<ReleaseNotes>(
                async item =>
                {
                    IsBusy = true;
                    // The short delay yields, so the busy state can reach the UI before the
                    // awaited work starts.
                    await Task.Delay(50);
                    try
                    {
                        await Syvatec.Show(new ModuleInformationPage(item));
                    }
                    finally
                    {
                        IsBusy = false;
                    }
                });

            MenuCommand = new Command<SyvatecMenuItem>(
                async item =>
                {
                    // Only indices 1 and 2 do anything. Any other index falls through the switch
                    // with no effect and leaves IsBusy untouched.
                    switch (item.Index)
                    {
                        case 1:
                            IsBusy = true;
                            await Task.Delay(50);

                            try
                            {
                                // ExportDB runs synchronously on this path. IsBusy is cleared
                                // before the alert, so the busy state is not still shown while the
                                // alert waits for the user.
                                Syvatec.ExportDB();
                                IsBusy = false;
                                await Syvatec.DisplayAlert(AppResources.DbExported);
                            }
                            catch (System.Exception e)
                            {
                                IsBusy = false;
                                // An export failure is reported to the user with the exception's
                                // message instead of propagating.
                                await Syvatec.DisplayAlert(e.Message);
                            }
                            break;
                        case 2:
                            IsBusy = true;
                            await Task.Delay(50);

                            // There is no catch on this branch. An exception still resets IsBusy
                            // through finally, but it then leaves the command's async handler.
                            try
                            {
                                // Each value is escaped with EscapeDataString, so characters such
                                // as "&", "=" or spaces cannot break the key=value pairs of the
                                // query string.
                                var components = System.Uri.EscapeDataString(Syvatec.App.Name.ToUpper());
                                var platform = System.Uri.EscapeDataString(DeviceInfo.Platform.ToString());
                                var device = System.Uri.EscapeDataString(DeviceInfo.Model);
                                var manufacturer = System.Uri.EscapeDataString(DeviceInfo.Manufacturer);
                                var osversion = System.Uri.EscapeDataString(DeviceInfo.VersionString);
                                var idiom = System.Uri.EscapeDataString(DeviceInfo.Idiom.ToString());
                                var appname = System.Uri.EscapeDataString(Syvatec.App.Name);
                                var version = System.Uri.EscapeDataString(Syvatec.App.Version);
                                // Missing user, connection or device-number values become empty
                                // strings, so the matching parameters are still sent, only empty.
                                var usercode = System.Uri.EscapeDataString(SyvatecService.UserInfo?.usercode ?? string.Empty);
                                var fullname = System.Uri.EscapeDataString(SyvatecService.UserInfo?.username ?? string.Empty);
                                var host = System.Uri.EscapeDataString(SyvatecService.Connection?.SyvatecHost ?? string.Empty);
                                var deviceid = System.Uri.EscapeDataString(SyvatecService.DeviceId);
                                var deviceno = System.Uri.EscapeDataString(SyvatecService.DeviceNo ?? string.Empty);
                                var environment = System.Uri.EscapeDataString(SyvatecService.Connection?.Environment ?? string.Empty);
                                var store = System.Uri.EscapeDataString(SyvatecService.Connection?.StoreCode ?? string.Empty);
                                // Gathers properties from all add-in settings whose key contains
                                // "setup" in any letter case, formatted as "key:value" and joined
                                // by "; ". An example is "SetupA:1; StoreSetup:X".
                                var setups = System.Uri.EscapeDataString(string.Join("; ", Models.Connection.AddInSettings.SelectMany(i => i.Value.Properties).Where(i => i.Key.ToLower().Contains("setup")).Select(i => $"{i.Key}:{i.Value.Value}")));

                                // The parameters are always sent in this fixed order.
                                var body = $"components={components}&platform={platform}&device={device}&manufacturer={manufacturer}&osversion={osversion}&idiom={idiom}&appname={appname}&version={version}&usercode={usercode}&fullname={fullname}&host={host}&deviceid={deviceid}&deviceno={deviceno}&environment={environment}&store={store}&setups={setups}";

                                // The whole report is passed as query parameters on an https
                                // URL, so these values travel encrypted.
                                var url = $"https://issues.example/content/generic-issue-collector.html?{body}";

                                await Syvatec.Show(new WebPage(AppResources.ReportAProblem, url));
                            }
                            finally
                            {
                                IsBusy = false;
                            }
                            break;
                    }
                });

            // Option 1 is always enabled. Option 2 depends on connectivity being Internet or
            // Syvatec, so its state can change later, which RefreshOptions is there to pick up.
            Options = new ObservableCollection<SyvatecMenuItem>
            {
                new SyvatecMenuItem { Index = 1, Description = AppResources.ExportDb, Image = "\xE868", IsEnabledFunc = () => true, MenuCommand = MenuCommand },
                new SyvatecMenuItem { Index = 2, Description = AppResources.ReportAProblem, Image = "\xE160", IsEnabledFunc = () => Syvatec.IsConnected == Syvatec.NetworkAccessEnum.Internet || Syvatec.IsConnected == Syvatec.NetworkAccessEnum.Syvatec, MenuCommand = MenuCommand }
            };

            RefreshOptions();
        }


        /// <summary>
        /// Runs on the main thread because the menu items are bound to the UI. Callers can invoke
        /// it again whenever conditions such as connectivity change.
        /// </summary>
        public void RefreshOptions()
        {
            Syvatec.InvokeOnMainThread(() =>
            {
                foreach (var option in Options)
                    option.Refresh();
            });
        }

        /// <summary>
        /// Reads the resource text, parses it, and scans the root's Release children for the first
        /// one whose Version attribute equals version. It returns null if none matches. A missing
        /// Date attribute leaves ReleaseDate null, and each Note child becomes one string in the
        /// list.
        /// </summary>
        public static ReleaseNote GetReleaseNotes(Assembly assembly, string xml, string version)
        {
            return System.Xml.Linq.XElement.Parse(Syvatec.ReadResource(assembly, xml)).Elements("Release").Where(i => i.Attribute("Version")?.Value == version)
                .Select(i => new ReleaseNote
            {
                Version = i.Attribute("Version")?.Value,
                ReleaseDate = i.Attribute("Date")?.Value,
                ReleaseNotes = i.Elements("Note")?.Select(c=> c.Value).ToList()
            }).FirstOrDefault();
        }

        /// <summary>
        /// Builds one ReleaseNotes per assembly from every Release element, sorted newest first
        /// through ReleaseDateOrderField. LastVersion depends on this descending order.
        /// </summary>
        public static ReleaseNotes GetReleaseNotes(Assembly assembly, string xml)
        {
            return new ReleaseNotes
            {
                Name = assembly.GetName().Name,
                Notes = System.Xml.Linq.XElement.Parse(Syvatec.ReadResource(assembly, xml)).Elements("Release").Select(i => new ReleaseNote
                {
                    Version = i.Attribute("Version")?.Value,
                    ReleaseDate = i.Attribute("Date")?.Value,
                    ReleaseNotes = i.Elements("Note")?.Select(c => c.Value).ToList()
                }).OrderByDescending(i=> i.ReleaseDateOrderField).ToList()
            };
        }
    }
}
