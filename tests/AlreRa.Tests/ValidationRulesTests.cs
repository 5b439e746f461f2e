/*
 * Each case adds one rule to a fresh labelled field, validates it, and compares the outcome with
 * the expected validity. Cases supplies the theory rows through MemberData. Each row holds a rule
 * factory rather than a rule, because Valid changes the rule's message and attaches it to a new
 * field. The second test covers the two exceptions: empty values and fields without a label.
 */
using System;
using System.Threading.Tasks;
using Syvatec.Forms.ValidationRules;
using Xunit;

namespace AlreRa.Tests
{
    /// <summary>
    /// The input rules as the forms run them: one rule on a labelled ValidatableObject, a value,
    /// Validate(). A valid value leaves no error; an invalid one sets the rule's message.
    /// </summary>
    public class ValidationRulesTests
    {
        /// <summary>
        /// Returns what Validate() reports; the assertion inside also checks that a true result
        /// leaves Error empty and a false one fills it, so every case tests both at once.
        /// </summary>
        static async Task<bool> Valid(IValidationRule<string> rule, string value)
        {
            var field = new ValidatableObject<string> { Label = "Field*" };
            // Overrides whatever default message the rule has, so a failing value puts this
            // message into Error for the check below.
            rule.ValidationMessage = "{0} is not valid";
            field.Validations.Add(rule);
            field.Value = value;
            var valid = await field.Validate();
            Assert.Equal(valid, string.IsNullOrEmpty(field.Error));
            return valid;
        }

        public static TheoryData<string, Func<IValidationRule<string>>, string, bool> Cases()
        {
            // Read once while the rows are built, so the date rows depend on the day the tests
            // run. If the year is Y, "01/01/(Y+1)" is a future birth date, and tomorrow and
            // yesterday in dd/MM/yyyy are the expiry pair.
            var today = DateTime.Now.Date;
            // These objects are the other fields that the VAT and equality rules read; the lambdas
            // capture them, so every row for those rules shares them.
            var italy = new ValidatableObject<string> { Value = "IT" };
            var france = new ValidatableObject<string> { Value = "FR" };
            var password = new ValidatableObject<string> { Label = "Password", Value = "Secret1" };
            // Strong password means length 8 with a digit and an upper-case letter: "Abc1" is too
            // short, "abcdefg1" has no upper case, "Abcdefgh" has no digit, and "ABCDEFG1" passes
            // without any lower case.
            Func<IValidationRule<string>> email = () => new EmailRule<string>(), phone = () => new PhoneRule<string>(), mobile = () => new MobilePhoneRule<string>(),
                birth = () => new DateRule<string> { RuleType = DateRule<string>.TypeRuleEnum.DateOfBirth }, expiry = () => new DateRule<string> { RuleType = DateRule<string>.TypeRuleEnum.Expired },
                strong = () => new PasswordRule<string>(new PasswordRuleStruct { MinLength = 8, DigitCharacter = true, UpperCharacter = true }, null),
                gtin = () => new GTINBarcodeRule<string>(), vatIT = () => new VATIdRule<string> { Country = italy }, vatFR = () => new VATIdRule<string> { Country = france },
                recipient = () => new RecipientCodeRule<string>(), range = () => new RangeRule<string> { MinValue = "1", MaxValue = "10" },
                equals = () => new EqualsOtherRule<string> { Other = password };
            var data = new TheoryData<string, Func<IValidationRule<string>>, string, bool>();
            // The name in each row only labels failure messages; the factory, the value and the
            // expected result drive the test.
            void Add(string name, Func<IValidationRule<string>> rule, string value, bool valid) => data.Add(name, rule, value, valid);
            Add("email", email, "mario.rossi@example.com", true); Add("email", email, "mario@", false); Add("email", email, "mario.example.com", false);
            Add("phone", phone, "3331234567", true); Add("phone", phone, "0612345678", true); Add("phone", phone, "+441234567890", true);
            Add("phone", phone, "5551234", false); Add("phone", phone, "+3912", false);
            Add("mobile", mobile, "3331234567", true); Add("mobile", mobile, "+39 3331234567", true); Add("mobile", mobile, "0612345678", false);
            // Birth dates are expected as dd/MM/yyyy. 31/02 is not a real date, 1850 is too far
            // back, and ISO order is refused.
            Add("birth", birth, "15/04/1980", true); Add("birth", birth, "31/02/1980", false); Add("birth", birth, "15/04/1850", false);
            Add("birth", birth, "01/01/" + (today.Year + 1), false); Add("birth", birth, "1980-04-15", false);
            Add("expiry", expiry, today.AddDays(1).ToString("dd/MM/yyyy"), true); Add("expiry", expiry, today.AddDays(-1).ToString("dd/MM/yyyy"), false);
            Add("password", strong, "Abcdefg1", true); Add("password", strong, "ABCDEFG1", true);
            Add("password", strong, "abcdefg1", false); Add("password", strong, "Abcdefgh", false); Add("password", strong, "Abc1", false);
            // Accepted lengths are 13, 8 and 12 digits; changing the last digit of the first code
            // from 1 to 2 must fail.
            Add("gtin", gtin, "4006381333931", true); Add("gtin", gtin, "96385074", true); Add("gtin", gtin, "036000291452", true);
            Add("gtin", gtin, "4006381333932", false); Add("gtin", gtin, "12345", false);
            // For Italy the 11 digits pass, but a changed last digit or only 10 digits fail, while
            // the French country lets a short "FR123" through.
            Add("vat", vatIT, "07643520567", true); Add("vat", vatIT, "07643520568", false); Add("vat", vatIT, "0764352056", false); Add("vat", vatFR, "FR123", true);
            Add("recipient", recipient, "ABC1234", true); Add("recipient", recipient, "M5UXCR1", true); Add("recipient", recipient, "AB12", false); Add("recipient", recipient, "ABC-123", false);
            // Both ends are inclusive, so 10 passes and 11 fails; a fraction below the minimum and
            // a non-number also fail.
            Add("range", range, "5", true); Add("range", range, "10", true); Add("range", range, "11", false); Add("range", range, "0.5", false); Add("range", range, "ten", false);
            Add("equals", equals, "Secret1", true); Add("equals", equals, "secret1", false);
            return data;
        }

        [Theory]
        [MemberData(nameof(Cases))]
        public async Task RuleAcceptsValidAndRejectsInvalidValues(string rule, Func<IValidationRule<string>> make, string value, bool valid)
        {
            Assert.True(valid == await Valid(make(), value), $"{rule}: '{value}' should be {(valid ? "valid" : "invalid")}");
        }

        [Fact]
        public async Task EmptyOptionalFieldsPassAndAFieldWithoutLabelIsNotChecked()
        {
            // An empty value counts as an unfilled optional field and passes each of these rules.
            foreach (var rule in new IValidationRule<string>[] { new EmailRule<string>(), new PhoneRule<string>(), new GTINBarcodeRule<string>(), new RecipientCodeRule<string>() })
                Assert.True(await Valid(rule, ""));
            // Built without Valid, which always sets a Label; without one, an invalid e-mail still
            // validates as true.
            var unlabelled = new ValidatableObject<string>();
            unlabelled.Validations.Add(new EmailRule<string>());
            unlabelled.Value = "not an e-mail";
            Assert.True(await unlabelled.Validate());
        }
    }
}
