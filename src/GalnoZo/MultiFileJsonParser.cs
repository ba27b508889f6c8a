/*
 * Reads the JSON the game hands over for an account move. Export gives GenerateHash, HostAccount
 * (strings) and GuestAccounts (an array of strings); import gives FilePath (a string, the .lkm to
 * load) and LoadFlags (a number: bit 1 user data, bit 2 hold chain). Each getter returns false when
 * its field is missing or of the wrong kind.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace GalnoZo
{
    public class MakeMultiFileJsonParser
    {
        public static bool getGenerateHash(out string? generateHash, JsonNode rootNode)
        {
            return getString(out generateHash, rootNode, "GenerateHash");
        }

        public static bool getHostAccount(out string? hostAccount, JsonNode rootNode)
        {
            return getString(out hostAccount, rootNode, "HostAccount");
        }

        /// <summary>
        /// One element that is not a string fails the whole list.
        /// </summary>
        public static bool getGeustAccountsts(out List<string>? guestAccounts, JsonNode rootNode)
        {
            guestAccounts = null;
            if (rootNode is not JsonObject root || root["GuestAccounts"] is not JsonArray array)
                return false;

            List<string> accounts = new List<string>(array.Count);
            foreach (JsonNode? item in array)
            {
                if (item is not JsonValue value || !value.TryGetValue(out string? account))
                    return false;
                accounts.Add(account);
            }
            guestAccounts = accounts;
            return true;
        }

        internal static bool getString(out string? value, JsonNode rootNode, string name)
        {
            value = null;
            return rootNode is JsonObject root && root[name] is JsonValue node && node.TryGetValue(out value);
        }
    }

    public class LoadMultiFileJsonParser
    {
        public static bool getFilePath(out string? filePath, JsonNode rootNode)
        {
            return MakeMultiFileJsonParser.getString(out filePath, rootNode, "FilePath");
        }

        public static bool getLoadFlags(out int flags, JsonNode rootNode)
        {
            flags = 0;
            return rootNode is JsonObject root && root["LoadFlags"] is JsonValue node && node.TryGetValue(out flags);
        }
    }
}
