/*
 * Fails a phone number that a server lookup reports as already in use, taking the message either
 * from the pipe-separated parts or from the server's own text. The prefix decides whether a number
 * is looked up. A number starting with 00 or + is checked when it is longer than four characters
 * and does not start with 0039 or +39; otherwise it is checked only if it matches the pattern. A
 * local number not starting with 3 passes at once. When the value equals the last looked-up
 * number, prev_result is returned without a new call, and lookups that throw are not cached.
 */
using System;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Syvatec.Forms.ValidationRules;
using AlreRa.Forms.Services;
using Xamarin.Forms;

namespace AlreRa.Forms.ValidationRules
{
    public class ExistsPhoneRule<T> : IValidationRule<T>
    {
        private string _message { get; set; }
        private int index = 0;
        private string error=string.Empty;

        public string WarningMessage
        {
            get { return null; }
        }

        public string ValidationMessage
        {
            get
            {
                // Index -1 comes from a lookup code of -1 and shows the server's message instead
                // of a part of _message.
                if (index == -1)
                {
                    return error;
                }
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
        /// The customer whose own number is not counted; when unset, the capture page's customer.
        /// </summary>
        public Func<string> CustomerId { get; set; }

        string prev_str = null;
        bool prev_result = false;

        public async Task<bool> Check(T value)
        {
            if (value == null)
            {
                return true;
            }

            string val = value as string;

            if (!String.IsNullOrEmpty(prev_str) && prev_str==val)
            {
                return prev_result;
            }

            if (!String.IsNullOrWhiteSpace(val))
            {

                bool going_to_check = false;
                // Example: "+4412345678" starts with + but not +39 and has more than four
                // characters, so it is looked up whatever the pattern says. "0039 3471234567" goes
                // on to the pattern.
                if (val.StartsWith("00") || val.StartsWith("+"))
                {
                    if (!val.StartsWith("0039") && !val.StartsWith("+39") && val.Length>4)
                    {
                        going_to_check = true;
                    }
                }
                else
                {
                    // A local number not starting with 3 passes without a lookup.
                    if (!val.StartsWith("3"))
                    {
                        return prev_result = true;
                    }
                }

                // Optional 0039 or +39 and a space, then 3 with one or two more digits, an
                // optional '/', '-' or space, and 6 to 8 digits. There is no end anchor, so
                // trailing characters still match. Example: "347-1234567" matches.
                Regex regexphone = new Regex(@"^(0039)?(\+39)?[ ]?([3]{1}[0-9]{1,2}(\/|-| )?[0-9]{6,8})", RegexOptions.IgnoreCase);
                if (going_to_check || regexphone.IsMatch(val))  
                {
                    try
                    {
                        var res = await SyvatecService.CheckPhoneExists(val, CustomerId != null ? CustomerId() : AlreRa.CustomerDataCapturePage?.ViewModel?.CustomerId);
                        // A positive code n shows message part n-1. A zero or negative code is
                        // used as the index directly, and its server text is kept for index -1.
                        // Only code 0 passes.
                        if (res.code > 0)
                        {
                            index = res.code - 1;
                        }
                        else
                        {
                            index = res.code;
                            error = res.message;
                        }
                        prev_str = val;
                        return prev_result = (res.code == 0);
                    }
                    catch (Exception)
                    {
                        // A failure selects the third message part, and with prev_str cleared the
                        // same number is looked up again next time.
                        index = 2;
                        prev_str = null;
                        return prev_result = false;
                    }
                }
            }
            return prev_result = true;
        }
    }
}
