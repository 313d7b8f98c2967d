/*
 * Parses and validates update manifest JSON into an immutable UpdateManifest. TryParse checks
 * fields in a fixed order (version, url, sha256, releaseNotes, publishedAt) and stops at the first
 * failure with a Chinese error message. The constructor is private, so a manifest is only built
 * once every check has passed.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace TalveVia.Domain.Updates
{
    public sealed class UpdateManifest
    {
        private static readonly Regex VersionPattern = new Regex(@"^\d+\.\d+\.\d+\.\d+$", RegexOptions.Compiled);
        /// <summary>
        /// Requires 64 hex digits in either case. The digest is stored as given, not normalised.
        /// </summary>
        private static readonly Regex Sha256Pattern = new Regex(@"^[0-9a-fA-F]{64}$", RegexOptions.Compiled);

        private UpdateManifest()
        {
        }

        public Version Version { get; private set; }
        public string VersionText { get; private set; }
        public Uri InstallerUrl { get; private set; }
        public string Sha256 { get; private set; }
        public string ReleaseNotes { get; private set; }
        public string PublishedAt { get; private set; }

        public static bool TryParse(string json, out UpdateManifest manifest, out string error)
        {
            manifest = null;
            error = null;
            if (string.IsNullOrWhiteSpace(json)) { error = "清单内容为空。"; return false; }

            Dictionary<string, object> fields;
            try
            {
                fields = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json);
            }
            catch (Exception ex)
            {
                error = "清单 JSON 无效: " + ex.Message;
                return false;
            }
            // A null deserialisation result is rejected here, before any field is read.
            if (fields == null) { error = "清单不是 JSON 对象。"; return false; }

            string versionText;
            // A missing or null field comes back as success with a null value, so the empty-string
            // pattern test is what rejects a missing version.
            if (!TryReadString(fields, "version", out versionText) || !VersionPattern.IsMatch(versionText ?? string.Empty))
            {
                error = "清单 version 字段缺失或格式无效（需要 major.minor.build.revision）。";
                return false;
            }

            string urlText;
            Uri installerUrl;
            // Uri.TryCreate returns false for a missing url. The scheme check then rejects any
            // absolute address other than http or https, such as ftp.
            if (!TryReadString(fields, "url", out urlText)
                || !Uri.TryCreate(urlText, UriKind.Absolute, out installerUrl)
                || !IsAllowedScheme(installerUrl))
            {
                error = "清单 url 字段缺失或不是有效的 http(s) 地址。";
                return false;
            }

            string sha256;
            if (!TryReadString(fields, "sha256", out sha256) || !Sha256Pattern.IsMatch(sha256 ?? string.Empty))
            {
                error = "清单 sha256 字段缺失或不是有效的 64 位十六进制摘要。";
                return false;
            }

            // Optional fields: absent or null is accepted as null, and only a non-string value
            // such as a number fails. publishedAt is kept as raw text.
            string releaseNotes;
            if (!TryReadString(fields, "releaseNotes", out releaseNotes))
            {
                error = "清单 releaseNotes 字段类型无效。";
                return false;
            }

            string publishedAt;
            if (!TryReadString(fields, "publishedAt", out publishedAt))
            {
                error = "清单 publishedAt 字段类型无效。";
                return false;
            }

            manifest = new UpdateManifest
            {
                Version = Version.Parse(versionText),
                VersionText = versionText,
                InstallerUrl = installerUrl,
                Sha256 = sha256,
                ReleaseNotes = releaseNotes,
                PublishedAt = publishedAt
            };
            return true;
        }

        private static bool IsAllowedScheme(Uri uri)
        {
            return uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps;
        }

        /// <summary>
        /// Returns true with null for a missing or null field and false for a non-string value, so
        /// a required field needs its own check afterwards.
        /// </summary>
        private static bool TryReadString(Dictionary<string, object> fields, string name, out string value)
        {
            value = null;
            object raw;
            if (!fields.TryGetValue(name, out raw) || raw == null) { return true; }
            value = raw as string;
            return value != null;
        }
    }
}
