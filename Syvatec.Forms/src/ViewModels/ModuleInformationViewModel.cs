namespace Syvatec.Forms.ViewModels
{
    /// <summary>
    /// One module's release notes, newest release first; the title is the module's name.
    /// </summary>
    public class ModuleInformationViewModel : BaseViewModel
    {
        public ReleaseNotes CurrentNotes { get; private set; }

        public ModuleInformationViewModel(IPageHasViewModel page, ReleaseNotes notes) : base(page)
        {
            CurrentNotes = notes;
            Title = notes?.Name;
        }
    }
}
