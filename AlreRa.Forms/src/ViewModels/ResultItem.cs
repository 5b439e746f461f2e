/*
 * Tree node for search results: an Id, an optional list of child ResultItems, and the ISearch
 * object the node carries.
 */
using System;
using System.Collections.Generic;
using Syvatec.Forms.Models;
using Syvatec.Forms.Resources;
using Syvatec.Forms.Services;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace AlreRa.Forms.ViewModels
{
    public class ResultItem
    {
        #region Properties 

        public string Id { get; set; }

        public List<ResultItem> Children { get; set; }

        public ISearch Object { get; set; }

        #endregion Properties
    }
}
