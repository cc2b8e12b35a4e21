/*
 * Reads zip archives stored in a transformed byte form. Each byte has its two four-bit halves
 * swapped and is then XORed with a fixed key, and the restored bytes are opened as a zip in
 * memory. UnZip either extracts every file entry under a folder or extracts one named entry to a
 * given file path, reporting success as a bool. DecodeStream applies the same transform to any
 * stream and returns the restored stream.
 */
using System;
using System.IO;
using System.IO.Compression;

namespace dalroren.glob
{
    class OfflinePackageArchive
    {
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
        private string current_file_;

        public OfflinePackageArchive()
        {

        }

        /// <summary>
        /// If dest_file_name is empty, dest_file_path is a folder and every file entry is written
        /// beneath it. Otherwise dest_file_path is the output file, and only the first entry whose
        /// Name equals dest_file_name is written. Returns false when nothing was extracted or on
        /// any logged exception. A missing package makes DecodePackage return null, which
        /// ZipArchive rejects with an exception that is caught here.
        /// </summary>
        public Boolean UnZip(string source_path, string dest_file_name, string dest_file_path)
        {
            Boolean success = false;
            try
            {
                using (Stream whole_stream = DecodePackage(source_path))
                {
                    using (ZipArchive archive = new ZipArchive(whole_stream, ZipArchiveMode.Read))
                    {
                        foreach (ZipArchiveEntry entry in archive.Entries)
                        {
                            // Directory entries have an empty Name and are skipped; their folders
                            // are created as files need them.
                            if (!String.IsNullOrEmpty(entry.Name))
                            {
                                if (String.IsNullOrEmpty(dest_file_name))
                                {
                                    // An entry whose resolved path falls outside the destination
                                    // folder, e.g. "../x.txt", fails the prefix test and is
                                    // skipped. The separator appended to root_path stops a sibling
                                    // folder such as "out2" from matching "out".
                                    string target_path = Path.GetFullPath(Path.Combine(dest_file_path, entry.FullName));
                                    string root_path = Path.GetFullPath(dest_file_path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                                    if (!target_path.StartsWith(root_path, StringComparison.OrdinalIgnoreCase))
                                    {
                                        continue;
                                    }
                                    DirectoryInfo d = new DirectoryInfo(Path.GetDirectoryName(target_path));
                                    if (!d.Exists)
                                    {
                                        d.Create();
                                    }
                                    // Existing files at the target path are overwritten.
                                    entry.ExtractToFile(target_path, true);
                                    success = true;
                                }
                                else
                                {
                                    // Only the entry's file name is compared, so a match can come
                                    // from any folder inside the archive.
                                    if (dest_file_name == entry.Name)
                                    {
                                        entry.ExtractToFile(dest_file_path, true);
                                        success = true;
                                        break;
                                    }
                                }
                            }
                        }
                        return success;
                    }
                }
            }
            catch(Exception e)
            {
                Logger.Error(e);
            }
            return false;
        }

        /// <summary>
        /// Loads the whole file into memory before transforming it, so memory use grows with
        /// package size. Only a missing file returns null; other I/O errors propagate.
        /// </summary>
        private Stream DecodePackage(String package_path)
        {
            Stream pkg_stream = null;
            try
            {
                using (FileStream stream = new FileStream(package_path, FileMode.Open, FileAccess.Read))
                {
                    using (MemoryStream ms = new MemoryStream())
                    {
                        stream.CopyTo(ms);
                        byte[] pkg_bytes = ms.ToArray();
                        byte bkey = 0x42;
                        for (int i = 0; i < pkg_bytes.Length; i++)
                        {
                            // Swaps the two halves, e.g. 0x12 becomes 0x21, then XORs the result
                            // with the key.
                            pkg_bytes[i] = (byte)((((pkg_bytes[i] & 0x0f) << 4) | ((pkg_bytes[i] & 0xf0) >> 4)) ^ bkey);
                        }
                        pkg_stream = new MemoryStream(pkg_bytes);
                    }
                }
            }
            catch (FileNotFoundException)
            {
                return null;
            }
            if (pkg_stream != null)
            {
                current_file_ = package_path;
                // Makes sure the zip reader starts at the first byte.
                pkg_stream.Seek(0, SeekOrigin.Begin);
            }
            return pkg_stream;
        }

        /// <summary>
        /// Copies raw_stream from its current position to its end and leaves raw_stream open for
        /// the caller; the returned stream starts at position 0.
        /// </summary>
        public Stream DecodeStream(String pack_name, Stream raw_stream)
        {
            Stream pkg_stream = null;
            try
            {
                using (MemoryStream ms = new MemoryStream())
                {
                    raw_stream.CopyTo(ms);
                    byte[] pkg_bytes = ms.ToArray();
                    byte bkey = 0x42;
                    for (int i = 0; i < pkg_bytes.Length; i++)
                    {
                        pkg_bytes[i] = (byte)((((pkg_bytes[i] & 0x0f) << 4) | ((pkg_bytes[i] & 0xf0) >> 4)) ^ bkey);
                    }
                    pkg_stream = new MemoryStream(pkg_bytes);
                }
            }
            catch (FileNotFoundException)
            {
                return null;
            }
            if (pkg_stream != null)
            {
                current_file_ = pack_name;
                pkg_stream.Seek(0, SeekOrigin.Begin);
            }
            return pkg_stream;
        }
    }
}
