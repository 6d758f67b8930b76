/*
 * Serves the contents of several list files, and a domain credential check, over HTTP under the
 * route prefix api/{apiKey}. Every action first passes the key segment through KeyMatches, which
 * compares it with the directoryKey setting that Startup.Configuration loads; a mismatch yields
 * the literal reply "Hatali Parametre". The five list actions read a text file from the ObvelorSSO
 * folder under the process temp path. They return it only when its SHA-256 hex equals a value
 * stored under the registry key SOFTWARE\ObvelorSSO. The update action returns a list only when
 * its companion flag file holds "1", and the control action validates domain credentials through
 * PrincipalContext.
 */
using System;
using System.DirectoryServices.AccountManagement;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using Microsoft.Win32;
using System.Security.Cryptography;

namespace SyvoRio.API
{
    /// <summary>
    /// Every route in this class starts with api/{apiKey}, so the key arrives as a path segment and
    /// binds to each action's apiKey parameter.
    /// </summary>
    [RoutePrefix("api/{apiKey}")]
    public class ADUsersController : ApiController
    {

        /// <summary>
        /// Turns bytes into lowercase hex, two digits per byte, so a 32-byte SHA-256 digest gives
        /// 64 characters; for example {0x0A, 0xFF} becomes "0aff". The list actions upper-case the
        /// result before comparing, so their registry hashes must be stored as uppercase hex.
        /// </summary>
        public static string BytesToString(byte[] bytes)
        {
            string result = "";
            foreach (byte b in bytes) result += b.ToString("x2");
            return result;
        }

        /// <summary>
        /// Returns true only when apiKey has the same UTF-8 bytes as the directoryKey setting. An
        /// empty or unset setting, or a null key, rejects every request, so the API answers nothing
        /// but "Hatali Parametre" until Startup has stored a key.
        /// </summary>
        private static bool KeyMatches(string apiKey)
        {
            string key = Properties.Settings.Default.directoryKey;
            if (string.IsNullOrEmpty(key) || apiKey == null)
            {
                return false;
            }
            byte[] given = System.Text.Encoding.UTF8.GetBytes(apiKey);
            byte[] expected = System.Text.Encoding.UTF8.GetBytes(key);
            // Any length difference leaves nonzero bits here, so the result is false even if every
            // byte compared below matches: with the key "abc", the input "abcabc" gives 6 ^ 3 = 5.
            int diff = given.Length ^ expected.Length;
            // The loop has no early exit, so its running time depends on the input length and not
            // on where the first differing byte lies. The modulo keeps the index inside expected
            // when the input is longer, a case the length check has already made fail.
            for (int i = 0; i < given.Length; i++)
            {
                diff |= given[i] ^ expected[i % expected.Length];
            }
            return diff == 0;
        }

        /// <summary>
        /// Returns the list file output.txt, checked against the registry value uhash. The other
        /// list actions repeat these same steps with their own value name and file.
        /// </summary>
        [Route("activeusers")]
        public string GetActiveUsers(string apiKey)
        {
            if (KeyMatches(apiKey))
            {
                string returnUsersList;
                string fileHash = "";
                // The 64-bit registry view is opened explicitly, so the same SOFTWARE\ObvelorSSO
                // key is read whether the process runs as 32-bit or 64-bit. These registry calls
                // sit outside the try, so their exceptions are not turned into the "Hata" reply.
                RegistryKey adminkey2 = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64);
                adminkey2 = adminkey2.OpenSubKey("SOFTWARE\\ObvelorSSO", true);
                // GetValue yields null when the value is missing, and the as cast yields null for
                // a non-string value; either way the comparison below fails and the reply is
                // "Hatali Dosya".
                string savedHash = adminkey2.GetValue("uhash") as string;
                adminkey2.Close();


                try
                {
                    string strPath;
                    // GetTempPath ends with a backslash and every backslash becomes a forward
                    // slash, so a temp path of C:\Windows\Temp\ yields
                    // C:/Windows/Temp/ObvelorSSO/output.txt. The temp path depends on the service
                    // account; it is the same folder APIServiceTest.OnStart creates.
                    strPath = Path.GetTempPath();
                    strPath = strPath.Replace("\\", "/");

                    string filepath = strPath + "ObvelorSSO/output.txt";


                    // The whole file is hashed first and then opened a second time to be read. A
                    // missing or locked file throws here, and the catch answers "Hata".
                    using (var sha256 = SHA256.Create())
                    {
                        using (var stream = File.OpenRead(filepath))
                        {
                            fileHash = BytesToString(sha256.ComputeHash(stream));
                        }
                    }

                    // ToUpper turns the lowercase digest into uppercase hex, so the match is an
                    // exact, case-sensitive string equality with the stored value.
                    if (fileHash.ToUpper() == savedHash)
                    {
                        FileStream fs1 = new FileStream(filepath, FileMode.Open);
                        // The text is decoded as ISO-8859-9 with byte order mark detection turned
                        // off, so any leading bytes are decoded as ordinary characters too.
                        StreamReader sr1 = new StreamReader(fs1, System.Text.Encoding.GetEncoding("iso-8859-9"), false);
                        returnUsersList = sr1.ReadToEnd();
                        fs1.Close();
                    }
                    else
                    {
                        // A digest mismatch, including a missing registry value, is reported as
                        // this literal string in a normal 200 response rather than as an HTTP
                        // error status.
                        returnUsersList = "Hatali Dosya";
                    }

                    return returnUsersList;
                }
                catch
                {
                    // The bare catch turns any failure inside the try, such as a missing file,
                    // into this literal string.
                    return "Hata";
                }
            }
            else
            {
                return "Hatali Parametre";
            }

        }


        /// <summary>
        /// Same steps as GetActiveUsers, with the registry value auhash and the file allusers.txt.
        /// </summary>
        [Route("allusers")]
        public string GetAllUsers(string apiKey)
        {
            if (KeyMatches(apiKey))
            {
                string returnUsersList;
                string fileHash = "";
                RegistryKey adminkey2 = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64);
                adminkey2 = adminkey2.OpenSubKey("SOFTWARE\\ObvelorSSO", true);
                string savedHash = adminkey2.GetValue("auhash") as string;
                adminkey2.Close();

                try
                {
                    string strPath;
                    strPath = Path.GetTempPath();
                    strPath = strPath.Replace("\\", "/");

                    string filepath = strPath + "ObvelorSSO/allusers.txt";

                    using (var sha256 = SHA256.Create())
                    {
                        using (var stream = File.OpenRead(filepath))
                        {
                            fileHash = BytesToString(sha256.ComputeHash(stream));
                        }
                    }

                    if (fileHash.ToUpper() == savedHash)
                    {
                        FileStream fs1 = new FileStream(filepath, FileMode.Open);
                        StreamReader sr1 = new StreamReader(fs1, System.Text.Encoding.GetEncoding("iso-8859-9"), false);
                        returnUsersList = sr1.ReadToEnd();
                        fs1.Close();
                    }
                    else
                    {
                        returnUsersList = "Hatali Dosya";
                    }

                    return returnUsersList;
                }
                catch
                {
                    return "Hata";
                }
            }
            else
            {
                return "Hatali Parametre";
            }

        }


        /// <summary>
        /// Same steps as GetActiveUsers, with the registry value aghash and the file allgroups.txt.
        /// </summary>
        [Route("allgroups")]
        public string GetAllGroups(string apiKey)
        {
            if (KeyMatches(apiKey))
            {
                string returnUsersList;
                string fileHash = "";
                RegistryKey adminkey2 = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64);
                adminkey2 = adminkey2.OpenSubKey("SOFTWARE\\ObvelorSSO", true);
                string savedHash = adminkey2.GetValue("aghash") as string;
                adminkey2.Close();

                try
                {
                    string strPath;
                    strPath = Path.GetTempPath();
                    strPath = strPath.Replace("\\", "/");

                    string filepath = strPath + "ObvelorSSO/allgroups.txt";

                    using (var sha256 = SHA256.Create())
                    {
                        using (var stream = File.OpenRead(filepath))
                        {
                            fileHash = BytesToString(sha256.ComputeHash(stream));
                        }
                    }

                    if (fileHash.ToUpper() == savedHash)
                    {
                        FileStream fs1 = new FileStream(filepath, FileMode.Open);
                        StreamReader sr1 = new StreamReader(fs1, System.Text.Encoding.GetEncoding("iso-8859-9"), false);
                        returnUsersList = sr1.ReadToEnd();
                        fs1.Close();
                    }
                    else
                    {
                        returnUsersList = "Hatali Dosya";
                    }

                    return returnUsersList;
                }
                catch
                {
                    return "Hata";
                }
            }
            else
            {
                return "Hatali Parametre";
            }
        }


        /// <summary>
        /// Same steps as GetActiveUsers, with the registry value ghash and the file
        /// output_groups.txt.
        /// </summary>
        [Route("groups")]
        public string GetGroups(string apiKey)
        {
            if (KeyMatches(apiKey))
            {
                string returnUsersList;
                string fileHash = "";
                RegistryKey adminkey2 = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64);
                adminkey2 = adminkey2.OpenSubKey("SOFTWARE\\ObvelorSSO", true);
                string savedHash = adminkey2.GetValue("ghash") as string;
                adminkey2.Close();


                try
                {
                    string strPath;
                    strPath = Path.GetTempPath();
                    strPath = strPath.Replace("\\", "/");

                    string filepath = strPath + "ObvelorSSO/output_groups.txt";

                    using (var sha256 = SHA256.Create())
                    {
                        using (var stream = File.OpenRead(filepath))
                        {
                            fileHash = BytesToString(sha256.ComputeHash(stream));
                        }
                    }

                    if (fileHash.ToUpper() == savedHash)
                    {

                        FileStream fs1 = new FileStream(filepath, FileMode.Open);
                        StreamReader sr1 = new StreamReader(fs1, System.Text.Encoding.GetEncoding("iso-8859-9"), false);
                        returnUsersList = sr1.ReadToEnd();
                        fs1.Close();
                    }
                    else
                    {
                        returnUsersList = "Hatali Dosya";
                    }

                    return returnUsersList;
                }
                catch
                {
                    return "Hata";
                }
            }
            else
            {
                return "Hatali Parametre";
            }

        }


        /// <summary>
        /// Same steps as GetActiveUsers, with the registry value gmhash and the file
        /// group_members.txt, except for the reply on a digest mismatch.
        /// </summary>
        [Route("groupmembers")]
        public string GetGroupMembers(string apiKey)
        {
            if (KeyMatches(apiKey))
            {
                string returnUsersList;
                string fileHash = "";
                RegistryKey adminkey2 = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64);
                adminkey2 = adminkey2.OpenSubKey("SOFTWARE\\ObvelorSSO", true);
                string savedHash = adminkey2.GetValue("gmhash") as string;
                adminkey2.Close();

                try
                {
                    string strPath;
                    strPath = Path.GetTempPath();
                    strPath = strPath.Replace("\\", "/");

                    string filepath = strPath + "ObvelorSSO/group_members.txt";

                    using (var sha256 = SHA256.Create())
                    {
                        using (var stream = File.OpenRead(filepath))
                        {
                            fileHash = BytesToString(sha256.ComputeHash(stream));
                        }
                    }

                    if (fileHash.ToUpper() == savedHash)
                    {
                        FileStream fs1 = new FileStream(filepath, FileMode.Open);
                        StreamReader sr1 = new StreamReader(fs1, System.Text.Encoding.GetEncoding("iso-8859-9"), false);
                        returnUsersList = sr1.ReadToEnd();
                        fs1.Close();
                    }
                    else
                    {
                        // Here a digest mismatch returns "Hata", the same reply as an exception,
                        // so callers of this action cannot tell the two cases apart.
                        returnUsersList = "Hata";
                    }

                    return returnUsersList;
                }
                catch
                {
                    return "Hata";
                }
            }
            else
            {
                return "Hatali Parametre";
            }

        }


        /// <summary>
        /// Takes the list name as a second path segment, for example api/{apiKey}/update/allusers.
        /// Each known name reads a flag file ending in _up.txt; when its trimmed text is exactly
        /// "1" the full list file is returned, otherwise "NOCHANGE". Unlike the plain list actions,
        /// this path reads the list file directly, with no registry hash comparison.
        /// </summary>
        [Route("update/{list}")]
        public string GetUpdate(string apiKey, string list)
        {
            if (KeyMatches(apiKey))
            {

                string returnUsersList;

                // Names map to files as follows: allusers to allusers_up.txt and allusers.txt,
                // allgroups to allgroups_up.txt and allgroups.txt, groupmembers to
                // group_members_up.txt and group_members.txt, activeusers to output_up.txt and
                // output.txt, groups to output_groups_up.txt and output_groups.txt. Matching is
                // exact and case-sensitive.
                if (list == "allusers")
                {
                    try
                    {
                        string strPath;
                        strPath = Path.GetTempPath();
                        strPath = strPath.Replace("\\", "/");

                        string filepath = strPath + "ObvelorSSO/allusers_up.txt";


                        // The flag file is only read here, never changed, so it stays set until
                        // something else rewrites it.
                        FileStream fs1 = new FileStream(filepath, FileMode.Open);
                        StreamReader sr1 = new StreamReader(fs1, System.Text.Encoding.GetEncoding("iso-8859-9"), false);
                        returnUsersList = sr1.ReadToEnd();
                        fs1.Close();
                        // Trim drops surrounding whitespace and line breaks, so a flag file
                        // holding "1" followed by a newline still counts as set, while "01" or
                        // "true" does not.
                        returnUsersList = returnUsersList.Trim();

                        if (returnUsersList == "1")
                        {
                            string filepath1 = strPath + "ObvelorSSO/allusers.txt";
                            FileStream fs11 = new FileStream(filepath1, FileMode.Open);
                            StreamReader sr11 = new StreamReader(fs11, System.Text.Encoding.GetEncoding("iso-8859-9"), false);
                            returnUsersList = sr11.ReadToEnd();
                            fs11.Close();
                        }
                        else
                        {
                            // Any other flag text, including an empty file, gives this marker
                            // instead of the list.
                            returnUsersList = "NOCHANGE";
                        }

                        return returnUsersList;
                    }
                    catch
                    {
                        // Failures in this action answer with lowercase "hata", unlike the "Hata"
                        // of the plain list actions, so a caller matching the reply exactly must
                        // handle both spellings.
                        return "hata";
                    }
                }
                else if (list == "allgroups")
                {
                    try
                    {
                        string strPath;
                        strPath = Path.GetTempPath();
                        strPath = strPath.Replace("\\", "/");

                        // Same flag-then-list steps as the allusers branch, for the allgroups
                        // files.
                        string filepath = strPath + "ObvelorSSO/allgroups_up.txt";


                        FileStream fs1 = new FileStream(filepath, FileMode.Open);
                        StreamReader sr1 = new StreamReader(fs1, System.Text.Encoding.GetEncoding("iso-8859-9"), false);
                        returnUsersList = sr1.ReadToEnd();
                        fs1.Close();
                        returnUsersList = returnUsersList.Trim();

                        if (returnUsersList == "1")
                        {
                            string filepath1 = strPath + "ObvelorSSO/allgroups.txt";
                            FileStream fs11 = new FileStream(filepath1, FileMode.Open);
                            StreamReader sr11 = new StreamReader(fs11, System.Text.Encoding.GetEncoding("iso-8859-9"), false);
                            returnUsersList = sr11.ReadToEnd();
                            fs11.Close();
                        }
                        else
                        {
                            returnUsersList = "NOCHANGE";
                        }

                        return returnUsersList;
                    }
                    catch
                    {
                        return "hata";
                    }
                }
                else if (list == "groupmembers")
                {
                    try
                    {
                        string strPath;
                        strPath = Path.GetTempPath();
                        strPath = strPath.Replace("\\", "/");

                        string filepath = strPath + "ObvelorSSO/group_members_up.txt";


                        FileStream fs1 = new FileStream(filepath, FileMode.Open);
                        StreamReader sr1 = new StreamReader(fs1, System.Text.Encoding.GetEncoding("iso-8859-9"), false);
                        returnUsersList = sr1.ReadToEnd();
                        fs1.Close();
                        returnUsersList = returnUsersList.Trim();

                        if (returnUsersList == "1")
                        {
                            string filepath1 = strPath + "ObvelorSSO/group_members.txt";
                            FileStream fs11 = new FileStream(filepath1, FileMode.Open);
                            StreamReader sr11 = new StreamReader(fs11, System.Text.Encoding.GetEncoding("iso-8859-9"), false);
                            returnUsersList = sr11.ReadToEnd();
                            fs11.Close();
                        }
                        else
                        {
                            returnUsersList = "NOCHANGE";
                        }

                        return returnUsersList;
                    }
                    catch
                    {
                        return "hata";
                    }
                }
                else if (list == "activeusers")
                {
                    try
                    {
                        string strPath;
                        strPath = Path.GetTempPath();
                        strPath = strPath.Replace("\\", "/");

                        // The activeusers flag pairs with output.txt, the same file GetActiveUsers
                        // serves after its hash check.
                        string filepath = strPath + "ObvelorSSO/output_up.txt";


                        FileStream fs1 = new FileStream(filepath, FileMode.Open);
                        StreamReader sr1 = new StreamReader(fs1, System.Text.Encoding.GetEncoding("iso-8859-9"), false);
                        returnUsersList = sr1.ReadToEnd();
                        fs1.Close();
                        returnUsersList = returnUsersList.Trim();

                        if (returnUsersList == "1")
                        {
                            string filepath1 = strPath + "ObvelorSSO/output.txt";
                            FileStream fs11 = new FileStream(filepath1, FileMode.Open);
                            StreamReader sr11 = new StreamReader(fs11, System.Text.Encoding.GetEncoding("iso-8859-9"), false);
                            returnUsersList = sr11.ReadToEnd();
                            fs11.Close();
                        }
                        else
                        {
                            returnUsersList = "NOCHANGE";
                        }

                        return returnUsersList;
                    }
                    catch
                    {
                        return "hata";
                    }
                }
                else if (list == "groups")
                {
                    try
                    {
                        string strPath;
                        strPath = Path.GetTempPath();
                        strPath = strPath.Replace("\\", "/");

                        // The groups flag pairs with output_groups.txt, the file GetGroups serves.
                        string filepath = strPath + "ObvelorSSO/output_groups_up.txt";


                        FileStream fs1 = new FileStream(filepath, FileMode.Open);
                        StreamReader sr1 = new StreamReader(fs1, System.Text.Encoding.GetEncoding("iso-8859-9"), false);
                        returnUsersList = sr1.ReadToEnd();
                        fs1.Close();
                        returnUsersList = returnUsersList.Trim();

                        if (returnUsersList == "1")
                        {
                            string filepath1 = strPath + "ObvelorSSO/output_groups.txt";
                            FileStream fs11 = new FileStream(filepath1, FileMode.Open);
                            StreamReader sr11 = new StreamReader(fs11, System.Text.Encoding.GetEncoding("iso-8859-9"), false);
                            returnUsersList = sr11.ReadToEnd();
                            fs11.Close();
                        }
                        else
                        {
                            returnUsersList = "NOCHANGE";
                        }
                        return returnUsersList;
                    }
                    catch
                    {
                        return "hata";
                    }
                }
                else
                {
                    // An unrecognised list name gets the same reply as a wrong key, so the
                    // response alone cannot tell the two cases apart.
                    return "Hatali Parametre";
                }


            }
            else
            {
                return "Hatali Parametre";
            }

        }


        /// <summary>
        /// Only POST reaches this action, and the request body binds to Credentials by property
        /// name. Every outcome, including a wrong key, returns status 200, so callers must read the
        /// body: "True", "False" or "Hatali Parametre".
        /// </summary>
        [HttpPost]
        [Route("control")]
        public HttpResponseMessage GetControl(string apiKey, [FromBody]Credentials data)
        {
            if (KeyMatches(apiKey))
            {
                // All three fields must be non-empty; a null body or any missing field skips the
                // directory check and answers "Hatali Parametre".
                if ((data != null) && !string.IsNullOrEmpty(data.User) && !string.IsNullOrEmpty(data.Pass) && !string.IsNullOrEmpty(data.Domain))
                {
                    Boolean valid = false;

                    // An unreachable domain, or any other exception from PrincipalContext, is
                    // swallowed, so valid stays false and the reply is "False" rather than an
                    // error.
                    try
                    {
                        using (PrincipalContext principalContext = new PrincipalContext(ContextType.Domain, data.Domain))
                        {
                            // ValidateCredentials returns true only when the named domain accepts
                            // this user and password; the context is disposed on leaving the using
                            // block.
                            valid = principalContext.ValidateCredentials(data.User, data.Pass);
                        }
                    }
                    catch
                    {

                    }


                    // bool.ToString gives "True" or "False", each with a leading capital.
                    return new HttpResponseMessage(HttpStatusCode.OK)
                    {
                        Content = new StringContent(valid.ToString())
                    };
                }
                else
                {
                    return new HttpResponseMessage(HttpStatusCode.OK)
                    {
                        Content = new StringContent("Hatali Parametre")
                    };
                }
            }
            else
            {
                return new HttpResponseMessage(HttpStatusCode.OK)
                {
                    Content = new StringContent("Hatali Parametre")
                };
            }

        }

        /// <summary>
        /// Shape of the control action's request body; GetControl requires all three properties to
        /// be non-empty.
        /// </summary>
        public class Credentials
        {
            public string User { get; set; }
            public string Pass { get; set; }
            public string Domain { get; set; }
        }

    }


}
