/*
 * The files behind an account move. A move file (.lkm) is a zip holding account.json (GenesisAccount,
 * HostAccount, GenerateHash, GuestAccounts), the player's data from the UserData folder in the
 * BRISATRO folder under UserData/, and the node's holdchain, ledger and wrs folders from its
 * database folder test_db in the working directory under holdchain/, ledger/ and wrs/. An import
 * reads a copy of it (move_load.tmp in the working directory), unpacks that beside it (move_load)
 * and moves the parts into place. Before an import the UserData folder is packed into a backup zip
 * in the BRISATRO folder, which revert unpacks again. Int results are 0 on success.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text.Json.Nodes;

namespace GalnoZo
{
    public class BrisatroUserAccountDataUtil
    {
        const string NODE_DB_PATH = "test_db";
        const string HOLD_CHAIN_DIR = "holdchain";
        const string LEDGER_DIR = "ledger";
        const string WRS_DIR = "wrs";
        const string USER_DATA_DIR = "UserData";
        const string HEADER_ENTRY = "account.json";
        const string LOAD_TEMP_FILE = "move_load.tmp";

        static string userDataPath(string path)
        {
            return Path.Combine(path, USER_DATA_DIR);
        }

        public static int CreateMoveFile(string filename, string genesisAccount, string hostAccount, string generateHash, List<string> guestAccounts, string path)
        {
            JsonArray guests = new JsonArray();
            foreach (string account in guestAccounts)
                guests.Add(account);
            JsonObject header = new JsonObject
            {
                ["GenesisAccount"] = genesisAccount,
                ["HostAccount"] = hostAccount,
                ["GenerateHash"] = generateHash,
                ["GuestAccounts"] = guests
            };
            ZipArchive zip;
            try
            {
                zip = ZipFile.Open(filename, ZipArchiveMode.Create);
            }
            catch (Exception)
            {
                return -1;
            }
            try
            {
                using (zip)
                {
                    using (StreamWriter writer = new StreamWriter(zip.CreateEntry(HEADER_ENTRY).Open()))
                        writer.Write(header.ToJsonString());
                    addDirectory(zip, userDataPath(path), USER_DATA_DIR);
                    addDirectory(zip, Path.Combine(NODE_DB_PATH, HOLD_CHAIN_DIR), HOLD_CHAIN_DIR);
                    addDirectory(zip, Path.Combine(NODE_DB_PATH, LEDGER_DIR), LEDGER_DIR);
                    addDirectory(zip, Path.Combine(NODE_DB_PATH, WRS_DIR), WRS_DIR);
                }
                return 0;
            }
            catch (Exception)
            {
                // A half-written move file is not left behind.
                File.Delete(filename);
                return -1;
            }
        }

        /// <summary>
        /// A folder that does not exist adds nothing.
        /// </summary>
        static void addDirectory(ZipArchive zip, string directory, string entryDirectory)
        {
            if (!Directory.Exists(directory))
                return;
            foreach (string file in Directory.GetFiles(directory, "*", SearchOption.AllDirectories))
                zip.CreateEntryFromFile(file, entryDirectory + "/" + Path.GetRelativePath(directory, file).Replace('\\', '/'));
        }

        /// <summary>
        /// Reads the header of a move file and, only when it is whole, copies the move file to
        /// packedDataPath for ExtracZipData; a file that is not a move file gives -1 and no copy.
        /// </summary>
        public static int Read(out string? generateHash, out string? hostAccount, out List<string>? guestAccounts, out string packedDataPath, string filename)
        {
            generateHash = null;
            hostAccount = null;
            guestAccounts = null;
            packedDataPath = string.Empty;
            try
            {
                using (ZipArchive zip = ZipFile.OpenRead(filename))
                {
                    ZipArchiveEntry? entry = zip.GetEntry(HEADER_ENTRY);
                    if (entry == null)
                        return -1;
                    JsonNode? header;
                    using (Stream stream = entry.Open())
                        header = JsonNode.Parse(stream);
                    if (header == null
                        || !MakeMultiFileJsonParser.getGenerateHash(out generateHash, header)
                        || !MakeMultiFileJsonParser.getHostAccount(out hostAccount, header)
                        || !MakeMultiFileJsonParser.getGeustAccountsts(out guestAccounts, header))
                        return -1;
                }
                packedDataPath = Path.GetFullPath(LOAD_TEMP_FILE);
                File.Copy(filename, packedDataPath, true);
                return 0;
            }
            catch (Exception)
            {
                return -1;
            }
        }

        static void removeDirectory(string directory)
        {
            if (Directory.Exists(directory))
                Directory.Delete(directory, true);
        }

        public static void RemoveHoldChain()
        {
            removeDirectory(Path.Combine(NODE_DB_PATH, HOLD_CHAIN_DIR));
        }

        public static void RemoveLedger()
        {
            removeDirectory(Path.Combine(NODE_DB_PATH, LEDGER_DIR));
        }

        public static void RemoveWrs()
        {
            removeDirectory(Path.Combine(NODE_DB_PATH, WRS_DIR));
        }

        public static void RemoveUserData(string path)
        {
            removeDirectory(userDataPath(path));
        }

        public static void CreateUserDataDirectory(string path)
        {
            Directory.CreateDirectory(userDataPath(path));
        }

        /// <summary>
        /// Packs the UserData folder into {name}.zip in the BRISATRO folder, replacing an older one.
        /// </summary>
        public static int BackupCurrentMultiData(out string backupPath, string name, string path)
        {
            backupPath = Path.Combine(path, name + ".zip");
            try
            {
                if (File.Exists(backupPath))
                    File.Delete(backupPath);
                ZipFile.CreateFromDirectory(userDataPath(path), backupPath);
                return 0;
            }
            catch (Exception)
            {
                return -1;
            }
        }

        public static int RevertBackUpMultiData(string backupPath, string path)
        {
            try
            {
                ZipFile.ExtractToDirectory(backupPath, userDataPath(path), true);
                return 0;
            }
            catch (Exception)
            {
                return -1;
            }
        }

        public static void RemoveBackUpMultiData(string backupPath)
        {
            if (File.Exists(backupPath))
                File.Delete(backupPath);
        }

        /// <summary>
        /// Unpacks into a fresh folder beside the zip, named as the zip without its extension.
        /// </summary>
        public static bool ExtracZipData(out string tempExtractPath, string zipPath)
        {
            tempExtractPath = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(zipPath)), Path.GetFileNameWithoutExtension(zipPath));
            try
            {
                removeDirectory(tempExtractPath);
                ZipFile.ExtractToDirectory(zipPath, tempExtractPath);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static int MoveUnzipMultiData(string path, string tempExtractPath)
        {
            return moveDirectory(Path.Combine(tempExtractPath, USER_DATA_DIR), userDataPath(path));
        }

        public static int MoveUnzipHoldChain(string tempExtractPath)
        {
            if (moveDirectory(Path.Combine(tempExtractPath, HOLD_CHAIN_DIR), Path.Combine(NODE_DB_PATH, HOLD_CHAIN_DIR)) != 0
                || moveDirectory(Path.Combine(tempExtractPath, LEDGER_DIR), Path.Combine(NODE_DB_PATH, LEDGER_DIR)) != 0)
                return -1;
            return moveDirectory(Path.Combine(tempExtractPath, WRS_DIR), Path.Combine(NODE_DB_PATH, WRS_DIR));
        }

        /// <summary>
        /// Replaces destination with source; a part the move file did not carry is nothing to move.
        /// </summary>
        static int moveDirectory(string source, string destination)
        {
            if (!Directory.Exists(source))
                return 0;
            try
            {
                removeDirectory(destination);
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(destination)));
                Directory.Move(source, destination);
                return 0;
            }
            catch (Exception)
            {
                return -1;
            }
        }
    }
}
