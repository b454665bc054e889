// Replaces part of the maker's TeamRobot library (no registry serves it): file and id helpers.
using System;
using System.IO;

namespace TeamRobot
{
    public static class TrUtil
    {
        /// <summary>
        /// The folder the running program was loaded from, ending in a separator.
        /// </summary>
        public static string ApplicationBasePath()
        {
            return AppContext.BaseDirectory;
        }

        /// <summary>
        /// Deletes everything inside dir, or creates it when it is missing.
        /// </summary>
        public static void EmptyOrCreateDirectory(string dir)
        {
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
                return;
            }
            foreach (var file in Directory.GetFiles(dir))
            {
                File.Delete(file);
            }
            foreach (var sub in Directory.GetDirectories(dir))
            {
                Directory.Delete(sub, true);
            }
        }

        /// <summary>
        /// Copies every file and folder below from into to, overwriting files that exist.
        /// </summary>
        public static void CopyDirectory(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (var file in Directory.GetFiles(from))
            {
                File.Copy(file, Path.Combine(to, Path.GetFileName(file)), true);
            }
            foreach (var sub in Directory.GetDirectories(from))
            {
                CopyDirectory(sub, Path.Combine(to, Path.GetFileName(sub)));
            }
        }

        public static string NewGuid()
        {
            return Guid.NewGuid().ToString("N");
        }
    }
}
