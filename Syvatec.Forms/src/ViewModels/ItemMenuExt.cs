namespace Syvatec.Forms.ViewModels
{
    /// <summary>
    /// An add-in's shell menu entry that the flyout view model keeps by key (ItemsExt[key]). A menu
    /// item binds its text to Text: the icon glyph, a space and the description, which is why
    /// Flyout.HideMenu compares titles from their third character. IsEnabled follows the
    /// "EnableItemsExt" messages.
    /// </summary>
    public class ItemMenuExt : BaseViewModel
    {
        public ItemMenuExt(string icon, string text)
        {
            Icon = icon;
            Description = text;
        }

        public string Icon { get; }
        public string Description { get; }
        public string Text => $"{Icon} {Description}";

        bool isEnabled = true;
        public bool IsEnabled
        {
            get => isEnabled;
            set => SetProperty(ref isEnabled, value);
        }
    }
}
