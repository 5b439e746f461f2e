/*
 * Wraps one bindable value of type T with a label and a list of rules, raising property-change
 * notifications for each dependent property. Setting Value starts Validate on a worker task unless
 * Syvatec.Loading is set; Validate gathers the messages of failed rules into Error and sets
 * IsValid. When a DateRule is present, the Label getter builds the static date mask that the Value
 * setter applies to typed digits, so Label must be read before date input arrives. Mandatory adds
 * or removes the required rule that the label marks with "*".
 */
namespace Syvatec.Forms.ValidationRules
{
   using System.Collections.Generic;
   using System.ComponentModel;
   using System.Linq;
   using System.Runtime.CompilerServices;
   using System.Text;
   using System.Threading;
   using System.Threading.Tasks;

   using global::Syvatec.Forms.Helpers;
   using global::Syvatec.Forms.Resources;

   /// <summary>
   /// <para>This class implements the main validation process. To do it uses a list of Validation Rules. You can use at you will the standard rules provided, or,
   /// you can create your own rules by implementing the IValidationRule interface.</para>
   /// <para>To fire the validation process you should call Validate method. You can do as follow:</para>
   /// <code>
   /// var isvalid = property.Validate();
   /// </code>
   /// <para>This method will return a boolean value containing wether the validation rules don't have errors or not.</para>
   /// <para>If the validation result is false, then the Error property will give you a string containing all the errors.</para>
   /// <para>Containing the concatenation of all the errors found.</para>
   /// </summary>
   /// <example>
   /// <para>if (!property.Validate()) lbl.Text = property.Error;</para>
   /// </example>
   /// <example>
   /// <para>if (!property.Validate())</para>
   /// <para>{</para>
   /// <para>   lbl.Text = property.Error;</para>
   /// <para>   entry.PlaceholderColor = (Color)Application.Current.Resources["Orange"];</para>
   /// <para>}</para>
   /// </example>
   public class ValidatableObject<T> : Helpers.ExtendedBindableObject, IValidity, IValidatableObject
   {
      private string _label;
      private T _value;
      private bool _isValid;
      private string _error;
      private string _helper;
      private bool _mandatory;
      private string _description;
      /// <summary>
      /// Source of the latest scheduled validation; each change cancels it and creates a new one.
      /// </summary>
      private CancellationTokenSource _canceller;
      /// <summary>
      /// Static, so one pattern is shared by every instance with the same T and rebuilt whenever
      /// any date instance's Label is read.
      /// </summary>
      private static string _date_pattern;
      private static string _empty_date_pattern;

      /// <summary>
      /// True while Value raises its notifications, so a binding that writes Value back during them
      /// is ignored.
      /// </summary>
      private bool internal_raise;
      private bool? hasOtherRule;
      private IValidationOtherRule<T> otherRule;
      /// <summary>
      /// Static marker of the peer currently being validated through OtherRule, so a peer whose own
      /// rule points back skips that step instead of recursing.
      /// </summary>
      private static ValidatableObject<T> other;

      public List<IValidationRule<T>> Validations { get; }

      /// <summary>Indica se si tratta di una data.</summary>
      public bool IsDate { get; private set; } = false;

      public string DatePattern
      {
         get => _date_pattern;
      }

      /// <summary>Label della entry/editor.</summary>
      public string Label
      {
         // IsDate and both date patterns are recomputed on every read, so reading this getter is
         // what switches the Value setter into date handling.
         get
         {
            this.IsDate = false;
            if (Validations.Where(i => i is DateRule<T>).Any())
            {
               this.IsDate =true;
               // STAMPA DATA DD MM YYYY
               string pattern = Syvatec.ShortDatePattern.ToLower();
               StringBuilder pattern_value = new StringBuilder();
               StringBuilder empty_pattern_value = new StringBuilder();
               bool dp=false, mp=false, yp=false;
               // Example: "dd/MM/yyyy" lowered to "dd/mm/yyyy" gives the dd, mm and yyyy resources
               // joined by "/" as the visible pattern, and "  /  /    " as the mask, with two
               // blanks each for day and month and four for the year.
               foreach (char c in pattern)
               {
                  switch(c)
                  {
                     case 'd':
                        // Only the first 'd' in the pattern adds anything, so "dd" and "d" both
                        // give two blanks; the same holds for 'm' and 'y'.
                        if (dp)
                           continue;
                        dp = true;
                        pattern_value.Append(AppResources.dd);
                        empty_pattern_value.Append("  ");
                        break;
                     case 'm':
                        if (mp)
                           continue;
                        mp = true;
                        pattern_value.Append(AppResources.mm);
                        empty_pattern_value.Append("  ");
                        break;
                     case 'y':
                        if (yp)
                           continue;
                        yp = true;
                        pattern_value.Append(AppResources.yyyy);
                        empty_pattern_value.Append("    ");
                        break;
                     default:
                        pattern_value.Append(c);
                        empty_pattern_value.Append(c);
                        break;
                  }
               }
               _date_pattern = pattern_value.ToString();
               _empty_date_pattern = empty_pattern_value.ToString();

               // Date labels get the "*" only from Mandatory, while other labels get it from the
               // presence of a required, toggled or not-false rule.
               string mandatory_indicator = _mandatory ? "*" : string.Empty;
               return this._label + mandatory_indicator + " (" + _date_pattern+ ")";
            }
            else if (Validations.ToList().Where(i => i is IsNotNullOrEmptyRule<T> || i is IsToggledRule<T> || i is IsNotFalseRule<T>).Any())
            {
               return this._label + "*";
            }
            else
               return this._label;
         }
         set
         {
            string mandatory_indicator = _mandatory ? "*" : string.Empty;
            // Values equal to the stored label or to either decorated form the getter returns are
            // ignored, so a binding echoing the displayed label back does not stack a second
            // suffix.
            if (value != null && value != this._label && value != this._label + "*" && value != this._label + mandatory_indicator + " (" + _date_pattern+ ")")
            {
               this._label = value;
               RaisePropertyChanged(() => Label);
            }
         }
      }

      public string StringValue
      {
         // Properità utilizzata dal binding per recuperare il calore stringa del Value.
         // Se il Value è null viene passata null.
         get
         {
            return this.Value?.ToString();
         }

         set
         {
            // Comparing with the current text avoids re-setting Value, and so re-validating, when
            // the binding echoes the same string; empty text becomes default(T).
            if (value != this.StringValue)
            {
               this.Value = string.IsNullOrEmpty(value) ? default(T) : (T)SyvatecHelpers.ChangeType(value, typeof(T));
            }
         }   
      }

      public bool ForceUpper {get;set;} = false;
      public bool ForceLower {get;set;} = false;

      public T Value
      {
         get
         {
            return _value;
         }
         set
         {
            if (internal_raise)
               return;

            if (IsDate)
            {
               // A null value, or one equal to the stored value, is stored as it is, with no mask
               // and no validation. ForceUpper and ForceLower do not apply in the date branch.
               if (value != null && value.Equals(this._value) == false)
               {
                  string sval = value as string;
                  // Shorter text than before counts as a deletion and skips the mask. If the old
                  // text ended with the date separator, the new text loses that many more
                  // characters: old "25/12/" and new "25/12" store "25/1".
                  if (this._value != null && this._value.ToString().Length > sval.ToString().Length)
                  {
                     var old = this._value as string;
                     if (old.EndsWith(Thread.CurrentThread.CurrentCulture.DateTimeFormat.DateSeparator) && sval.Length >= Thread.CurrentThread.CurrentCulture.DateTimeFormat.DateSeparator.Length)
                        this._value = (T)(object)sval.Substring(0, sval.Length - Thread.CurrentThread.CurrentCulture.DateTimeFormat.DateSeparator.Length);
                     else
                        this._value = (T)(object)sval;
                  }
                  else
                  {
                     // Typing path: every non-digit is dropped, then the digits fill the blanks of
                     // the mask and fixed characters are copied between them.
                     int index = 0;
                     StringBuilder resultDate = new StringBuilder();

                     // Previene l'utilizzo di tutto ciò che non sia una cifra.
                     if (string.IsNullOrEmpty(sval) == false)
                     {
                        foreach (char c in sval)
                        {
                           switch (c)
                           {
                              case '0':
                              case '1':
                              case '2':
                              case '3':
                              case '4':
                              case '5':
                              case '6':
                              case '7':
                              case '8':
                              case '9':
                                    resultDate.Append(c);
                                 break;

                              default:
                                 break;
                           }
                        }
                        sval = resultDate.ToString();
                     }

                     resultDate.Clear();

                     // data immessa, applico la maschera
                     for (int i = 0; i < _empty_date_pattern.Length; ++i)
                     {
                        if (_empty_date_pattern[i] == ' ')
                        {
                           if (index >= sval.Length)
                              break;
                           resultDate.Append(sval[index]);
                           ++index;
                        }
                        else
                        {
                           resultDate.Append(_empty_date_pattern[i]);
                        }
                     }
                     sval = resultDate.ToString();
                     this._value = (T)(object)sval;
                  }
               
                  // While Syvatec.Loading is set the value is taken as valid without running
                  // rules; _isValid is written directly, so IsValid and HasError raise no
                  // notification.
                  if (Syvatec.Loading)
                  {  
                     Error = string.Empty;
                     this._isValid = true;
                  }
                  else if (_value != null)
                     {
                        // Cancelling the previous source only stops a run that has not started
                        // yet; Validate itself never receives the token, so a validation already
                        // running continues.
                        _canceller?.Cancel();
                        _canceller = null;
                        
                        _canceller = new CancellationTokenSource();
                        Task.Run(async() =>
                              {
                                 try
                                 {
                                    await this.Validate();
                                    _canceller = null;
                                 }
                                 catch (System.Exception ex) { System.Console.WriteLine("ValidatableObject.Value: Throw Exceptions " + ex.Message); }
                              }, _canceller.Token);
                     }
               }
               else
               {
                  this._value = value;
               }
            }
            else
            {
               T oldValue = this._value;
               if (value is string sv)
               {
                  // ForceUpper takes precedence when both flags are set; non-string values are
                  // stored unchanged.
                  if (ForceUpper)
                     this._value = (T)(object)sv.ToUpper();
                  else if (ForceLower)
                     this._value = (T)(object)sv.ToLower();
                  else
                     this._value = (T)(object)sv;
               }
               else
               {
                  this._value = value;
               }
     
               if (Syvatec.Loading)
               {
                  Error = string.Empty;
                  this._isValid = true;
               }
               else if ((oldValue != null && !oldValue.Equals(this._value)) || (oldValue == null && this._value != null))
               {  
                     _canceller?.Cancel();
                     _canceller = null;
                  
                     _canceller = new CancellationTokenSource();
                     Task.Run(async() =>
                           {
                              try
                              {
                                 await this.Validate();
                                 _canceller = null;
                              }
                              catch (System.Exception ex) { System.Console.WriteLine("ValidatableObject.Value: Throw Exceptions " + ex.Message); }
                           }, _canceller.Token);
               }               
            }

            // Notifications are raised on every set that reaches here, changed or not.
            internal_raise = true;
            RaisePropertyChanged(() => this.Value);
            RaisePropertyChanged(() => this.StringValue);
            RaisePropertyChanged(() => this.Description);
            internal_raise = false;
         }
      }

      public string Description
      {
        // Falls back to the value's text when no description is set, so clearing the description
        // shows the value.
        get { return string.IsNullOrEmpty(_description) ? this._value?.ToString() : _description; }
         set
         {
            _description = value;
            RaisePropertyChanged(() => Description);
         }
      }

      public string Error
      {
         get { return this._error; }
         set
         {
            this._error = value;
            RaisePropertyChanged(() => Error);
         }
      }

      public string Helper
      {
         get { return this._helper; }
         set
         {
            this._helper = value;
            RaisePropertyChanged(() => Helper);
            RaisePropertyChanged(() => ShowHelper);
         }
      }

      /// <summary>Indica se il dato è valido o meno dopo il processo di validazione</summary>
      public bool IsValid
      {
         get
         {
            return _isValid;
         }

         set
         {
            // HasError is derived from _isValid, so it is notified together with IsValid.
            this._isValid = value;
            RaisePropertyChanged(() => IsValid);
            RaisePropertyChanged(() => HasError);
         }
      }

      public bool ShowHelper
      {
         get
         {
            return !string.IsNullOrEmpty(_helper);
         }
      }

      public bool HasError
      {
         get
         {
            return !this._isValid;
         }
      }

      public ValidatableObject()
      {
         // A new object counts as valid and has no rules until some are added.
         _isValid = true;
         Validations = new List<IValidationRule<T>>();
      }

      /// <summary>Ripristina l'istanza della classe ai valori di default</summary>
      public void Clear()
      {
         // Strings reset to empty rather than null; this goes through the Value setter with its
         // normal change handling.
         if(typeof(T) == typeof(string))
            this.Value = (T)(object)string.Empty;
         else
            this.Value = default(T);
         this.Description = string.Empty;
         this.Error = string.Empty;
         this.IsValid = true;
      }

      private IValidationOtherRule<T> OtherRule
      {
         get
         {
            // The rule lookup happens only once and its result, including none found, is cached,
            // so rules added to Validations afterwards are never picked up as the other rule.
            if (hasOtherRule == null)
            {
               if (otherRule == null)
                  otherRule = Validations.OfType<IValidationOtherRule<T>>().FirstOrDefault();
               hasOtherRule = otherRule != null;
            }
            return otherRule;
         }
      }

      /// <summary>Effettua la convalida del dato.</summary>
      /// <returns>True se il dato è coerente con le regole di convalida, false se non lo è.</returns>
      /// <remarks>Il Task in ritorno non è mai in Faulted.</remarks>
      public async Task<bool> Validate()
      {
         // Se non ha alcuna etichetta allora non ha alcuna validazione
         if (this.Label is null)
            return true;

         // Rule Other
         if (this != other && OtherRule != null)
         {
            // The peer is validated first, with the static other pointing at it so its own
            // Validate skips this step; other is cleared afterwards.
            other = OtherRule.Other;
            await other.Validate();
            other = null;
         }

         // The rules for which Check returns false (the value breaks them) are the ones whose
         // messages are collected as errors. Duplicate messages are merged.
         var errors = (await Validations.WhereAsync2(async v => !await v.Check(Value)))
                       .Select(v => v.ValidationMessage).Distinct();

         try 
         { 
            // Warning messages are joined with ", " and formatted with the label as {0}, minus any
            // trailing "*"; a format error leaves Helper unchanged.
            this.Helper = string.Format(string.Join(", ", Validations.Where(i => !string.IsNullOrEmpty(i?.WarningMessage)).Select(i => i.WarningMessage)), this.Label.TrimEnd('*')); 
         } 
         catch {}

         // Example: rules failing with "{0} is required" and "{0} too short" under label "Name*"
         // give "Name is required, Name too short"; with no failures Error becomes empty. A date
         // label keeps its star and pattern suffix in {0}, since it does not end with '*'.
         this.Error = string.Format(string.Join(", ", errors), this.Label.TrimEnd('*'));
       
         this.IsValid = string.IsNullOrEmpty(this.Error);
         return this.IsValid;
      }

      public bool Mandatory
      {
         get { return _mandatory; }
         set
         {
            _mandatory = value;
            // Turning Mandatory on adds an IsNotNullOrEmptyRule with the IsRequired message only
            // if none of that exact type exists; turning it off removes the first one found.
            // Subclasses are not matched, because the type test is exact.
            if (value)
            {
               if(Validations.Any(i => i.GetType().Equals(typeof(IsNotNullOrEmptyRule<T>))) == false)
               {
                  // Non vi è alcuna Ex, la aggiungo.
                  Validations.Add(new IsNotNullOrEmptyRule<T>(){ValidationMessage = AppResources.IsRequired});
               }
            }
            else
            {
               // Rimuovo la regola se presente
               if (Validations.Any(i => i.GetType().Equals(typeof(IsNotNullOrEmptyRule<T>))))
               {
                  var rule = Validations.Where(i => i.GetType().Equals(typeof(IsNotNullOrEmptyRule<T>))).First();
                  Validations.Remove(rule);
                  rule = null;
               }
            }
         }
      }
   
   }
}
