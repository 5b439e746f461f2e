/*
 * A list of ISearch items with a fixed Title. The constructor copies the given items into the
 * list, and ToString returns the title.
 */
using System.Collections.Generic;

namespace AlreRa.Forms.ViewModels
{
    public class Result_SearchGroup : List<ISearch>
    {
        public string Title { get; private set; }

        public Result_SearchGroup(string title, List<ISearch> seraches) : base(seraches)
        {
            this.Title = title;
        }

        public override string ToString()
        {
            return Title;
        }
    }
}
