/*
 * Manages the profile list and single profiles, mostly by calling the app RPC client, while a few
 * methods read or write .conf files directly in the local profile folder. Load fetches names from
 * the service, sorts them, caches them in Profiles and raises ProfileListChangedEvent.
 * ProfileExists and ExportProfilesToZip read only that cache, so they reflect the service as of
 * the last Load. Profile objects are built by parsing text that comes either from the service or
 * from a file, and service failures arrive as exceptions thrown by the RPC client.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using WireSock.Core;
using WireSock.Core.Native;

namespace SollaTia.ZaltaVan
{
    public class WireSockProfileManagerRpc
    {
        /// <summary>
        /// Folder that GetProfilePath joins names onto; only the local-file methods use it, and the
        /// RPC calls never touch it.
        /// </summary>
        private readonly string _profileDirectory;
        private readonly WireSockRpcAppClient _wireSockRpcAppClient;

        /// <summary>
        /// Sorted names cached by the last Load; it starts empty, so ProfileExists returns false
        /// until Load has run.
        /// </summary>
        public List<string> Profiles { get; private set; } = new List<string>();
        public event ProfileListChangedEvent ProfileListChangedEvent;


        public WireSockProfileManagerRpc(WireSockRpcAppClient rpcAppClient)
        {
            _profileDirectory = ApplicationEx.AppProfilesFolderPath;
            _wireSockRpcAppClient = rpcAppClient;
        }


        /// <summary>
        /// The cache is replaced before the event is raised, so handlers that read Profiles see the
        /// new names; if the RPC throws, the old cache stays and no event fires.
        /// </summary>
        public List<string> Load()
        {
            List<string> profiles = _wireSockRpcAppClient.GetProfileList();
            profiles.Sort();
            Profiles = profiles;
            OnProfileListChangedEvent();
            return Profiles;
        }


        protected virtual void OnProfileListChangedEvent()
        {
            ProfileListChangedEvent?.Invoke();
        }


        /// <summary>
        /// Example: "home" becomes "home.conf" inside the profile folder.
        /// </summary>
        public string GetProfilePath(string profileName)
        {
            return Path.Combine(_profileDirectory, profileName + ".conf");
        }


        /// <summary>
        /// The client throws on any nonzero status and otherwise returns that status, so this
        /// returns true whenever it returns; failures arrive as exceptions.
        /// </summary>
        public bool RemoveProfile(string strProfileName)
        {
            return _wireSockRpcAppClient.RemoveProfile(strProfileName) == 0;
        }


        /// <summary>
        /// The name comes from the file name, so a path ending in work.conf imports as "work"; the
        /// file is read locally and its text is sent to the service.
        /// </summary>
        public void ImportProfileFromFile(string strFullPathToProfile)
        {
            String profileName = Path.GetFileNameWithoutExtension(strFullPathToProfile);
            String profileBody = WireSockProfile.LoadToString(strFullPathToProfile);
            _wireSockRpcAppClient.ImportProfile(profileName, profileBody);
        }


        /// <summary>
        /// Unlike ImportProfileFromFile, this makes no RPC: it parses the text and writes
        /// &lt;name&gt;.conf into the local profile folder, and Profiles stays unchanged until the
        /// next Load.
        /// </summary>
        public void ImportProfileFromString(string profileName, string profileBody)
        {
            WireSockProfile w = new WireSockProfile()
            {
                ProfileName = profileName
            };
            w.LoadFromString(profileBody);
            w.SaveToFile(GetProfilePath(profileName));
        }


        public void ExportProfileToFile(string fileName, string profileBody)
        {
            WireSockProfile w = new WireSockProfile();
            w.LoadFromString(profileBody);
            w.SaveToFile(fileName);
        }


        /// <summary>
        /// Creates the zip, overwriting any existing file, and adds one &lt;name&gt;.conf entry per
        /// cached name, filled with the service's export body; call Load first to include profiles
        /// added elsewhere. An empty body throws FileNotFoundException and stops the export.
        /// </summary>
        public void ExportProfilesToZip(string strZipFile)
        {
            using (FileStream zipToOpen = new FileStream(strZipFile, FileMode.Create))
            {
                using (ZipArchive archive = new ZipArchive(zipToOpen, ZipArchiveMode.Update))
                {
                    if (Profiles != null)
                    {
                        foreach (var profileName in Profiles)
                        {
                            ZipArchiveEntry entry = archive.CreateEntry(profileName + ".conf");
                            using StreamWriter writer = new StreamWriter(entry.Open());
                            var profileBody = _wireSockRpcAppClient.ExportProfile(profileName);
                            if (string.IsNullOrEmpty(profileBody))
                            {
                                throw new FileNotFoundException("Profile '" + profileName + "' not found.");
                            }
                            writer.Write(profileBody);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Only the cached list is checked, ignoring case under the invariant culture, so "Office"
        /// matches a cached "office"; null or empty names are never found.
        /// </summary>
        public bool ProfileExists(string strProfileName)
        {
            if (String.IsNullOrEmpty(strProfileName))
            {
                return false;
            }
            if (Profiles == null || Profiles.Count == 0)
            {
                return false;
            }
            return Profiles.Any(p => p.Equals(strProfileName, StringComparison.InvariantCultureIgnoreCase));
        }

        public bool DuplicateProfile(string strProfileName)
        {
            return _wireSockRpcAppClient.DuplicateProfile(strProfileName) == 0;
        }

        public void RenameProfile(string strProfileName, string newProfileName)
        {
            _wireSockRpcAppClient.RenameProfile(strProfileName, newProfileName);
        }


        /// <summary>
        /// GetProfile already throws on a nonzero status; this also throws FileNotFoundException
        /// for a successful reply with an empty body, then parses the text.
        /// </summary>
        public WireSockProfile LoadProfile(String profileName)
        {
            var profileBody = _wireSockRpcAppClient.GetProfile(profileName);
            if (string.IsNullOrEmpty(profileBody))
            {
                throw new FileNotFoundException("Profile '" + profileName + "' not found.");
            }
            return LoadProfileFromString(profileName, profileBody);
        }

        /// <summary>
        /// Returns the raw body with no empty check, unlike LoadProfile.
        /// </summary>
        public String LoadProfileAsString(String profileName)
        {
            return _wireSockRpcAppClient.GetProfile(profileName);
        }

        /// <summary>
        /// The file is read locally; profileName only labels the result and need not match the file
        /// name.
        /// </summary>
        public WireSockProfile LoadProfileFromFile(string profileName, String fileName)
        {
            WireSockProfile wr = new WireSockProfile()
            {
                ProfileName = profileName
            };
            wr.LoadFromFile(fileName);
            return wr;
        }

        public String LoadProfileToString(String profileName)
        {
            return _wireSockRpcAppClient.GetProfile(profileName);
        }

        public WireSockProfile LoadProfileFromString(string profileName, String profileBody)
        {
            WireSockProfile wr = new WireSockProfile()
            {
                ProfileName = profileName
            };
            wr.LoadFromString(profileBody);
            return wr;
        }

        public void SaveProfileToFile(WireSockProfile wr, String fileName)
        {
            wr.SaveToFile(fileName);
        }

        /// <summary>
        /// Writes to the local .conf path built from wr.ProfileName; SaveProfile stores the profile
        /// through the service instead.
        /// </summary>
        public void SaveProfileToFile(WireSockProfile wr)
        {
            wr.SaveToFile(GetProfilePath(wr.ProfileName));
        }

        public String ExportProfileToString(string profileName)
        {
            return _wireSockRpcAppClient.ExportProfile(profileName);
        }

        /// <summary>
        /// Sends ProfileText to the service under ProfileName; empty text throws
        /// InvalidDataException before any call is made.
        /// </summary>
        public void SaveProfile(WireSockProfile wr)
        {
            var profileBody = wr.ProfileText;
            if (string.IsNullOrEmpty(profileBody))
            {
                throw new InvalidDataException("Profile body is empty");
            }
            _wireSockRpcAppClient.SetProfile(wr.ProfileName, profileBody);
        }
    }
}
