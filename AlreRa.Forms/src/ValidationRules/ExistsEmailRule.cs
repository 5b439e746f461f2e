/*
 * Fails an email address that a server lookup reports as already in use, choosing the message part
 * from the lookup result the same way the barcode rule does. Only non-blank addresses that match a
 * simple format pattern are looked up, and all others pass. When the value equals the last
 * looked-up address, prev_result is returned without a new call.
 */
using System;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Syvatec.Forms.ValidationRules;
using AlreRa.Forms.Services;
using Xamarin.Forms;

namespace AlreRa.Forms.ValidationRules
{
    public class ExistsEmailRule<T> : IValidationRule<T>
    {
        private string _message { get; set; }
        private int index = 0;

        public string WarningMessage
        {
            get { return null; }
        }

        public string ValidationMessage
        {
            get
            {
                string[] messages = _message.Split('|');
                if (index >= 0 && index < messages.Length)
                {
                    return messages[index];
                }
                return _message;
            }
            set
            {
                _message = value;
            }
        }

        /// <summary>
        /// The customer whose own value is not counted; when unset, the capture page's customer.
        /// </summary>
        public Func<string> CustomerId { get; set; }

        /// <summary>
        /// prev_str is recorded only after a completed lookup and cleared after a failed one, so a
        /// lookup that threw is tried again on the next check.
        /// </summary>
        string prev_str = null;
        bool prev_result = false;

        public async Task<bool> Check(T value)
        {
            if (value == null)
            {
                return true;
            }

            string val = value as string;

            if (!String.IsNullOrEmpty(prev_str) && prev_str == val)
            {
                return prev_result;
            }

            Regex regexemail = new Regex(@"^([\w\.\-]+)@([\w\-]+)((\.(\w){2,3})+)$", RegexOptions.IgnoreCase);
            if (!String.IsNullOrWhiteSpace(val) && regexemail.IsMatch(val))
            {
                try
                {
                    // Passes the customer id (the capture page view model's unless CustomerId is
                    // set), so the customer's own address is not flagged.
                    int ret = await SyvatecService.CheckEmailExists(val, CustomerId != null ? CustomerId() : AlreRa.CustomerDataCapturePage?.ViewModel?.CustomerId);
                    if (ret > 0)
                    {
                        index = ret - 1;
                    }
                    prev_str = val;
                    // The address is stored with its result. A result of 0 passes, and n > 0 shows
                    // message part n-1.
                    return prev_result = ret == 0;
                }
                catch (Exception)
                {
                    // Clearing prev_str keeps a failed lookup out of the cache.
                    index = 2;
                    prev_str = null;
                    return false;
                }
            }

            return prev_result = true;
        }
    }
}
