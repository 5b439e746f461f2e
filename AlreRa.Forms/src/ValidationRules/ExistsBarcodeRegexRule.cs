/*
 * Rejects a value that matches the rule's pattern when a server lookup reports the code as already
 * in use, and picks which part of a pipe-separated message to show. Values that do not match the
 * pattern pass without any lookup.
 */
using System;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Syvatec.Forms.ValidationRules;
using AlreRa.Forms.Services;

namespace AlreRa.Forms.ValidationRules
{
    public class ExistsBarcodeRegexRule<T> : IValidationRule<T>
    {
        /// <summary>
        /// Each instance keeps the pattern it was built with.
        /// </summary>
        private Regex _regex;
        private string _message { get; set; }
        private int index = 0;

        public string WarningMessage
        {
            get { return null; }
        }

        public string ValidationMessage
        {
            get {
                // The stored message holds several messages separated by '|' and index picks one.
                // Example: with "A|B|C", a lookup result of 2 shows "B", and an index past the
                // last part shows the whole string.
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

        public async Task<bool> Check(T value)
        {
            if (value == null)
            {
                return true;
            }

            string val = value as string;
            if (_regex.IsMatch(val))
            {
                try
                {
                    int ret = await SyvatecService.CheckCardCodeExists(val);
                    if (ret > 0)
                    {
                        // A positive result n selects message part n-1. Zero passes and leaves
                        // index unchanged.
                        index = ret - 1;
                    }
                    return ret == 0;
                }
                catch (Exception)
                {
                    // A failed lookup selects the third message part and fails the value.
                    index = 2;
                    return false;
                }
            }
            return true;
        }

        public ExistsBarcodeRegexRule(string regex)
        {
            _regex = new Regex(regex);
        }
    }
}
