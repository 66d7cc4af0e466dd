using System;
using System.Collections.Generic;
using System.Text;
using Xunit;

namespace TenthRiftSetup.Tests
{
    public class ReleaseTests
    {
        /// <summary>
        /// A minimal receipt: just the purpose and revision 61.
        /// </summary>
        static readonly Dictionary<string, object> Receipt = new Dictionary<string, object> { { "schema", "ttr.pc-install-receipt.v1" }, { "revision", 61 } };

        /// <summary>
        /// Re-serializes a genuine envelope after one edit, so the edit is the only difference from
        /// a valid document.
        /// </summary>
        static byte[] Tampered(Action<Dictionary<string, object>> change)
        {
            var envelope = Release.Parse(Encoding.UTF8.GetString(ReleasePublisher.Sign(Receipt)));
            change(envelope);
            return Encoding.UTF8.GetBytes(Release.Json.Serialize(envelope));
        }

        [Fact]
        public void DocumentSignedWithTheProjectKeyPassesEnvelope()
        {
            // Num hands back a long, so 61 is compared as 61L.
            Assert.Equal(61L, Release.Num(Release.Envelope(ReleasePublisher.Sign(Receipt), "ttr.pc-install-receipt.v1"), "revision"));
        }

        [Fact]
        public void EnvelopeRefusesChangedPayloadWrongKeyAndWrongPurpose()
        {
            // Flipping one bit of the decoded payload while keeping the old signature must fail
            // verification.
            var changed = Tampered(e => { var p = Convert.FromBase64String((string)e["payload_b64"]); p[p.Length - 2] ^= 1; e["payload_b64"] = Convert.ToBase64String(p); });
            Assert.Equal("Release signature verification failed.", Assert.Throws<Exception>(() => Release.Envelope(changed, "ttr.pc-install-receipt.v1")).Message);
            Assert.Equal("Unrecognized release signature.", Assert.Throws<Exception>(() => Release.Envelope(Tampered(e => e["key_id"] = "another-key"), "ttr.pc-install-receipt.v1")).Message);
            // The document itself is genuine but was signed as a receipt, so asking for a release
            // feed must be refused.
            Assert.Equal("The release document has the wrong purpose.", Assert.Throws<Exception>(() => Release.Envelope(ReleasePublisher.Sign(Receipt), "ttr.pc-release.v1")).Message);
        }

        [Fact]
        public void CheckFeedRefusesAnExpiredFeedAndAMismatchedTag()
        {
            // The feed is edited after Envelope has checked its signature, so only CheckFeed's
            // field rules are tested here.
            var feed = new Fixtures().Publish(61).feed;
            feed["release_tag"] = "PC-Build62-alpha";
            Assert.Equal("The release tag does not match its revision.", Assert.Throws<Exception>(() => Release.CheckFeed(feed)).Message);
            feed["release_tag"] = "PC-Build61-alpha";
            feed["expires_utc"] = DateTime.UtcNow.AddMinutes(-1).ToString("o");
            Assert.StartsWith("The signed update information has expired", Assert.Throws<Exception>(() => Release.CheckFeed(feed)).Message);
        }
    }
}
