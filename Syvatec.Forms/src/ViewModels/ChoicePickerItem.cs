using Syvatec.Forms.Resources;

namespace Syvatec.Forms.ViewModels
{
    /// <summary>
    /// One entry of a ChoicePicker: the value it stands for, its label and the source object. In
    /// the popup its Icon shows a check box (multiple choice) or a radio button that follows
    /// Selected.
    /// </summary>
    public class ChoicePickerItem : BaseViewModel
    {
        public string Value { get; set; }
        public string DisplayText { get; set; }
        public object Object { get; set; }
        public bool MultiChoice { get; set; }

        bool selected;
        public bool Selected
        {
            get => selected;
            set
            {
                SetProperty(ref selected, value);
                OnPropertyChanged(nameof(Icon));
            }
        }

        public string Icon => MultiChoice
            ? (selected ? Alias.check_box : Alias.check_box_outline_blank)
            : (selected ? Alias.radio_button_checked : Alias.radio_button_unchecked);
    }
}
