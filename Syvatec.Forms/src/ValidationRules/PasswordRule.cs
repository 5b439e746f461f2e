/*
 * Scores a password against a configurable set of requirements, builds a message listing the unmet
 * ones, and mirrors the score on an optional progress bar. The constructor counts the enabled
 * requirements into MaxIndex; Check counts the met ones into index and turns the ratio into a
 * 0-100 percentage. With no requirement enabled, a length of at least 8 and each character class
 * found add 20 points each instead.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Syncfusion.XForms.ProgressBar;
using Syvatec.Forms.Resources;
using Xamarin.Forms;

namespace Syvatec.Forms.ValidationRules
{
    /// <summary>
    /// A MinLength of zero or less disables the length requirement; each flag enables one
    /// character-class requirement.
    /// </summary>
    public class PasswordRuleStruct
    {
        public int MinLength { get; set; }
        public bool LowerCharacter { get; set; }
        public bool UpperCharacter { get; set; }
        public bool DigitCharacter { get; set; }
        public bool SpecialCharacter { get; set; }
    }

    /// <summary>
    /// Password
    /// </summary>
    public class PasswordRule<T> : IValidationRule<T>
    {
        public string ValidationMessage { get; set; }
        public string WarningMessage => null;
        /// <summary>
        /// Counted once in the constructor, so later changes to the flags on the same Rule object
        /// alter Check but not this total.
        /// </summary>
        private int MaxIndex;
        private PasswordRuleStruct Rule;
        private SfLinearProgressBar ProgressBar;

        public PasswordRule(PasswordRuleStruct rule, SfLinearProgressBar progressBar)
        {
            Rule = rule;
            ProgressBar = progressBar;
            MaxIndex = 0;
            if (Rule != null)
            {
                if (Rule.MinLength > 0) MaxIndex++;
                if (Rule.LowerCharacter) MaxIndex++;
                if (Rule.UpperCharacter) MaxIndex++;
                if (Rule.DigitCharacter) MaxIndex++;
                if (Rule.SpecialCharacter) MaxIndex++;
            }
        }

        /// <summary>
        /// Validates the value
        /// </summary>
        /// <param name="value">Tested value</param>
        /// <returns></returns>
        public async Task<bool> Check(T value)
        {
            double progress;
            var vs = value as string;
            int index = 0;
            // Each unmet enabled requirement adds one entry, and the final result depends on this
            // list being empty.
            List<string> lstMessage = new List<string>();
            if (Rule != null && vs != null)
            {
                // Length scores only when MinLength is set; with no requirement enabled, eight or
                // more characters earns the point instead.
                if (Rule.MinLength > 0)
                {
                    if (vs.Length >= Rule.MinLength) index++;
                    else lstMessage.Add(string.Format(AppResources.AtLeast_Chars, Rule.MinLength));
                }
                else if (vs.Length >= 8 && MaxIndex == 0) index++;
                // With no requirement enabled each character class found scores a point; otherwise
                // only required classes score. A missing class adds a message only when required.
                if (Regex.Match(vs, @"\d+", RegexOptions.ECMAScript).Success) index += (Rule.DigitCharacter || MaxIndex == 0) ? 1 : 0;
                else if (Rule.DigitCharacter) lstMessage.Add(AppResources.AtLeastOneNumericChar);
                if (Regex.Match(vs, @"[a-z]", RegexOptions.ECMAScript).Success) index += (Rule.LowerCharacter || MaxIndex == 0) ? 1 : 0;
                else if (Rule.LowerCharacter) lstMessage.Add(AppResources.AtLeastOneLowerCaseLetter);
                if (Regex.Match(vs, @"[A-Z]", RegexOptions.ECMAScript).Success) index += (Rule.UpperCharacter || MaxIndex == 0) ? 1 : 0;
                else if (Rule.UpperCharacter) lstMessage.Add(AppResources.AtLeastOneUpperCaseLetter);
                if (Regex.Match(vs, @"[!@#$%^&*?_~-£()€+°={}.]", RegexOptions.ECMAScript).Success) index += (Rule.SpecialCharacter || MaxIndex == 0) ? 1 : 0;
                else if (Rule.SpecialCharacter) lstMessage.Add(AppResources.AtLeastOneSpecialChar);

            }

            // Rebuilt on every call, even when Rule or vs is null, so it keeps the leading text
            // with an empty list once everything is met.
            ValidationMessage = AppResources.PasswordMustContain + " " + string.Join(", ", lstMessage);

            // Example: three enabled requirements with two met gives 66.67; with none enabled, a
            // 10-character password with digits and lowercase letters scores 3 × 20 = 60.
            if (MaxIndex != 0)
                progress = ((double)index / MaxIndex) * 100;
            else
                progress = index * 20;
            if (ProgressBar != null)
            {
                // Bar properties are set on the main thread; the delegate captures this call's
                // progress value.
                Syvatec.InvokeOnMainThread(() =>
                {
                    ProgressBar.Progress = progress;
                    // Exactly 100 happens only when every enabled requirement is met; lower values
                    // pick a colour by 10-point bands.
                    if (progress == 100) ProgressBar.ProgressColor = Color.Green;
                    else if (progress >= 90) ProgressBar.ProgressColor = Color.FromHex("#328700");
                    else if (progress >= 80) ProgressBar.ProgressColor = Color.FromHex("#668E00");
                    else if (progress >= 70) ProgressBar.ProgressColor = Color.FromHex("#999600");
                    else if (progress >= 60) ProgressBar.ProgressColor = Color.FromHex("#CC9D00");
                    else if (progress >= 50) ProgressBar.ProgressColor = Color.Orange;
                    else if (progress >= 40) ProgressBar.ProgressColor = Color.FromHex("#FF8400");
                    else if (progress >= 30) ProgressBar.ProgressColor = Color.FromHex("#FF6300");
                    else if (progress >= 20) ProgressBar.ProgressColor = Color.FromHex("#FF4200");
                    else if (progress >= 10) ProgressBar.ProgressColor = Color.FromHex("#FF2100");
                    else ProgressBar.ProgressColor = Color.Red;
                    // The track colour is derived from the progress colour just chosen, so it must
                    // be set after it.
                    ProgressBar.TrackColor = Syvatec.ColorOverlay(ProgressBar.ProgressColor, Color.Black, 0.5);
                });
            }
            // Passes when no requirement is enabled, all are met (none left a message), or the bar
            // is hidden; visibility is read on the calling thread.
            return (MaxIndex == 0 || vs != null && lstMessage.Count == 0 || ProgressBar != null && !ProgressBar.IsVisible);
        }
    }
}
