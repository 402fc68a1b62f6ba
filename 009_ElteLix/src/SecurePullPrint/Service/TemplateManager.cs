using System;
using System.IO;
using Ionic.Zip;
using ElteLix.SecurePullPrint.Core;

namespace ElteLix.SecurePullPrint.Service
{
    /// <summary>
    /// Keeps the shared print templates the cloud sends (a zip) unpacked in one folder; the
    /// template set's version is the text of the zip's "version.txt".
    /// </summary>
    public class TemplateManager
    {
        private const string VersionFileName = "version.txt";
        private readonly string templateFolder;

        public TemplateManager(string templateFolder)
        {
            this.templateFolder = templateFolder ?? throw new ArgumentNullException(nameof(templateFolder));
        }

        /// <summary>
        /// The version of the unpacked templates; null while none were received.
        /// </summary>
        public string SharedTemplateVersion
        {
            get
            {
                var versionFile = Path.Combine(templateFolder, VersionFileName);
                return File.Exists(versionFile) ? File.ReadAllText(versionFile).Trim() : null;
            }
        }

        public bool TemplateExists(string template)
        {
            return !string.IsNullOrEmpty(template) && File.Exists(Path.Combine(templateFolder, template));
        }

        /// <summary>
        /// Returns the bytes of the template file, or null when there is none.
        /// </summary>
        public byte[] TryGetTemplateData(string template)
        {
            var path = Path.Combine(templateFolder, template);
            if (!File.Exists(path))
            {
                Logger.Log($"[TemplateManager.TryGetTemplateData] Template {template} not found");
                return null;
            }

            return File.ReadAllBytes(path);
        }

        /// <summary>
        /// Unpacks the downloaded template zip over the existing templates.
        /// </summary>
        public void UpdateTemplateOverrides(string zipFileToCopy)
        {
            Logger.Log($"[TemplateManager.UpdateTemplateOverrides] Unpacking {zipFileToCopy} to {templateFolder}");
            Directory.CreateDirectory(templateFolder);
            using (var zip = ZipFile.Read(zipFileToCopy))
            {
                zip.ExtractAll(templateFolder, ExtractExistingFileAction.OverwriteSilently);
            }
        }
    }
}
