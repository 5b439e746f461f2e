/*
 * Holds one phone number with its code and one of four kinds. Each instance gets an upper-case
 * GUID string as its Id unless another Id is assigned. TypeRaw reads and writes Type as its enum
 * name.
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
    public class Result_Phone
    {
        #region Enums

        public enum PhoneTypeEnum
        {
            Work = 0,
            Home = 1,
            Mobile = 2,
            Fax = 3,
        }

        #endregion Enums

        #region Properties

        public string Id { get; set; } = Guid.NewGuid().ToString().ToUpper();
        public string Code { get; set; }
        public PhoneTypeEnum Type { get; set; }
        public string TypeRaw
        {
            get => Type.ToString();
            set
            {
                // "Mobile" or "2" sets Mobile. A case mismatch such as "mobile" fails to parse and
                // leaves Type unchanged, and Type starts as Work.
                if (Enum.TryParse(value, out PhoneTypeEnum result))
                {
                    Type = result;
                }
            }
        }
        public string Phone { get; set; }

        #endregion Properties
    }
}
