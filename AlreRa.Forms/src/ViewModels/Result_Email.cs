/*
 * Holds one email address with its code and its kind. Each instance gets an upper-case GUID string
 * as its Id unless another Id is assigned. TypeRaw exposes Type as text for storage or binding.
 */
using System;
using Syvatec.Forms.Models;
using Syvatec.Forms.Services;
using Xamarin.Forms;
using Forms = Xamarin.Forms;
using Syvatec.Forms.ViewModels;
using Xamarin.Forms.Xaml;
using Syvatec.Forms.Resources;

namespace AlreRa.Forms.ViewModels
{
    public class Result_Email
    {
        #region Enums

        public enum EmailTypeEnum
        {
            Work = 0,
            Home = 1,
        }

        #endregion Enums

        #region Properties

        public string Id { get; set; } = Guid.NewGuid().ToString().ToUpper();
        public string Code { get; set; }
        public EmailTypeEnum Type { get; set; }
        public string TypeRaw
        {
            get => Type.ToString();
            set
            {
                // Parsing is case-sensitive, so "Home" or "1" sets Home but "home" fails. On
                // failure Type keeps its value, which starts as Work.
                if (Enum.TryParse(value, out EmailTypeEnum result))
                {
                    Type = result;
                }
            }
        }
        public string Email { get; set; }

        #endregion Properties
    }
}
