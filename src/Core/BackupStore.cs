/*
 * Keeps the originals of files that a repair overwrote. A backup is the target copied to
 * <target>.rebuild.bak (the first copy is kept, so it stays the original) and recorded in
 * Logs\rebuild-backups.json. Scan lists the recorded backups that still exist, newest first, and
 * Restore copies one back over its target and forgets it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace DllFix.Core
{
    public class BackupEntry
    {
        public string Target { get; set; }
        public string Backup { get; set; }
        public DateTime Time { get; set; }
        public string SizeText { get { try { return DllFix.Ui.CleanEngine.FormatSize(new FileInfo(Backup).Length); } catch { return "—"; } } }
        public string TimeText { get { return Time.ToString("yyyy-MM-dd HH:mm"); } }
    }

    public static class BackupStore
    {
        static readonly object Sync = new object();

        static string IndexFile { get { return Path.Combine(Paths.LogDir, "rebuild-backups.json"); } }

        /// <summary>Copies target to target.rebuild.bak, unless an earlier backup is there, and records it.</summary>
        public static void Backup(string target)
        {
            string bak = target + ".rebuild.bak";
            if (!File.Exists(bak)) File.Copy(target, bak);
            lock (Sync)
            {
                var all = Read();
                all.RemoveAll(e => string.Equals(e.Target, target, StringComparison.OrdinalIgnoreCase));
                all.Add(new BackupEntry { Target = target, Backup = bak, Time = DateTime.Now });
                Write(all);
            }
            Log.Info("backup: " + target + " -> " + bak);
        }

        public static List<BackupEntry> Scan()
        {
            List<BackupEntry> all;
            lock (Sync) all = Read();
            all.RemoveAll(e => !File.Exists(e.Backup));
            all.Sort((a, b) => b.Time.CompareTo(a.Time));
            return all;
        }

        /// <summary>Null on success, else the reason.</summary>
        public static string Restore(BackupEntry e)
        {
            try
            {
                File.Copy(e.Backup, e.Target, true);
                File.Delete(e.Backup);
                lock (Sync)
                {
                    var all = Read();
                    all.RemoveAll(x => string.Equals(x.Target, e.Target, StringComparison.OrdinalIgnoreCase));
                    Write(all);
                }
                Log.Info("restored: " + e.Target);
                return null;
            }
            catch (Exception ex)
            {
                Log.Error("restore failed: " + e.Target, ex);
                return ex.Message;
            }
        }

        static List<BackupEntry> Read()
        {
            var list = new List<BackupEntry>();
            if (!File.Exists(IndexFile)) return list;
            foreach (var d in Json.ParseObjectArray(File.ReadAllText(IndexFile, Encoding.UTF8)))
            {
                DateTime t;
                DateTime.TryParse(Json.GetString(d, "time"), CultureInfo.InvariantCulture, DateTimeStyles.None, out t);
                list.Add(new BackupEntry { Target = Json.GetString(d, "target"), Backup = Json.GetString(d, "backup"), Time = t });
            }
            return list;
        }

        static void Write(List<BackupEntry> all)
        {
            var rows = new List<Dictionary<string, object>>();
            foreach (var e in all)
                rows.Add(new Dictionary<string, object> { { "target", e.Target }, { "backup", e.Backup }, { "time", e.Time.ToString("s") } });
            Paths.EnsureDir(Paths.LogDir);
            File.WriteAllText(IndexFile, Json.Stringify(rows), Encoding.UTF8);
        }
    }
}
