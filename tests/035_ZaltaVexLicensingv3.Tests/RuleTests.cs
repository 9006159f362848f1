/*
 * Tests the licensing rules. A scripted limit counts how often it is consulted, so the tests can
 * see where LimitCollection stops. Other tests cover choosing licences from a licence file, the
 * lookup keys LicenseHelper builds and a round trip of SuperFormTheme through XML. LicenseHelper's
 * settings are static, so each test sets the ones it reads, and the enterprise test restores what
 * it changes.
 */
using System.Linq;
using System.Xml;
using Microsoft.SharePoint.Administration;
using Prirador.Licensing.Helpers;
using Xunit;

namespace ZaltaVex.Licensing.v3.Tests
{
    /// <summary>A limit that answers as told and counts how often it was asked.</summary>
    public class FixedLimit : Limit
    {
        private readonly ValidationResult _result;
        private readonly PeekResult _peek;
        /// <summary>
        /// Validate, Granted and Peek all increment it, so it totals every question put to this
        /// instance.
        /// </summary>
        public int Asked;

        public FixedLimit(ValidationResult result, PeekResult peek = PeekResult.Valid)
        {
            _result = result;
            _peek = peek;
        }

        public override string Name { get { return "Fixed"; } }
        public override string Description { get { return "Fixed"; } }
        public override ValidationResult Validate(SecureLicenseContext context) { Asked++; return _result; }
        public override ValidationResult Granted(SecureLicenseContext context) { Asked++; return _result; }
        public override PeekResult Peek(SecureLicenseContext context) { Asked++; return _peek; }
        protected override bool WriteToXml(XmlWriter writer, LicenseSaveType signing) { return true; }
        protected override bool ReadFromXml(XmlReader reader) { return true; }
    }

    public class RuleTests
    {
        [Fact]
        public void LimitsAreEvaluatedInOrderAndTheFirstRefusalStops()
        {
            var first = new FixedLimit(ValidationResult.Valid);
            var refusing = new FixedLimit(ValidationResult.Retry);
            var last = new FixedLimit(ValidationResult.Invalid);
            var limits = new LimitCollection { first, refusing, last };

            // Limits run in order and the first non-Valid answer is returned, so the third limit
            // is never asked. Across both calls the first limit is asked twice, once per call, and
            // the last limit not at all.
            Assert.Equal(ValidationResult.Retry, limits.Validate(null));
            Assert.Equal(ValidationResult.Retry, limits.Granted(null));
            Assert.Equal(2, first.Asked);
            Assert.Equal(0, last.Asked);
        }

        [Fact]
        public void PeekGivesTheWeakestAnswerAndStopsAtUnknown()
        {
            // NeedsUser followed by Invalid gives Invalid: the weaker answer wins.
            var limits = new LimitCollection { new FixedLimit(ValidationResult.Valid, PeekResult.NeedsUser), new FixedLimit(ValidationResult.Valid, PeekResult.Invalid) };
            Assert.Equal(PeekResult.Invalid, limits.Peek(null));
            var after = new FixedLimit(ValidationResult.Valid);
            // Unknown ends the peek at once, so the limit after it is never asked.
            limits = new LimitCollection { new FixedLimit(ValidationResult.Valid, PeekResult.Unknown), after };
            Assert.Equal(PeekResult.Unknown, limits.Peek(null));
            Assert.Equal(0, after.Asked);
        }

        [Fact]
        public void LicenceFileOffersOnlyTheLicencesForTheComponent()
        {
            var file = new LicenseFile();
            file.FromXmlString("<Product><Licenses>"
                + "<License version='3.0' licenseId='other'><Class name='Other.Product' /></License>"
                + "<License version='3.0' licenseId='any'><Class name='*' /></License>"
                + "<License version='3.0' licenseId='mine'><Class name='My.Product' /></License>"
                + "</Licenses></Product>");
            // Class name * matches any component, and the Other.Product licence is left out; the
            // kept licences come back in file order.
            var ids = file.GetLicensesForComponent("My.Product").Cast<SecureLicense>().Select(l => l.LicenseId);
            Assert.Equal(new[] { "any", "mine" }, ids);
        }

        [Fact]
        public void NoEmbeddedLicenceMeansNothingToTry()
        {
            Assert.Null(SecureLicenseManager.GetEmbeddedLicense(typeof(VLicense)));
        }

        [Fact]
        public void ProductLicenceIsLookedUpUnderItsAssemblyAndMajorVersion()
        {
            LicenseHelper.Type = typeof(VLicense);
            // The expected key is the assembly's simple name followed by .0.
            Assert.Equal(typeof(VLicense).Assembly.GetName().Name + ".0", LicenseHelper.GenerateSPServerKey());
        }

        [Fact]
        public void EnterpriseLicenceIsLookedUpOnlyWhenTheServerHoldsOne()
        {
            LicenseHelper.Type = typeof(VLicense);
            LicenseHelper.Server = SPServer.Local;
            LicenseHelper.OnlyOriginal = false;
            Assert.False(LicenseHelper.IsEnterprise());
            // Until this property exists on the local server, IsEnterprise is false; once it
            // exists, the answer depends on OnlyOriginal.
            PersistedStorage.CreateOrUpdateProperty(SPServer.Local, Constants.EnterprisePropertyName, "x");
            try
            {
                Assert.True(LicenseHelper.IsEnterprise());
                LicenseHelper.OnlyOriginal = true;
                Assert.False(LicenseHelper.IsEnterprise());
            }
            finally
            {
                // Removes the property and resets the static flag, so later tests start from the
                // state this one found.
                PersistedStorage.RemoveProperty(SPServer.Local, Constants.EnterprisePropertyName);
                LicenseHelper.OnlyOriginal = false;
            }
        }

        [Fact]
        public void ThemeKeepsTheButtonSkinsImageAndTheShadowAfterIt()
        {
            var theme = new SuperFormTheme(SuperFormTheme.DefaultBaseColor) { ButtonSkin = new Skin { Image = new System.Drawing.Bitmap(4, 2) } };
            var xml = new System.Text.StringBuilder();
            using (var writer = XmlWriter.Create(xml)) theme.WriteToXml(writer, LicenseSaveType.Normal);
            var read = new SuperFormTheme();
            // A Shadow element is spliced in directly after the written Image element. Reading
            // must accept a shadow that follows the image and keep both the 4×2 image and the
            // offset 5.
            Assert.True(read.ReadFromXml(XmlReader.Create(new System.IO.StringReader(xml.ToString().Replace("</Image>", "</Image><Shadow ox='5' />")))));
            Assert.Equal(new System.Drawing.Size(4, 2), read.ButtonSkin.Image.Size);
            Assert.Equal(5, read.ButtonSkin.Shadow.OffsetX);
        }

        [Fact]
        public void ReadOnlyThemeWithoutABaseColourIsSaved()
        {
            var theme = new SuperFormTheme();
            // A theme built without a base colour and then made read-only must still write
            // successfully.
            theme.MakeReadOnly();
            using (var writer = XmlWriter.Create(new System.Text.StringBuilder()))
                Assert.True(theme.WriteToXml(writer, LicenseSaveType.Normal));
        }
    }
}
