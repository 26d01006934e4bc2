/*
 * Copies image files from a SharePoint document library into a network folder through Microsoft
 * Graph and logs failures to a SQL table. The constructor wires the Graph client to
 * GraphTokenProvider with the sp* credential fields. InsertRecord uses _connectionString, which
 * stays empty until CreateConnString is called, so that call must come before any logging.
 * DownloadImages finds the site with GetSiteId and its default drive with GetDriveId, and resolves
 * or creates the target folder with GetFolderByFolderName. It then lists the items under that
 * folder, optionally only those changed since the last sync, and writes each one's content into
 * imagesPath.
 */
using System;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using App.Text;
using Microsoft.Graph;
using Microsoft.Kiota.Abstractions.Authentication;

namespace HASPLibrary
{
    public partial class HASPService
    {
        /// <summary>
        /// Set only by CreateConnString. InsertRecord opens every connection with it.
        /// </summary>
        private string _connectionString = "";

        //Full paths
        public string imagesPath = "\\\\fileserver.example\\тестовая_папка_для_учебки$\\Фотографии\\";

        //SharePoint data

        public string spClientId = "REMOVED_SECRET";
        public string spSecret = "REMOVED_SECRET";
        public string spTenantId = "REMOVED_SECRET";
        /// <summary>
        /// Passed to GetSiteId as search text. DownloadImages does nothing if this or any of the
        /// three credential fields is empty.
        /// </summary>
        public string spSiteName = "GARDANIX-dev";

        public GraphServiceClient graphClient;

        public HASPService()
        {
            // The token provider copies the credential values as they are now, so changing the
            // public fields later does not affect this client.
            graphClient = new GraphServiceClient(new BaseBearerTokenAuthenticationProvider(new GraphTokenProvider(spClientId, spSecret, spTenantId)));
        }

        public void CreateConnString(string server, string db, string login, string encryptedPassw)
        {
            // The connection string is made of four StringVault fragments interleaved with the
            // login, decrypted password, server and database, in that order. A failed decryption
            // leaves the password part empty.
            _connectionString = $"{StringVault.DecodeTextAt1370x110()}{login}{StringVault.DecodeTextAt1072x20()}{Decrypt(encryptedPassw)}{StringVault.DecodeTextAt652x26()}{server}{StringVault.DecodeTextAt144x90()}{db}";
        }

        /// <summary>
        /// Expects hex text of AES ciphertext. AesManaged defaults to CBC mode with PKCS7 padding.
        /// The key and IV strings encode to 32 and 16 UTF-8 bytes, which gives AES-256.
        /// </summary>
        private static string Decrypt(string cipherText)
        {
            // Sample key and IV only: a deployment puts its own here.
            string key = "SAMPLE-KEY-replace-me-32-bytes!!";
            string iv = "SAMPLE-IV-16byte";

            try
            {
                using (var aesAlg = new System.Security.Cryptography.AesManaged())
                {
                    aesAlg.Key = Encoding.UTF8.GetBytes(key);
                    aesAlg.IV = Encoding.UTF8.GetBytes(iv);

                    var decryptor = aesAlg.CreateDecryptor(aesAlg.Key, aesAlg.IV);

                    // Null or empty input makes FromHex return null, and the MemoryStream
                    // constructor then throws, so the catch below returns "".
                    var cipherBytes = FromHex(cipherText);
                    using (var memoryStream = new MemoryStream(cipherBytes))
                    using (var cryptoStream = new System.Security.Cryptography.CryptoStream(memoryStream, decryptor, System.Security.Cryptography.CryptoStreamMode.Read))
                    {
                        using (var plainTextReader = new StreamReader(cryptoStream))
                        {
                            // StreamReader decodes the plaintext as UTF-8 unless a byte order mark
                            // says otherwise.
                            return plainTextReader.ReadToEnd();
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Any failure, such as bad hex, a wrong key or bad padding, yields an empty string
                // instead of an exception.
                return "";
            }
        }

        /// <summary>
        /// Each pair of hex digits becomes one byte, so "0aFF" gives {0x0A, 0xFF}. With an odd
        /// length, the last character is dropped because Length / 2 rounds down.
        /// </summary>
        public static byte[] FromHex(string hexEncoded)
        {
            if (string.IsNullOrEmpty(hexEncoded))
                return null;

            try
            {
                var byteCount = hexEncoded.Length / 2;
                var bytes = new byte[byteCount];
                for (var i = 0; i < byteCount; i++)
                    bytes[i] = Convert.ToByte(hexEncoded.Substring(i * 2, 2), 16);
                return bytes;
            }
            catch (Exception ex)
            {
                // A pair that is not hex makes Convert.ToByte throw. That error is rethrown as a
                // FormatException that carries the input text.
                throw new FormatException(
                    "The binary key cannot be parsed. See the inner exception for more information." + Environment.NewLine + hexEncoded + Environment.NewLine, ex);
            }
        }

        /// <summary>
        /// listId is not used. The result is the id of the site's default drive, or "" if Graph
        /// returns no drive.
        /// </summary>
        public async Task<string> GetDriveId(string siteId, string listId)
        {
            var drive = await graphClient.Sites[siteId].Drive
                            .GetAsync();

            string driveId = string.Empty;
            if (drive != null)
            {
                driveId = drive.Id;
            }
            return driveId;
        }

        public async Task<string> GetSiteId(string spSiteName)
        {
            // Search sites
            var paginatedSites = await graphClient.Sites.GetAsync((requestConfiguration) =>
            {
                // A null name becomes an empty search string.
                requestConfiguration.QueryParameters.Search = spSiteName ?? "";
            });

            string siteId = string.Empty;
            if (paginatedSites != null)
            {
                // Only the first search match is used, so the site name should be specific enough
                // to rank the wanted site first. No match leaves the empty string.
                siteId = paginatedSites.Value.FirstOrDefault()?.Id ?? string.Empty;
            }
            return siteId;
        }

        /// <summary>
        /// Walks a backslash-separated path. For "A\B", it first looks up "A" by name among the
        /// drive's items and creates it through Items if there is no match. It then filters for "B"
        /// together with A's id, creating B as a child of A if needed. Segments are trimmed. The
        /// last folder found or created is returned.
        /// </summary>
        public async Task<Microsoft.Graph.Models.DriveItem> GetFolderByFolderName(string driveId, string folderName)
        {
            string[] folders = folderName.Split(new char[] { '\\' });
            Microsoft.Graph.Models.DriveItem folder = null;

            for (int i = 0; i < folders.Length; i++)
            {
                Microsoft.Graph.Models.DriveItemCollectionResponse items;
                if (folder == null)
                {
                    items = await graphClient.Drives[driveId].Items
                        .GetAsync((requestConfiguration) =>
                        {
                            requestConfiguration.QueryParameters.Filter = $"name eq '{folders[i].Trim()}'";
                        });
                }
                else
                {
                    items = await graphClient.Drives[driveId].Items
                        .GetAsync((requestConfiguration) =>
                        {
                            requestConfiguration.QueryParameters.Filter = $"name eq '{folders[i].Trim()}{StringVault.DecodeTextAt774x58()}{folder.Id}'";
                        });
                }

                // No match means the segment is created. With several matches, the first one is
                // used.
                if (items.Value.Count == 0)
                {
                    var myDriveItem = new Microsoft.Graph.Models.DriveItem
                    {
                        Name = folders[i].Trim(),
                        Folder = new Microsoft.Graph.Models.Folder()
                    };

                    // add new drive item
                    if (folder == null)
                    {
                        folder = await graphClient.Drives[driveId].Items
                            .PostAsync(myDriveItem);
                    }
                    else
                    {
                        folder = await graphClient.Drives[driveId].Items[folder.Id].Children
                            .PostAsync(myDriveItem);
                    }
                }
                else
                {
                    folder = items.Value.First();
                }
            }

            return folder;
        }

        /// <summary>
        /// The method returns to its caller at the first await. Errors are recorded through
        /// InsertRecord instead of being thrown.
        /// </summary>
        public async void DownloadImages(DateTime? lastSyncd)
        {
            try
            {
                if (spClientId != "" && spSecret != "" && spTenantId != "" && spSiteName != "")
                {
                    var siteId = await GetSiteId(spSiteName);
                    if (siteId != "")
                    {
                        string myFilter = "";
                        if (lastSyncd != null)
                        {
                            // The sync time is turned into unquoted UTC text of the form
                            // yyyy-MM-ddTHH:mm:ssZ and appended, so only items modified after it
                            // are listed. A null sync time leaves only the folder clause.
                            myFilter = " and lastModifiedDateTime gt " + SetNullToDBNull(lastSyncd, true, true, false);
                        }

                        var driveId = await GetDriveId(siteId, "");
                        // The folder with this fixed name is found or created at the drive's top
                        // level.
                        var folder = await GetFolderByFolderName(driveId, "Фотографии");

                        var images = await graphClient.Drives[driveId].Items
                            .GetAsync((requestConfiguration) =>
                            {
                                // The filter is a StringVault prefix, then the folder id, then a
                                // closing quote, then the optional date clause.
                                requestConfiguration.QueryParameters.Filter = StringVault.DecodeTextAt786x46() + folder.Id + "'" + myFilter;
                            });

                        var savePath = imagesPath;
                        // A trailing separator makes the StartsWith check below match a directory
                        // prefix rather than a sibling folder whose name starts the same way.
                        if (savePath[savePath.Length - 1] != Path.DirectorySeparatorChar)
                        {
                            savePath = savePath + Path.DirectorySeparatorChar;
                        }
                        var fullSavePath = Path.GetFullPath(savePath);

                        for (int i = 0; i < images.Value.Count; i++)
                        {
                            try
                            {
                                // A name containing ".." segments or a rooted path resolves
                                // outside fullSavePath. The check then throws, the catch logs it,
                                // and the loop moves on.
                                var filePath = Path.GetFullPath(fullSavePath + images.Value[i].Name);
                                if (!filePath.StartsWith(fullSavePath, StringComparison.OrdinalIgnoreCase))
                                {
                                    throw new UnauthorizedAccessException(
                                        "The file name '" + images.Value[i].Name + "' resolves outside the images folder.");
                                }

                                // File.Create overwrites an existing file with the same name.
                                using (var downloadStream = await graphClient.Drives[driveId].Items[images.Value[i].Id].Content
                                     .GetAsync())
                                using (var fileStream = File.Create(filePath))
                                {
                                    downloadStream.CopyTo(fileStream);
                                }
                            }
                            catch (Exception ex)
                            {
                                // A failure on one item is logged, and the remaining items are
                                // still processed.
                                InsertRecord(ex.Message);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures in the site lookup, drive lookup, folder lookup or listing end the
                // whole run.
                InsertRecord(ex.Message);
            }
        }

        /// <summary>
        /// Null gives DBNull.Value. A date gives its ISO-8601 UTC text, with or without its time,
        /// in single quotes when asked.
        /// </summary>
        private static object SetNullToDBNull(object value, bool isDate, bool withTime, bool quoted)
        {
            if (value == null)
                return DBNull.Value;

            // When isDate is set, value must box a DateTime or the cast throws. ToUniversalTime
            // treats a time whose Kind is Unspecified as local. Other values use ToString.
            string text = isDate ? ((DateTime)value).ToUniversalTime().ToString(withTime ? "yyyy-MM-dd'T'HH:mm:ss'Z'" : "yyyy-MM-dd", CultureInfo.InvariantCulture) : value.ToString();
            return quoted ? "'" + text + "'" : text;
        }

        /// <summary>
        /// Writes one row with the current time as UTC text in FullName, the message in MyCell, and
        /// nulls in the other two columns. Any exception, including one caused by an empty
        /// connection string, is caught and dropped.
        /// </summary>
        private void InsertRecord(string message)
        {
            try
            {
                using (SqlConnection conn = new SqlConnection(_connectionString))
                {
                    conn.Open();
                    if (conn.State == System.Data.ConnectionState.Open)
                    {
                        using (SqlCommand comm =
                            new SqlCommand(
                                "INSERT INTO [S查询] ([FullName]" +
                                ",[AccountDataLtdId],[MyCell],[CEcontractid]) " +
                                "VALUES (@FullName, @AccountDataLtdId, @MyCell, @CEcontractid)\n",
                                conn))
                        {
                            // The time is stored as unquoted text, because quoted is false.
                            comm.Parameters.Add("@FullName", System.Data.SqlDbType.NVarChar).Value = SetNullToDBNull(
                                DateTime.Now, true, true, false);
                            comm.Parameters.Add("@MyCell", System.Data.SqlDbType.NVarChar).Value = message;
                            comm.Parameters.AddWithValue("@AccountDataLtdId", DBNull.Value);
                            comm.Parameters.AddWithValue("@CEcontractid", DBNull.Value);

                            comm.ExecuteNonQuery();
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
