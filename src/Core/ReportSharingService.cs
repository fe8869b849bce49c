/*
 * Stores shared reports as files named by a hash of their content and reads them back. Save hashes
 * the report's raw JSON text, so identical text always maps to the same ID and is written only
 * once; a whitespace change gives a new ID. A new file first passes MakeRoom's size check. Options
 * are read on every use, so a changed folder or limit applies to the next call.
 */
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Options;
using Obrevik.DataServer.Core.Exceptions;
using Obrevik.DataServer.Options;

namespace Obrevik.DataServer.Core
{
    /// <summary>
    /// Keeps shared reports as ID.json files, the ID being the SHA-256 of the report's JSON text.
    /// </summary>
    public class ReportSharingService : IReportSharingService
    {
        private readonly string _defaultFolder;
        private readonly IOptionsMonitor<OptionsConfig> _options;
        /// <summary>
        /// Serializes Save, so the existence check, cleanup and write of one call do not interleave
        /// with another call's; Load does not take this lock.
        /// </summary>
        private readonly object _lock = new object();

        public ReportSharingService(string defaultFolder, IOptionsMonitor<OptionsConfig> options)
        {
            _defaultFolder = defaultFolder;
            _options = options;
        }

        private ReportSharingOptions Options => _options.CurrentValue.ReportSharingOptions ?? new ReportSharingOptions();

        private string Folder => Options.PathToFolder ?? _defaultFolder;

        public string Save(JsonElement report)
        {
            byte[] content = Encoding.UTF8.GetBytes(report.GetRawText());
            // The ID is the digest as 64 lowercase hex characters.
            string id = Convert.ToHexString(SHA256.HashData(content)).ToLowerInvariant();
            lock (_lock)
            {
                var folder = Directory.CreateDirectory(Folder);
                string path = Path.Combine(folder.FullName, id + ".json");
                // An existing file means the same content is already stored, so there is no size
                // check, no rewrite, and the same ID is returned.
                if (!File.Exists(path))
                {
                    MakeRoom(folder, content.Length);
                    File.WriteAllBytes(path, content);
                }
            }
            return id;
        }

        public JsonElement? Load(string hash)
        {
            // GetFileName drops any directory part of the hash, so "../x" looks only for x.json
            // inside the folder.
            string path = Path.Combine(Folder, Path.GetFileName(hash ?? "") + ".json");
            if (!File.Exists(path))
            {
                return null;
            }
            using var document = JsonDocument.Parse(File.ReadAllText(path));
            // Cloned so the element stays usable after the document is disposed.
            return document.RootElement.Clone();
        }

        /// <summary>
        /// Keeps the folder within MaxSizeOfFolder megabytes (0 = no limit), deleting the oldest
        /// reports first when AutoDeletingEnabled.
        /// </summary>
        private void MakeRoom(DirectoryInfo folder, long size)
        {
            // Converts megabytes to bytes, so 2 gives 2,097,152; zero or negative means no limit.
            long limit = Options.MaxSizeOfFolder * 1024L * 1024L;
            if (limit <= 0)
            {
                return;
            }
            // Every file in the folder counts toward the size and can be deleted, not only .json
            // reports; the oldest by creation time come first.
            var files = folder.GetFiles().OrderBy(file => file.CreationTimeUtc).ThenBy(file => file.LastWriteTimeUtc).ToList();
            long used = files.Sum(file => file.Length);
            if (used + size > limit && !Options.AutoDeletingEnabled)
            {
                throw new ObrevikServerApiException($"The report cannot be saved: the reports folder would exceed its limit of {Options.MaxSizeOfFolder} MB");
            }
            // TakeWhile re-checks after each deletion. With a 1 MB limit, 0.9 MB used and a 0.3 MB
            // report, the oldest files are deleted until at most 0.7 MB remain.
            foreach (var file in files.TakeWhile(_ => used + size > limit))
            {
                used -= file.Length;
                file.Delete();
            }
            if (used + size > limit)
            {
                throw new ObrevikServerApiException($"The report cannot be saved: it is larger than the limit of {Options.MaxSizeOfFolder} MB");
            }
        }
    }
}
