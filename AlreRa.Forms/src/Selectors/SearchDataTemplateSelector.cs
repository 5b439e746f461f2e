/*
 * Picks a row template for search results by the item's ISearch.Type. Loyalty customers and
 * customers get their own templates, and every other type falls back to the loyalty customer
 * template.
 */
using AlreRa.Forms.ViewModels;
using Xamarin.Forms;

namespace AlreRa.Forms.Selectors
{
    public class SearchDataTemplateSelector : DataTemplateSelector
    {
        public DataTemplate SearchLoyaltyCustomerTemplate { get; set; }
        public DataTemplate SearchCustomerTemplate { get; set; }

        public DataTemplate SearchProductTemplate { get; set; }
        public DataTemplate SearchProductCardTemplate { get; set; }
        public DataTemplate SearchProductCategoryTemplate { get; set; }

        protected override DataTemplate OnSelectTemplate(object item, BindableObject container)
        {
            // Every item must implement ISearch, because the as-cast gives null otherwise and
            // reading Type then throws NullReferenceException.
            switch ((item as ISearch).Type)
            {
                case ESearchType.LoyaltyCustomer: return SearchLoyaltyCustomerTemplate;
                case ESearchType.Customer: return SearchCustomerTemplate;
                // A product search type, for example, lands here and gets the loyalty customer
                // template.
                default: return SearchLoyaltyCustomerTemplate;
            }
        }
    }
}
