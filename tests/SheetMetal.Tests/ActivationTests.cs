using System;
using System.Security.Cryptography;
using System.Text;
using SheetMetal.Addon;
using Support;
using Xunit;

namespace SheetMetal.Tests
{
    /// <summary>
    /// Loading the panel: the connection check and activation with an offline key. The licence
    /// stays in force: no test makes a key that passes; these show what is refused.
    /// </summary>
    public class ActivationTests
    {
        [Fact]
        public void NotActivatedWithoutAKeyOrWithAForgedOne()
        {
            using (new SavedPreference("OfflineLicenseKey"))
            {
                Assert.False(Activation.IsActivated());

                string forged = Base64Url(Encoding.UTF8.GetBytes("{\"v\":2,\"hwid\":\"" + MachineFingerprint.ComputeMachineId() + "\"}")) + "." + Base64Url(new byte[384]);
                PreferenceStore.WriteValue("OfflineLicenseKey", forged);
                Assert.False(Activation.IsActivated());

                // A refused key is not stored over the one already there.
                Assert.False(Activation.Activate("another.key"));
                Assert.Equal(forged, PreferenceStore.ReadString("OfflineLicenseKey", string.Empty));
            }
        }

        [Fact]
        public void VerifierRefusesMalformedKeysAndForeignSignatures()
        {
            string id = MachineFingerprint.ComputeMachineId();
            Assert.Equal(20, id.Length);
            Assert.False(LicenseVerifier.TryVerifyLicense("no-dot", id, out _));
            Assert.False(LicenseVerifier.TryVerifyLicense("a.b.c", id, out _));
            Assert.False(LicenseVerifier.TryVerifyLicense(null, id, out var expires));
            Assert.Equal(default, expires);

            // Signed with one key, checked against another.
            using (var signer = new RSACryptoServiceProvider(1024))
            using (var other = new RSACryptoServiceProvider(1024))
            {
                byte[] body = Encoding.UTF8.GetBytes("{\"v\":2}");
                string token = Base64Url(body) + "." + Base64Url(signer.SignData(body, "SHA256"));
                Assert.False(LicenseVerifier.TryVerifySignedToken(token, id, other.ExportParameters(false), out _));
            }
        }

        [Fact]
        public void ConnectingNeedsAnOpenDocument()
        {
            // OnLoaded and EnsureConnected take the application only when it has a document.
            var app = new Corel.Interop.VGCore.Application();
            Assert.False(AppValidator.TryCheckActiveDocument(app, out string error));
            Assert.Contains("没有打开的文档", error);
            app.CreateDocument();
            Assert.True(AppValidator.TryCheckActiveDocument(app, out error));
            Assert.Empty(error);
        }

        private static string Base64Url(byte[] data) => Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }
}
