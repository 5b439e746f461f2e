namespace Syvatec.Forms.Views
{
    /// <summary>
    /// Bound to one InformationPage by its CancelClose; the page itself decides in CheckIfClose.
    /// </summary>
    public class InformationValidator
    {
        public InformationPage Page { get; private set; }

        public InformationValidator(InformationPage page)
        {
            Page = page;
        }
    }
}
