using System.Linq;
using System.Threading.Tasks;
using AlreRa.Forms.ViewModels;
using Xunit;
using XForms = Xamarin.Forms.Forms;

namespace AlreRa.Tests
{
    /// <summary>
    /// Job 5, search: the search page's fields become the api/data filter (name and surname lk, e-mail, phone
    /// and card eq, joined with and) that the server stand-in applies to its customers.
    /// </summary>
    [Collection("app")]
    public class SearchFilterTests
    {
        readonly AppFixture app;

        public SearchFilterTests(AppFixture app) { this.app = app; }

        [Fact]
        public async Task SearchFieldsBuildTheCustomerFilter()
        {
            await app.EnsureLoggedIn();

            var search = XForms.Invoke(() => new BackdropSearchViewModel(null) { SearchName = "ari", SearchSurname = "ross", SearchCard = "2000000000015" });
            await XForms.RunOnUiThread(() => search.RefreshSearch());
            Assert.Equal(new[] { "Mario Rossi" }, search.Results.Select(i => i.Description));

            (search.SearchCard, search.SearchEmail) = (null, "anna.neri@example.com");
            await XForms.RunOnUiThread(() => search.RefreshSearch());
            Assert.Equal(0, search.ResultCount);

            (search.SearchName, search.SearchSurname, search.SearchEmail, search.SearchPhone) = (null, null, null, "+393339876543");
            await XForms.RunOnUiThread(() => search.RefreshSearch());
            Assert.Equal("Giulia Bianchi", Assert.Single(search.Results).Description);
        }
    }
}
