/*
 * Shared parameters and file steps for the install cmdlets: defaulting the source path, copying a
 * package tree onto a target folder, clearing it, applying XML config transforms and substituting
 * $variables in .config files. Derived cmdlets call the steps in the order clear, copy, transform,
 * replace, so a transform file that was applied has already been deleted when values are replaced.
 * Progress goes out through WriteHost.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Privobex.ProGet.ProGetDeploy.Remote
{
    public abstract class InstallComponentCommandBase : PSCmdlet
    {
        protected InstallComponentCommandBase()
        {
        }

        [Parameter(Mandatory = true)]
        public string Name { get; set; }
        [Parameter]
        public string SourcePath { get; set; }
        [Parameter]
        public string TargetPath { get; set; }
        [Parameter]
        public SwitchParameter DoNotDelete { get; set; }
        [Parameter]
        public SwitchParameter DoNotCreate { get; set; }
        [Parameter]
        public SwitchParameter DoNotReplaceConfigValues { get; set; }
        /// <summary>
        /// Picks the transform by name, e.g. "Release" selects web.Release.config for web.config;
        /// empty means no transforms are applied.
        /// </summary>
        [Parameter]
        public string ConfigTransformTarget { get; set; }

        protected override void BeginProcessing()
        {
            base.BeginProcessing();

            if (string.IsNullOrEmpty(this.SourcePath))
            {
                this.SourcePath = GetPackageRootPath.GetRootPath(this);
            }
        }

        protected void CopyFiles(string sourcePath, string targetPath)
        {
            // Both roots get '/' turned into the platform separator and a trailing separator, so
            // cutting source.Length off an enumerated path leaves the relative part. With source
            // "C:\pkg", "C:\pkg\bin\a.dll" yields "bin\a.dll", which is copied to
            // "D:\site\bin\a.dll" for target "D:\site".
            var source = sourcePath.Replace('/', Path.DirectorySeparatorChar);
            if (!source.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                source += Path.DirectorySeparatorChar;
            }

            var target = targetPath.Replace('/', Path.DirectorySeparatorChar);
            if (!target.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                target += Path.DirectorySeparatorChar;
            }

            // Directories are created first so each File.Copy below finds its folder; existing
            // files are overwritten.
            foreach (var d in Directory.GetDirectories(sourcePath, "*", SearchOption.AllDirectories))
            {
                var dTarget = target + d.Substring(source.Length);
                Directory.CreateDirectory(dTarget);
            }

            foreach (var f in Directory.GetFiles(sourcePath, "*", SearchOption.AllDirectories))
            {
                var fTarget = target + f.Substring(source.Length);
                File.Copy(f, fTarget, true);
            }
        }

        /// <summary>
        /// Removes only the direct children of path, with subdirectories deleted recursively. A
        /// failure on one entry, such as a locked file, is swallowed and the rest continue, so the
        /// folder may not end up empty.
        /// </summary>
        protected void ClearDirectory(string path)
        {
            this.WriteHost("Clearing directory {0}", this.TargetPath);
            foreach (var dir in Directory.GetDirectories(path))
            {
                try
                {
                    this.WriteHost($"Deleting {dir}");
                    Directory.Delete(dir, true);
                }
                catch { }
            }

            foreach (var file in Directory.GetFiles(path))
            {
                try
                {
                    this.WriteHost($"Deleting {file}");
                    File.Delete(file);
                }
                catch { }
            }
        }

        protected void ReplaceConfigValues(string path)
        {
            // Values come from the session variable _PG_Cfg_Vars. If it is absent or not a
            // string-to-string dictionary, the cast gives null and nothing is replaced.
            this.ReplaceConfigValues(path, this.SessionState.PSVariable.GetValue("_PG_Cfg_Vars") as IDictionary<string, string>);
        }
        protected void ReplaceConfigValues(string path, IDictionary<string, string> configValues)
        {
            if (configValues == null || configValues.Count == 0)
            {
                this.WriteHost("No config variable values to replace.");
                return;
            }

            this.WriteHost("Replacing config file variable values...");

            var configFiles = Directory.GetFiles(path, "*.config", SearchOption.AllDirectories);

            foreach (var filePath in configFiles)
            {
                // Each file has its own try, so a failing file only yields a warning and the
                // others are still processed.
                try
                {
                    var content = File.ReadAllText(filePath);
                    int replaceCount = 0;

                    content = ConfigReplacerRegex.Replace(
                        content,
                        m =>
                        {
                            // Group 1 holds the name from $Name or ${Name}, and lookup uses the
                            // dictionary's comparer. Unknown names keep their text and a null
                            // value becomes empty. With DbServer mapped to "sql01",
                            // "Server=$DbServer;" becomes "Server=sql01;".
                            if (configValues.TryGetValue(m.Groups[1].Value, out string value))
                            {
                                replaceCount++;
                                return value ?? string.Empty;
                            }

                            return m.Value;
                        }
                    );

                    // The file is written back only when at least one variable matched.
                    if (replaceCount > 0)
                    {
                        this.WriteHost("Replaced {0} variable values in {1}", replaceCount, filePath);
                        File.WriteAllText(filePath, content);
                    }
                }
                catch (Exception ex)
                {
                    this.WriteWarning($"Error replacing variable values in {filePath}: {ex}");
                }
            }
        }

        protected void ApplyConfigTransforms(string path)
        {
            if (string.IsNullOrEmpty(this.ConfigTransformTarget))
            {
                return;
            }

            this.ApplyConfigTransforms(path, this.ConfigTransformTarget);
        }
        protected void ApplyConfigTransforms(string path, string targetName)
        {
            this.WriteHost("Applying configuration transforms for {0}...", targetName);

            const string configExt = ".config";

            // The extension is rechecked, ignoring case, after the pattern search.
            var allConfigFiles = Directory.GetFiles(path, string.Format("*{0}", configExt), SearchOption.AllDirectories)
                .Where(f => f.EndsWith(configExt, StringComparison.OrdinalIgnoreCase))
                .ToList();

            // Each config is paired with the files named root.<target>.config, keyed by target
            // name ignoring case. Configs without any such files are dropped.
            var configsWithTransforms = allConfigFiles.Select(f =>
                new
                {
                    FileName = f,
                    Transforms = allConfigFiles
                        .Select(_f => Regex.Match(_f, GetRootConfigRegex(f), RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture | RegexOptions.CultureInvariant))
                        .Where(m => m.Success)
                        .ToDictionary(m => m.Groups[1].Value, m => m.Value, StringComparer.OrdinalIgnoreCase)
                })
                .Where(c => c.Transforms.Count > 0)
                .ToList();

            if (configsWithTransforms.Count == 0)
            {
                this.WriteHost("No config files found to transform.");
                return;
            }

            foreach (var fileInfo in configsWithTransforms)
            {
                // Configs lacking the requested target are left as they are, along with their
                // transform files.
                if (!fileInfo.Transforms.TryGetValue(targetName, out var targetTransform))
                {
                    this.WriteHost("No transform file found for {0}", fileInfo.FileName);
                    continue;
                }

                this.WriteHost("Transforming {0} with {1}...", fileInfo.FileName, Path.GetFileName(targetTransform));

                XDocument file;
                try
                {
                    file = XDocument.Load(fileInfo.FileName);
                }
                catch
                {
                    this.WriteHost("Error loading {0}. The file is not a valid XML file.", fileInfo.FileName);
                    continue;
                }

                XDocument transform;
                try
                {
                    transform = XDocument.Load(targetTransform);
                }
                catch
                {
                    this.WriteHost("Error loading {0}. The file is not a valid XML file.", targetTransform);
                    continue;
                }

                try
                {
                    // The changes from the config transformation are applied to the file object here.
                    XmlTransform.Apply(file, transform);
                    file.Save(fileInfo.FileName);
                }
                catch (Exception ex)
                {
                    this.WriteHost("Error applying config transform: {0}", ex);
                    continue;
                }

                // After a successful transform, every transform file of this config is deleted,
                // not only the one applied, so none stay in the deployed folder. Delete errors are
                // ignored.
                foreach (var t in fileInfo.Transforms.Values)
                {
                    try
                    {
                        File.Delete(t);
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// For "C:\s\web.config" the pattern is ^C:\\s\\web\.(?&lt;1&gt;.+)\.config$, which matches
        /// "C:\s\web.Release.config" with group 1 "Release" but never the file itself.
        /// </summary>
        private static string GetRootConfigRegex(string fileName)
        {
            string root = fileName.Substring(0, fileName.Length - ".config".Length);
            return "^" + Regex.Escape(root) + "\\.(?<1>.+)\\.config$";
        }

        /// <summary>
        /// Matches $word or ${text up to the brace}, both captured into group 1. ExplicitCapture
        /// keeps the outer parentheses from capturing, and "$Foo.Bar" captures only Foo.
        /// </summary>
        private static readonly Regex ConfigReplacerRegex = new Regex(@"\$({(?<1>[^}]+)}|(?<1>\w+))", RegexOptions.ExplicitCapture);
    }
}
