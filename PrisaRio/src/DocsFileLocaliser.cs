using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace PrisaRio
{
    // Writes DocDictionary translations into the GH2 documentation files in place, so the
    // documents are already Chinese when GH2 loads them.
    //
    // Each file is backed up once before its first rewrite; Restore() copies the backups back.
    internal static class DocsFileLocaliser
    {
        // GH2's documentation folder, with Terms/Specs/Topics holding one file per item.
        public static string DocsFolder
        {
            get
            {
                // Reading the host's folder property can throw when the host is not ready. Null
                // then makes Apply skip the docs.
                try { return Grasshopper2.Folders.DocumentationFolder; }
                catch { return null; }
            }
        }

        public static string BackupFolder
        {
            get { return Path.Combine(PluginState.UserFolder, "Documentation-backup"); }
        }

        // Rewrite every file whose local translation is non-empty.
        //
        // The synced translation is split into per-field blocks; each allowed field that has a
        // block gets its value replaced by the Chinese text, all other fields are kept as they are.
        //
        // Returns the number of files actually written.
        public static int Apply()
        {
            string docs = DocsFolder;
            if (string.IsNullOrEmpty(docs) || !Directory.Exists(docs))
            {
                Log.Warn("找不到 GH2 文档目录，跳过文档汉化");
                return 0;
            }

            int written = 0;
            written += ApplyKind(Path.Combine(docs, "Terms"),  "*.term",  DocDictionary.Terms,  TermFields);
            written += ApplyKind(Path.Combine(docs, "Specs"),  "*.spec",  DocDictionary.Specs,  SpecFields);
            written += ApplyKind(Path.Combine(docs, "Topics"), "*.topic", DocDictionary.Topics, TopicFields);
            Log.Info(string.Format("文档汉化写入 {0} 个文件", written));
            return written;
        }

        private static int ApplyKind(string folder, string pattern, Dictionary<string, string> translations,
                                     string[] allowedFields)
        {
            if (translations == null || translations.Count == 0) return 0;
            if (!Directory.Exists(folder)) return 0;
            // Field names compare case-insensitively. "Simple" in a file matches "simple" here and
            // in the parsed blocks.
            var allowed = new HashSet<string>(allowedFields, StringComparer.OrdinalIgnoreCase);

            int written = 0;
            foreach (var file in Directory.GetFiles(folder, pattern))
            {
                try
                {
                    // The file name without its extension must equal the dictionary key exactly,
                    // with no normalised fallback.
                    string key = Path.GetFileNameWithoutExtension(file);
                    string cn;
                    if (!translations.TryGetValue(key, out cn)) continue;
                    if (string.IsNullOrWhiteSpace(cn)) continue;

                    var cnBlocks = ParseCnBlocks(cn);   // field-name → block body
                    if (cnBlocks.Count == 0) continue;

                    if (RewriteFile(file, cnBlocks, allowed)) written++;
                }
                catch (Exception ex)
                {
                    Log.Warn("文档汉化失败 " + Path.GetFileName(file) + ": " + ex.Message);
                }
            }
            return written;
        }

        // Parse `[field]` headed blocks from the synced cn_Text. Returned dictionary maps
        // field name → block body (multi-line, trimmed). Text before any header goes to "simple".
        private static Dictionary<string, string> ParseCnBlocks(string cn)
        {
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var lines = cn.Replace("\r\n", "\n").Split('\n');
            string currentKey = null;
            var bodyLines = new List<string>();
            foreach (var line in lines)
            {
                // Only a line that holds just "[name]" in letters or underscores starts a block,
                // for example "[definition]".
                var m = Regex.Match(line, @"^\[([a-zA-Z_]+)\]\s*$");
                if (m.Success)
                {
                    if (currentKey != null)
                        result[currentKey] = string.Join("\n", bodyLines).Trim();
                    currentKey = m.Groups[1].Value;
                    bodyLines = new List<string>();
                }
                else if (currentKey != null)
                    bodyLines.Add(line);
                else if (!string.IsNullOrWhiteSpace(line))
                {
                    // Text before the first header counts as a "simple" block, so an untagged
                    // translation fills the Simple field.
                    currentKey = "simple";
                    bodyLines.Add(line);
                }
            }
            if (currentKey != null)
                result[currentKey] = string.Join("\n", bodyLines).Trim();
            return result;
        }

        // Split the file into its top-level fields and replace the value of each allowed field
        // that has a translated block.
        private static bool RewriteFile(string path, Dictionary<string, string> cnBlocks, HashSet<string> allowed)
        {
            string original;
            try { original = File.ReadAllText(path, Encoding.UTF8); }
            catch { return false; }

            var lines = original.Replace("\r\n", "\n").Split('\n');
            // The empty piece after a final newline is no line; every line is written back with its own.
            if (lines.Length > 1 && lines[lines.Length - 1].Length == 0) Array.Resize(ref lines, lines.Length - 1);

            // 1. Lines before the first field header are kept as a preamble.
            var preamble = new List<string>();
            var fields = new List<KeyValuePair<string, List<string>>>();
            string currentField = null;
            var currentValue = new List<string>();

            foreach (var line in lines)
            {
                var m = FieldRe.Match(line);
                // A "Word: text" line counts as a header only when Word is a known field name.
                // Other colon lines, such as "Note: x", stay in the current value.
                if (m.Success && Headers.Contains(m.Groups[1].Value.Trim()))
                {
                    if (currentField != null)
                        fields.Add(new KeyValuePair<string, List<string>>(currentField, currentValue));
                    currentField = m.Groups[1].Value.Trim();
                    currentValue = new List<string> { m.Groups[2].Value };
                }
                else if (currentField == null)
                    preamble.Add(line);
                else
                    currentValue.Add(line);
            }
            if (currentField != null)
                fields.Add(new KeyValuePair<string, List<string>>(currentField, currentValue));

            if (fields.Count == 0) return false;

            // 2. Emit the fields, translated ones with their Chinese block.
            var outSb = new StringBuilder();
            foreach (var pLine in preamble) outSb.AppendLine(pLine);

            bool any = false;
            foreach (var kv in fields)
            {
                string fieldName = kv.Key;
                bool fieldEmitted = false;

                string cnBlock;
                if (allowed.Contains(fieldName) && cnBlocks.TryGetValue(fieldName, out cnBlock) && !string.IsNullOrWhiteSpace(cnBlock))
                {
                    // A translated field is written as a bare "Name:" line with the block on the
                    // lines below, even when the original value was on the same line.
                    outSb.Append(fieldName).Append(':').Append('\n');
                    outSb.AppendLine(cnBlock.Trim());
                    fieldEmitted = true;
                    any = true;
                }

                if (!fieldEmitted)
                {
                    string firstLine = kv.Value.Count > 0 ? kv.Value[0] : "";
                    outSb.Append(fieldName).Append(':');
                    // Untranslated fields are written back in normalised form, with one space
                    // after the colon and LF line endings.
                    if (!string.IsNullOrWhiteSpace(firstLine)) outSb.Append(' ').Append(firstLine.TrimStart());
                    outSb.Append('\n');
                    for (int i = 1; i < kv.Value.Count; i++) outSb.AppendLine(kv.Value[i]);
                }
            }

            // If no field changes, the file is not touched and no backup is made.
            if (!any) return false;

            try
            {
                Directory.CreateDirectory(BackupFolder);
                string backupPath = Path.Combine(BackupFolder, Path.GetFileName(path));
                // The backup is taken only once, so it keeps the untranslated original and later
                // rewrites never overwrite it.
                if (!File.Exists(backupPath)) File.Copy(path, backupPath, false);
                // The file is written as UTF-8 without a BOM, like the plain UTF-8 read above.
                File.WriteAllText(path, outSb.ToString(), new UTF8Encoding(false));
                return true;
            }
            catch (Exception ex)
            {
                Log.Warn("写入文档失败 " + Path.GetFileName(path) + ": " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// A header name must start with a letter and be at most 25 letters or spaces long before
        /// the colon.
        /// </summary>
        private static readonly Regex FieldRe = new Regex(@"^([A-Za-z][A-Za-z ]{0,24}):[ \t]?(.*)$", RegexOptions.Compiled);
        private static readonly HashSet<string> Headers = new HashSet<string>(new[]
        {
            "Word", "Plural", "Class", "Definition", "IPA", "Internal", "External", "Author", "Notes", "AutoLink",
            "State", "Id", "Simple", "Advanced", "Keywords", "Examples", "Title", "Category", "References", "Summary"
        }, StringComparer.OrdinalIgnoreCase);
        private static readonly string[] TermFields  = { "plural", "definition", "notes", "external" };
        private static readonly string[] SpecFields  = { "simple", "advanced", "keywords", "notes", "external" };
        private static readonly string[] TopicFields = { "title", "category", "simple" };

        // Restore the original documentation files from the backup taken before the first
        // localisation.
        public static int Restore()
        {
            string docs = DocsFolder;
            if (string.IsNullOrEmpty(docs) || !Directory.Exists(docs)) return 0;
            if (!Directory.Exists(BackupFolder)) return 0;

            int restored = 0;
            // Three dirs: Terms / Specs / Topics
            string[] dirs = { Path.Combine(docs, "Terms"), Path.Combine(docs, "Specs"), Path.Combine(docs, "Topics") };
            // Backups are stored flat by file name. Each one is restored to the first folder that
            // already holds a file of the same name.
            foreach (var backup in Directory.GetFiles(BackupFolder))
            {
                string fileName = Path.GetFileName(backup);
                foreach (var d in dirs)
                {
                    if (!Directory.Exists(d)) continue;
                    string target = Path.Combine(d, fileName);
                    if (!File.Exists(target)) continue;
                    try { File.Copy(backup, target, true); restored++; }
                    catch (Exception ex) { Log.Warn("还原文档失败 " + fileName + ": " + ex.Message); }
                    // After the first matching folder, the loop stops even when the copy fails, so
                    // the same name in another folder is not overwritten.
                    break;
                }
            }
            Log.Info(string.Format("文档已还原 {0} 个文件", restored));
            return restored;
        }
    }
}
