/*
 * Carries the user's session, language and regional formatting settings, plus avatar and role
 * flags. CorrectFormat rewrites the stored date and time patterns into .NET custom format letters
 * in place. Calling it twice leaves the result unchanged, because the second pass finds no
 * lowercase m in the date pattern and no n in the time pattern. Dispose nulls the string fields
 * except Avatar, and the booleans keep their values.
 */
using System;
using Newtonsoft.Json;
using Syvatec.Forms.Extensions;

namespace Syvatec.Forms.Models
{
    [JsonObject("userinfo")]
    public class jsonUserinfo : IRestData
    {
        private bool disposed;

        public string sessionname { get; set; }
        public string username { get; set; }
        public string environmentname { get; set; }
        public string languagecode { get; set; }
        public string languagedescription { get; set; }
        public string dateformat { get; set; }
        public string timeformat { get; set; }
        public string decimalseparator { get; set; }
        public string thousandseparator { get; set; }
        public string currencysymbol { get; set; }
        public string dateseparator { get; set; }
        public string timeseparator { get; set; }
        public string userid { get; set; }
        public string usercode { get; set; }
        public bool logEnabled { get; set; }
        public string syvateclanguagecode { get; set; }
        public string Avatar { get; set; }
        public bool HasAvatar => !string.IsNullOrEmpty(Avatar);
        public string locksession { get; set; }
        public bool externaluser { get; set; }
        public bool isadministrator { get; set; }

        public T[] ToArray<T>()
        {
            throw new NotSupportedException();
        }

        public T ToValue<T>()
        {
            throw new NotSupportedException();
        }
        public void CorrectFormat()
        {
            // Every lowercase m becomes M, the .NET month specifier, so "dd/mm/yyyy" becomes
            // "dd/MM/yyyy". A null dateformat throws NullReferenceException.
            dateformat = dateformat.Replace("m","M");
            // h becomes H, the 24-hour specifier, and then n becomes m for minutes, so "hh:nn"
            // becomes "HH:mm". The n replacement runs second, so an incoming lowercase m is left
            // as it is.
            timeformat = timeformat.Replace("h", "H").Replace("n", "m");
        }

        protected virtual void Dispose(bool b)
        {
            if (!disposed)
            {
                sessionname = null;
                username = null;
                environmentname = null;
                languagecode = null;
                languagedescription = null;
                dateformat = null;
                timeformat = null;
                decimalseparator = null;
                thousandseparator = null;
                currencysymbol = null;
                dateseparator = null;
                timeseparator = null;
                userid = null;
                usercode = null;
                syvateclanguagecode = null;
                locksession = null;
                disposed = true;
            }
        }
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        ~jsonUserinfo()
        {
            Dispose(false);
        }
    }
}
