/*
 * Holds one peer's admission progress: the nonce it was given, the chunk assembler that buffers
 * its incoming manifest, the parsed manifest once received, flags for the validation outcome, and
 * the ReasonItem lines that explain a rejection.
 */
using System;
using System.Collections.Generic;
using TALRONOR.Core.Reflection;

namespace TALRONOR.Guard.Admission
{
    /// <summary>Per‑peer admission state (nonce + receive buffer + validation results).</summary>
    public sealed class PeerState
    {
        public byte[] Nonce;
        public bool HelloSent;
        public Chunker.Assembler Chunks;
        public bool ManifestReceived;
        public Manifest Manifest;
        public bool Validated;
        public bool Rejected;
        public string HostName = string.Empty;
        public DateTime Created = DateTime.UtcNow;
        public List<ReasonItem> Items = new List<ReasonItem>();

        /// <summary>
        /// Seconds since Created, which is stamped in UTC when the object is constructed.
        /// </summary>
        public double AgeSeconds { get { return (DateTime.UtcNow - Created).TotalSeconds; } }
    }

    /// <summary>One line of the rejection report (reason code + data).</summary>
    public sealed class ReasonItem
    {
        public ReasonCode Code;
        public string Guid = string.Empty;
        public string Expected = string.Empty;
        public string Actual = string.Empty;
        public string Note = string.Empty;

        public ReasonItem(ReasonCode code, string guid = "", string expected = "",
                          string actual = "", string note = "")
        {
            // Null arguments become empty strings, so every field of a report line is non-null.
            Code = code; Guid = guid ?? string.Empty; Expected = expected ?? string.Empty;
            Actual = actual ?? string.Empty; Note = note ?? string.Empty;
        }
    }
}
