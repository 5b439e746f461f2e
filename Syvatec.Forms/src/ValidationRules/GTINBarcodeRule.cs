using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Syvatec.Forms.ValidationRules
{
    /// <summary>
    /// Verifica che il codice sia nel formato GTIN (8, 12, 13 o 14 cifre) con cifra di controllo valida
    /// http://it.wikipedia.org/wiki/European_Article_Number#Calcolo_della_cifra_di_controllo
    /// </summary>
    public class GTINBarcodeRule<T> : IValidationRule<T>
    {
        static readonly Regex _gtinRegex = new Regex(@"^(\d{8}|\d{12,14})$");

        public string ValidationMessage { get; set; }
        public string WarningMessage => null;

        /// <summary>
        /// Validates the value
        /// </summary>
        /// <param name="value">Tested value</param>
        public async Task<bool> Check(T value)
        {
            string code = (value as string)?.Trim(' ', '\n', '\r');
            if (string.IsNullOrWhiteSpace(code))
                return true;
            if (!_gtinRegex.IsMatch(code))
                return false;

            // Padding to 14 digits puts the check digit always at position 13 with weights counted
            // from the left. Example: 8 digits gain six leading zeros.
            code = code.PadLeft(14, '0');

            // The first 13 digits are weighted 3, 1, 3, 1... from position 0.
            var sum = Enumerable.Range(0, 13)
                .Select(i => (code[i] - '0') * (i % 2 == 0 ? 3 : 1))
                .ToArray()
                .Sum();

            // Distance to the next multiple of ten; the outer % 10 turns 10 into 0. Example: sum
            // 57 gives 3, sum 60 gives 0.
            var checkDigit = (10 - sum % 10) % 10;

            return checkDigit == int.Parse("" + code[13]);
        }
    }
}
