/*
 * Describes one search category: which kind of search it runs, taken from SearchGroupTypeEnum,
 * plus a title and a hint string.
 */
namespace AlreRa.Forms.ViewModels
{
    public class SearchGroup
    {
        #region Enums

        /// <summary>
        /// Free is 0, so it is the SearchType of any instance that never sets one.
        /// </summary>
        public enum SearchGroupTypeEnum
        {
            Free = 0,
            Product = 1,
            Customer = 2,
            GiftCard = 3,
            Voucher = 4,
        }

        #endregion Enums

        #region Properties
        
        public SearchGroupTypeEnum SearchType { get; set; }
        public string Title { get; set; }
        public string Hint { get; set; }

        #endregion Properties
    }
}
