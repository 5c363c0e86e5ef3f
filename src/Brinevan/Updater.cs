/*
 * Holds the data shapes for updates: a manifest listing files with path, size, SHA-256 and URL, a
 * progress snapshot with title, detail, percent and optional remaining text, and a plan that pairs
 * a manifest with the files still to fetch.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Security.Cryptography;
using System.Web.Script.Serialization;

namespace Brinevan {
    public sealed class Manifest { public string version { get; set; } public List<ManifestFile> files { get; set; } public string Revision { get; set; } }
    public sealed class ManifestFile { public string path { get; set; } public long size { get; set; } public string sha256 { get; set; } public string url { get; set; } }
    public sealed class UpdateProgress { public string Title; public string Detail; public string Remaining; public double Percent; public UpdateProgress(string title, string detail, double percent, string remaining = null) { Title = title; Detail = detail; Percent = percent; Remaining = remaining; } }
    /// <summary>
    /// Pending starts as an empty list, never null, so callers can add to it without checking.
    /// </summary>
    public sealed class UpdatePlan { public Manifest Manifest; public List<ManifestFile> Pending = new List<ManifestFile>(); }
}
