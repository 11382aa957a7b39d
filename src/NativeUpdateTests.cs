/*
 * Self-tests for the update path that return 0 on success and a distinct nonzero code naming the
 * first failing check. Run works with no network: it drives the NativeUpdates eligibility, cohort,
 * signature, retry-window and file-hash checks using an in-memory policy, a throwaway self-signed
 * certificate and a temporary file. FeedTest instead reads a signed policy from a feed folder and
 * points a Velopack UpdateManager at that folder through a test locator. It checks that asset
 * validation rejects a traversing file name and a wrong hash, then downloads the release into a
 * temporary directory and verifies it against the policy's hash.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Web.Script.Serialization;
using Velopack;
using Velopack.Locators;
using Velopack.Sources;

internal static class NativeUpdateTests
{
    internal static int Run()
    {
        // Baseline that must be eligible: enabled, 100 percent rollout, expiry one day ahead. Each
        // later step changes one field, checks the outcome and restores the field before the next
        // step.
        var policy = new UpdatePolicy
        {
            packageId = "CalraVelPilot",
            enabled = true,
            version = "0.5.1",
            sha256 = new string('a', 64),
            rolloutPercent = 100,
            expiresUtc = DateTime.UtcNow.AddDays(1).ToString("o")
        };
        if (!NativeUpdates.Eligible(policy, "test-device", DateTime.UtcNow)) return 1;
        // A different package id must be refused even though every other field is valid.
        policy.packageId = "ObvoTraPlayer";
        if (NativeUpdates.Eligible(policy, "test-device", DateTime.UtcNow)) return 14;
        policy.packageId = "CalraVelPilot";
        // With rollout at zero, the same device must be refused.
        policy.rolloutPercent = 0;
        if (NativeUpdates.Eligible(policy, "test-device", DateTime.UtcNow)) return 2;
        policy.rolloutPercent = 100;
        policy.enabled = false;
        if (NativeUpdates.Eligible(policy, "test-device", DateTime.UtcNow)) return 3;
        policy.enabled = true;
        // An expiry one day in the past must be refused.
        policy.expiresUtc = DateTime.UtcNow.AddDays(-1).ToString("o");
        if (NativeUpdates.Eligible(policy, "test-device", DateTime.UtcNow)) return 4;
        // The cohort must depend only on the device id, so two calls with the same id give the
        // same value.
        if (NativeUpdates.Cohort("test-device") != NativeUpdates.Cohort("test-device")) return 5;
        // Verify must reject bytes that are not a valid signed payload. The empty catch accepts
        // any exception type, and 6 is returned only if the call succeeds.
        try { NativeUpdates.Verify(new byte[] { 1 }, new byte[] { 2 }); return 6; } catch { }
        using (var key = RSA.Create(2048))
        {
            // A fresh 2048-bit key and a self-signed certificate let the test sign without any
            // installed certificate. Starting validity one minute in the past makes the
            // certificate already valid when signing runs.
            var request = new CertificateRequest(
                "CN=ObvoTra test only", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            using (var certificate = request.CreateSelfSigned(
                DateTimeOffset.UtcNow.AddMinutes(-1), DateTimeOffset.UtcNow.AddDays(1)))
            {
                var payload = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(policy));
                var content = new ContentInfo(payload);
                // The second argument makes the signature detached, so the encoded blob omits the
                // payload and VerifyWithKey must be handed the payload separately.
                var signedData = new SignedCms(content, true);
                signedData.ComputeSignature(new CmsSigner(certificate)
                {
                    DigestAlgorithm = new Oid("2.16.840.1.101.3.4.2.1")
                });
                var signature = signedData.Encode();
                // With the signer's thumbprint given as the expected key, the payload must verify
                // and deserialize back to the same version.
                if (NativeUpdates.VerifyWithKey(payload, signature, certificate.Thumbprint).version != policy.version) return 8;
                try {
                    // A thumbprint that does not match the signer must raise
                    // InvalidOperationException; any other exception type escapes Run.
                    NativeUpdates.VerifyWithKey(payload, signature, new string('0', 40));
                    return 9;
                } catch (InvalidOperationException) { }
                // Flipping the lowest bit of the first byte leaves the thumbprint right but breaks
                // the signature, which must surface as CryptographicException.
                payload[0] ^= 1;
                try {
                    NativeUpdates.VerifyWithKey(payload, signature, certificate.Thumbprint);
                    return 10;
                } catch (CryptographicException) { }
            }
        }
        var serializer = new JavaScriptSerializer();
        // Records an attempt at the policy version stamped now, serialized in the form CanAttempt
        // reads.
        var attempted = serializer.Serialize(new NativeUpdates.UpdateAttempt
        {
            version = policy.version,
            atUtc = DateTime.UtcNow.ToString("o")
        });
        // A second attempt at the same version right away must be blocked.
        if (NativeUpdates.CanAttempt(attempted, policy.version, DateTime.UtcNow)) return 11;
        // The same version 25 hours later must be allowed again.
        if (!NativeUpdates.CanAttempt(attempted, policy.version, DateTime.UtcNow.AddHours(25))) return 12;
        // A different version must be allowed even right after the recorded attempt.
        if (!NativeUpdates.CanAttempt(attempted, "0.5.2", DateTime.UtcNow)) return 13;
        // A random GUID suffix keeps runs from sharing the file, and the finally deletes it
        // whichever check fails.
        var path = Path.Combine(Path.GetTempPath(), "ObvoTra-hash-test-" + Guid.NewGuid().ToString("N"));
        try
        {
            File.WriteAllText(path, "abc");
            // This is the expected SHA-256 of the three bytes written, so the call must not throw.
            NativeUpdates.VerifyPackage(path,
                "ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad");
            // A digest that differs from the file's must raise InvalidOperationException.
            try { NativeUpdates.VerifyPackage(path, new string('0', 64)); return 7; }
            catch (InvalidOperationException) { }
        }
        finally { File.Delete(path); }
        return 0;
    }

    /// <summary>
    /// Runs against the Velopack feed in the source folder, which must hold policy.json and its
    /// detached signature policy.p7s. Any exception ends in code 43.
    /// </summary>
    internal static int FeedTest(string source)
    {
        var directory = Path.Combine(Path.GetTempPath(), "ObvoTra-feed-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        try
        {
            // The signed policy supplies the expected version and package hash. A bad signature
            // throws here and ends in code 43.
            var policy = NativeUpdates.Verify(File.ReadAllBytes(Path.Combine(source, "policy.json")), File.ReadAllBytes(Path.Combine(source, "policy.p7s")));
            // The locator reports 0.1.1 as installed and uses the temporary directory for
            // packages, so the feed's release shows up as an update and downloads land there.
            var locator = new TestVelopackLocator("CalraVelPilot", "0.1.1", directory, null);
            var manager = new UpdateManager(new SimpleFileSource(new DirectoryInfo(source)), new UpdateOptions
            {
                ExplicitChannel = "win",
                MaximumDeltasBeforeFallback = -1
            }, locator);
            var update = manager.CheckForUpdatesAsync().GetAwaiter().GetResult();
            // The feed's target full release must match the version that the signed policy names.
            if (update == null || update.TargetFullRelease.Version.ToString() != policy.version) return 41;
            NativeUpdates.ValidateAsset(update.TargetFullRelease, policy);
            // ValidateAsset is probed first with a relative file name that climbs out of the
            // directory, then with a hash that differs from the policy's, and each probe must
            // throw InvalidOperationException. Both fields are put back before
            // DownloadUpdatesAsync receives update.
            var hostileAsset = update.TargetFullRelease; var hostileName = hostileAsset.FileName;
            hostileAsset.FileName = "../outside.nupkg";
            try { NativeUpdates.ValidateAsset(hostileAsset, policy); return 44; } catch (InvalidOperationException) { }
            hostileAsset.FileName = hostileName;
            var hostileHash = hostileAsset.SHA256;
            hostileAsset.SHA256 = new string('0', 64);
            try { NativeUpdates.ValidateAsset(hostileAsset, policy); return 45; } catch (InvalidOperationException) { }
            hostileAsset.SHA256 = hostileHash;
            manager.DownloadUpdatesAsync(update).GetAwaiter().GetResult();
            // The downloaded file in the locator's package directory must hash to the policy's
            // value.
            NativeUpdates.VerifyPackage(Path.Combine(directory, update.TargetFullRelease.FileName), policy.sha256);
            // A locator that already reports the policy version must see no update; otherwise the
            // test returns 42.
            var unchangedLocator = new TestVelopackLocator("CalraVelPilot", policy.version, directory, null);
            var unchanged = new UpdateManager(new SimpleFileSource(new DirectoryInfo(source)), new UpdateOptions
            {
                ExplicitChannel = "win"
            }, unchangedLocator).CheckForUpdatesAsync().GetAwaiter().GetResult();
            if (unchanged != null) return 42;
            return 0;
        }
        catch (Exception error)
        {
            // Only the exception type name is logged.
            Program.Log("Feed self-test failed: " + error.GetType().Name);
            return 43;
        }
        finally
        {
            // Before the recursive delete, the resolved path must lie under the temp folder with
            // the test prefix. Otherwise the finally throws, and that exception replaces any
            // return value.
            var full = Path.GetFullPath(directory);
            if (!full.StartsWith(Path.Combine(Path.GetFullPath(Path.GetTempPath()), "ObvoTra-feed-test-"), StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Unsafe test cleanup");
            Directory.Delete(full, true);
        }
    }
}
