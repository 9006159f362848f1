/*
 * Tests of the limit rules on licences built from XML in memory. License wraps the given limit
 * elements in one licence, and First takes its top-level limit. Each test makes a resolve context
 * for the licence and calls Granted, Validate or Peek on the limit or on the licence's limit
 * collection. It then reads the result and the context's latest validation record. Granted uses up
 * a use, so the order of calls in each test matters.
 */
using System.IO;
using System.Reflection;
using System.Web;
using Xunit;

namespace ZaltaVex.Licensing.v3.Tests
{
    /// <summary>The limits' own rules, run behind the check on an in-memory licence (unsigned, so the licence itself stays refused).</summary>
    public class LimitRuleTests
    {
        /// <summary>
        /// The limits XML goes inside one licence of version 3.0 whose Class name is '*', and the
        /// file's first licence is returned.
        /// </summary>
        internal static SecureLicense License(string limits)
        {
            var file = new LicenseFile();
            file.FromXmlString("<Product><Licenses><License version='3.0' licenseId='t'><Class name='*' />" + limits + "</License></Licenses></Product>");
            return file.Licenses[0];
        }

        /// <summary>
        /// The licence's first top-level limit; a trial or activation limit holds its inner limits
        /// itself.
        /// </summary>
        private static Limit First(SecureLicense license) { return license.Limits[0]; }

        [Fact]
        public void UsesAreCountedAndTheOneAfterTheLastIsRefused()
        {
            // extendableValue='2' allows two uses, so the first two grants are Valid and the third
            // is Invalid.
            var license = License("<Limit type='Use' useLimitType='1' extendableValue='2' />");
            var context = SecureLicenseContext.CreateResolveContext(license);
            Assert.Equal(ValidationResult.Valid, First(license).Granted(context));
            Assert.Equal(ValidationResult.Valid, First(license).Granted(context));
            Assert.Equal(ValidationResult.Invalid, First(license).Granted(context));
            // With the uses spent, the collection validates Invalid and records E_UseLimitReached
            // on the context.
            Assert.Equal(ValidationResult.Invalid, license.Limits.Validate(context));
            Assert.Equal("E_UseLimitReached", context.LatestValidationRecord.ErrorCode);
        }

        [Fact]
        public void TrialExpiresWhenWhatItHoldsIsUsedUp()
        {
            var license = License("<Limit type='Trial' shouldShowForm='0'><Limit type='Use' useLimitType='1' extendableValue='1' /></Limit>");
            var context = SecureLicenseContext.CreateResolveContext(license);
            // Before its one inner use is spent, the trial is Valid.
            Assert.Equal(ValidationResult.Valid, license.Limits.Validate(context));
            license.Limits.Granted(context);
            Assert.Equal(ValidationResult.Invalid, license.Limits.Validate(context));
            // The failure is recorded under the trial's code, not the inner use limit's.
            Assert.Equal("E_TrialExpired", context.LatestValidationRecord.ErrorCode);
        }

        [Fact]
        public void TrialAsksTheUserBeforeOrAfterExpiryAsItsOptionSays()
        {
            // The two licences differ only in shouldShowForm, and the context made for after is
            // used for both.
            var after = License("<Limit type='Trial' shouldShowForm='3'><Limit type='Use' useLimitType='1' extendableValue='1' /></Limit>");
            var before = License("<Limit type='Trial' shouldShowForm='2'><Limit type='Use' useLimitType='1' extendableValue='1' /></Limit>");
            var context = SecureLicenseContext.CreateResolveContext(after);
            Assert.Equal(PeekResult.Valid, First(after).Peek(context));
            // With value 2 the trial already asks the user, before any use.
            Assert.Equal(PeekResult.NeedsUser, First(before).Peek(context));
            after.Limits.Granted(context);
            // With value 3 it asks only once its inner use is spent.
            Assert.Equal(PeekResult.NeedsUser, First(after).Peek(context));
        }

        /// <summary>
        /// A registration sent from a page (051's registration page: RegisterNow in a web request) through a trial: once it
        /// succeeds, the trial decides. (A server's refusal needs the product's key, which stays missing.)
        /// </summary>
        [Fact]
        public void TrialGoesOnAfterARegistrationFromAPage()
        {
            var license = License("<Limit type='Trial' shouldShowForm='0'><Limit type='Registration' /><Limit type='Use' useLimitType='1' extendableValue='1' /></Limit>");
            var context = SecureLicenseContext.CreateResolveContext(license);
            // The context's request info is set directly with RegisterNow on, as a page's
            // registration request would set it.
            typeof(SecureLicenseContext).GetField("_requestInfo", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(context, new LicenseValidationRequestInfo { RegisterNow = true });
            // The context notes once that it runs in a web request (outside ASP.NET, Mono's configuration reads fail while one is set).
            HttpContext.Current = new HttpContext(new HttpRequest("", "http://127.0.0.1/", ""), new HttpResponse(new StringWriter()));
            // Read while a current HttpContext is set, which is cleared straight after.
            Assert.True(context.IsWebRequest);
            HttpContext.Current = null;
            // Once the registration succeeds, the trial's own inner use decides, and that use is
            // unspent.
            Assert.Equal(ValidationResult.Valid, First(license).Validate(context));
            // No validation record is left on the context.
            Assert.Null(context.LatestValidationRecord);
        }

        [Fact]
        public void ActivationMayWaitOnlyWhileItsGraceLasts()
        {
            var license = License("<Limit type='Activation'><Limit type='Use' useLimitType='1' extendableValue='1' /></Limit>");
            var bare = License("<Limit type='Activation' />");
            var context = SecureLicenseContext.CreateResolveContext(license);
            var activation = (ActivationLimit)First(license);
            // An activation limit with no inner limits cannot delay.
            Assert.False(((ActivationLimit)First(bare)).CanDelayActivation(context));
            Assert.True(activation.CanDelayActivation(context));
            // Granting the inner limits once spends the single use and ends the grace.
            activation.Limits.Granted(context);
            Assert.False(activation.CanDelayActivation(context));
        }

        [Fact]
        public void RegistrationThatCannotBeAskedRefusesOnlyWhenMandatory()
        {
            // Neither registration limit can show its form, and only the mandatory one is refused.
            var mandatory = License("<Limit type='Registration' isMandatory='true' autoShowForm='false' />");
            var optional = License("<Limit type='Registration' autoShowForm='false' />");
            var context = SecureLicenseContext.CreateResolveContext(mandatory);
            Assert.Equal(ValidationResult.Invalid, mandatory.Limits.Validate(context));
            // The mandatory registration's refusal records E_NotRegistered.
            Assert.Equal("E_NotRegistered", context.LatestValidationRecord.ErrorCode);
            Assert.Equal(ValidationResult.Valid, optional.Limits.Validate(SecureLicenseContext.CreateResolveContext(optional)));
        }
    }
}
