/*
 * Exposes SOAP web methods that store and unzip uploaded archives under a per-subeKod folder,
 * return stored files, and read or write one-line MESAJ files. Each method first passes the
 * Authentication header to Check. It then limits subeKod to one folder name with IsFolderName and
 * confirms each built path with IsUnder before touching disk. Lines written by SetMesaj start with
 * 3000 or 4000, and GetMesaj skips both.
 */
using System;
using System.Web;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.IO;
using System.Configuration;
using Ionic.Zip;

namespace FileUploadWeb
{
    /// <summary>
    /// multiple fileupload - unzip servisi
    /// </summary>
    [WebService(Namespace = "http://tempuri.org/")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [System.ComponentModel.ToolboxItem(false)]
    public class FUWebService : System.Web.Services.WebService
    {
        /// <summary>
        /// Filled per request from the incoming SOAP header that the SoapHeader attribute names; if
        /// no header arrives, Check receives null and rejects it.
        /// </summary>
        public AuthHeader Authentication;

        public bool Check(AuthHeader Auth)
        {
            // Ordinal string equality against the Username and Password settings; a missing
            // setting makes ToString throw instead of returning false.
            if (Auth != null &&
                Auth.Username == ConfigurationManager.AppSettings["Username"].ToString() &&
                Auth.Password == ConfigurationManager.AppSettings["Password"].ToString())
                return true;
            else
                return false;
        }

        [WebMethod]
        [SoapHeader("Authentication")]
        public String UploadFile(Byte[] f, String fileName, String subeKod)
        {
            if (!Check(Authentication))
                return "Hatalı kullanıcı bilgisi";

            bool isSubePath = true;
            // IsSubePath is treated as on when absent; any value other than "1" turns it off, and
            // every upload then lands directly in the Path folder.
            if (ConfigurationManager.AppSettings["IsSubePath"] != null)
                isSubePath = ConfigurationManager.AppSettings["IsSubePath"].ToString() == "1";

            if (!isSubePath) subeKod = "";
            
            if (!IsFolderName(subeKod))
                return "Geçersiz dosya yolu";

            string FPath = ConfigurationManager.AppSettings["Path"].ToString() + subeKod;
            string FullPath = FPath + @"\" + fileName;

            if (!IsUnder(FPath, FullPath))
                return "Geçersiz dosya yolu";

            ZipFile zip = null;
            try
            {
                if (!Directory.Exists(FPath))
                {
                    Directory.CreateDirectory(FPath);
                }

                //zip dosyasını file name path ile kaydediyor
                MemoryStream str = new MemoryStream(f);
                // FileMode.Create overwrites an earlier upload of the same name.
                using (FileStream nfs = new FileStream(FullPath, FileMode.Create))
                {
                    str.WriteTo(nfs);
                    str.Close(); str.Dispose();
                    nfs.Close(); nfs.Dispose();
                }

                //sadece .zip oluyor
                zip = ZipFile.Read(FullPath);

                foreach (var entry in zip)
                {
                    // Each entry name is resolved against FPath and rejected if it leaves that
                    // folder. The throw lands in the catch below, so entries extracted before it
                    // stay on disk.
                    if (!IsUnder(FPath, Path.Combine(FPath, entry.FileName)))
                        throw new IOException("Geçersiz dosya yolu: " + entry.FileName);
                    entry.Extract(FPath, ExtractExistingFileAction.OverwriteSilently);
                }

                zip.Dispose();
            }
            catch (Exception ex)
            {
                // On failure the uploaded file stays in FPath; if its name ends in .zip, a later
                // upload's age sweep removes it once it is over an hour old.
                if (zip != null) zip.Dispose();
                return ex.Message;
            }

            // Deletes any .zip in FPath last written more than an hour before now (local time); a
            // delete failure is rethrown unchanged to the caller.
            string[] zipfiles = Directory.GetFiles(FPath, "*.zip");
            for (int i = 0; i < zipfiles.Length; i++)
            {
                DateTime lastWriteTime = File.GetLastWriteTime(zipfiles[i]);
                if (lastWriteTime < DateTime.Now.AddHours(-1))
                {
                    try
                    {
                        if (File.Exists(zipfiles[i])) File.Delete(zipfiles[i]);
                    }
                    catch (Exception)
                    {
                        throw;
                    }
                }
            }

            // Removes the just-uploaded archive whatever its extension, leaving only the extracted
            // entries.
            if (File.Exists(FullPath)) File.Delete(FullPath);

            return "OK";
        }

        [WebMethod]
        [SoapHeader("Authentication")]
        public byte[] DownloadFile(String fileName, String subeKod)
        {
            // Bad credentials, a bad path and a missing file all return null.
            byte[] ret = null;
            if (!Check(Authentication))
                return ret;

            if (!IsFolderName(subeKod))
                return ret;

            // Reads from the PathMesaj folder, not the upload Path folder.
            string path = ConfigurationManager.AppSettings["PathMesaj"].ToString() + subeKod;
            string fullPath = path + @"\" + fileName;

            if (!IsUnder(path, fullPath))
                return ret;

            if (File.Exists(fullPath))
            {
                ret = File.ReadAllBytes(fullPath);
            }
            return ret;
        }

        [WebMethod, SoapHeader("Authentication")]
        public string GetMesaj(string kasa, string subeKod)
        {
            if (!Check(Authentication))
                return "Hatalı kullanıcı bilgisi";

            if (!IsFolderName(subeKod))
                return "Geçersiz dosya yolu";

            string SPath = ConfigurationManager.AppSettings["PathMesaj"].ToString() + subeKod;
            string MPath = ConfigurationManager.AppSettings["PathMesaj"].ToString() + "TEMP";
            if (!Directory.Exists(MPath))
                Directory.CreateDirectory(MPath);

            // Items are comma-separated and zero-padded to three characters, so "7,12" looks for
            // MESAJ.007 and MESAJ.012.
            string[] kasalar = kasa.Split(new char[] { ',' });
            for (int i = 0; i < kasalar.Length; i++)
            {
                string FMesaj = ConfigurationManager.AppSettings["PathMesaj"].ToString() + subeKod + @"\MESAJ." + kasalar[i].PadLeft(3, '0');
                string TMesaj = MPath + @"\MESAJ." + kasalar[i].PadLeft(3, '0') + "." + Guid.NewGuid();
                // An item whose path would escape either folder is skipped instead of failing the
                // call.
                if (!IsUnder(SPath, FMesaj) || !IsUnder(MPath, TMesaj))
                    continue;
                if (File.Exists(FMesaj))
                {
                    // The message is read from a copy of this call's own in the shared TEMP folder,
                    // which is deleted after the first line is taken.
                    File.Copy(FMesaj, TMesaj, true);
                    FMesaj = TMesaj;

                    FileStream fin = new FileStream(FMesaj, FileMode.Open, FileAccess.Read);
                    StreamReader read = new StreamReader(fin);
                    string line = read.ReadLine();
                    read.Close(); fin.Close();
                    File.Delete(TMesaj);

                    // Returns the first qualifying line: at least four characters and not starting
                    // with 2000, 3000 or 4000. Otherwise it moves on to the next item, and returns
                    // "" if none qualify.
                    if (line != null && line.Length > 3)
                    {
                        if (line.Substring(0, 4) != "2000" && line.Substring(0, 4) != "3000" &&
                             line.Substring(0, 4) != "4000")
                            return line;
                    }
                }
            }
            return "";
        }

        [WebMethod, SoapHeader("Authentication")]
        public string SetMesaj(string kasa, string subeKod, string errorMessage)
        {
            if (!Check(Authentication))
                return "Hatalı kullanıcı bilgisi";

            if (!IsFolderName(subeKod))
                return "Geçersiz dosya yolu";

            string SPath = ConfigurationManager.AppSettings["PathMesaj"].ToString() + subeKod;
            string[] kasalar = kasa.Split(new char[] { ',' });
            for (int i = 0; i < kasalar.Length; i++)
            {
                string MPath = ConfigurationManager.AppSettings["PathMesaj"].ToString() + subeKod + @"\MESAJ." + kasalar[i].PadLeft(3, '0');
                // The first bad item returns at once, and files already written for earlier items
                // stay in place.
                if (!IsUnder(SPath, MPath))
                    return "Geçersiz dosya yolu";
                // Deleting first clears old content, because OpenOrCreate alone would overwrite
                // only the leading bytes.
                File.Delete(MPath);
                using (FileStream fout = new FileStream(MPath, FileMode.OpenOrCreate, FileAccess.Write))
                {
                    StreamWriter write = new StreamWriter(fout);
                    // A non-empty message gives a 4000… line followed by the text; an empty one
                    // gives a bare 3000… line.
                    if (errorMessage != "")
                        write.WriteLine("400000000000000 " + errorMessage);
                    else
                        write.WriteLine("300000000000000");
                    write.Flush();
                    write.Close(); fout.Close();
                }
            }
            return "";
        }

        private static bool IsFolderName(string name)
        {
            // A null or empty name means the root folder itself. Otherwise the name must be a
            // single segment: "01" passes, but "a\b" fails because GetFileName gives "b", and ".."
            // fails.
            return string.IsNullOrEmpty(name) ||
                (name == Path.GetFileName(name) && name != "." && name != "..");
        }

        private static bool IsUnder(string folder, string path)
        {
            string root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }
    }
}
