/*
 * Validation rule that accepts blank values and any value when Country is not "IT". For "IT" it
 * requires exactly 11 digits: digits at even indexes are summed as they are, digits at odd indexes
 * are doubled with their two digits added through the table (7 gives 14, counted as 5), and the
 * total must be a multiple of 10.
 */
namespace Syvatec.Forms.ValidationRules
{
   using System.Threading.Tasks;
   using global::Syvatec.Forms.Resources;

   public class VATIdRule<T> : IValidationRule<T>
   {
      public string ValidationMessage { get; set;}

      public string WarningMessage => null;

      public ValidatableObject<string> Country {get;set;}

      public async Task<bool> Check(T value)
      {
         if (string.IsNullOrWhiteSpace(value as string) == true)
            return true;

         if (Country.Value == "IT")
         {
            string vat = value as string;
            if (vat.Length != 11)
               return false;

            // valore precalcolato di "x*2 % 9" per x da 0 a 9.
            int[] v = { 0, 2, 4, 6, 8, 1, 3, 5, 7, 9 };
            int even = 0, odd;
            int i;
            for (i = 0; i < vat.Length; i += 2)
            {
               int n = vat[i] - '0';
               // Any non-digit character, such as a space or a letter, rejects the value.
               if (n < 0 || n > 9)
               {
                  return false;
               }
               even += n;
            }
            for (i = 1, odd = 0; i < vat.Length; i += 2)
            {
               int n = vat[i] - '0';
               if (n < 0 || n > 9)
               {
                  return false;
               }
               odd += v[n];
            }
            return ((even + odd) % 10) == 0;
         }

         return true;
      }
   }
}
