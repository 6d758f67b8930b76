/*
 * Configures the OWIN pipeline that APIServiceTest starts through WebApp.Start. Configuration
 * hashes parameter/key.txt in the install directory. Only when the lowercase hex digest equals the
 * registry value khash does it store the trimmed file text as the directoryKey setting that
 * ADUsersController.KeyMatches checks. It then registers the controller's attribute routes and a
 * convention route and attaches Web API to the app.
 */
using System;
using System.IO;
using System.Web.Http;
using System.Net.Http.Headers;
using Owin;
using SyvoRio.API;
using Microsoft.Win32;
using System.Security.Cryptography;

namespace SyvoRio
{
    class Startup
    {

        public static string BytesToString(byte[] bytes)
        {
            string result = "";
            foreach (byte b in bytes) result += b.ToString("x2");
            return result;
        }
        public void Configuration(IAppBuilder appBuilder)
        {


            string fileHash = "";
            string keyfile = "";
            RegistryKey adminkey1 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            adminkey1 = adminkey1.OpenSubKey("SOFTWARE\\ObvelorSSO", true);
            string keyHash = adminkey1.GetValue("khash") as string;
            adminkey1.Close();

            
            RegistryKey adminkey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            adminkey = adminkey.OpenSubKey("SOFTWARE\\ObvelorSSO", true);
            string installDirectory = adminkey.GetValue("INsdir") as string;
            adminkey.Close();
            installDirectory = installDirectory.Replace("\\", "/");
            string filepath = installDirectory + "parameter/key.txt";
            
                
            using (var sha256 = SHA256.Create())
            {
                using (var stream = File.OpenRead(filepath))
                {
                    // The digest is built in lowercase hex with no ToUpper, so khash must be
                    // stored in lowercase, unlike the uppercase list hashes the controller
                    // compares.
                    foreach (byte b in sha256.ComputeHash(stream)) fileHash += b.ToString("x2");
                }
            }

            // On a mismatch or a missing khash the setting keeps its previously saved value, which
            // is empty by default and then makes every request fail the key check.
            if (fileHash == keyHash)
            {
                FileStream fs1 = new FileStream(filepath, FileMode.Open);
                StreamReader sr1 = new StreamReader(fs1, System.Text.Encoding.GetEncoding("iso-8859-9"), false);
                keyfile = sr1.ReadToEnd();
                fs1.Close();
                keyfile = keyfile.Trim();
                
                Properties.Settings.Default.directoryKey = keyfile;
                // Save writes the user-scoped setting to disk, so the key persists across
                // restarts.
                Properties.Settings.Default.Save();
                
            }

            var httpConfiguration = new HttpConfiguration();
            // Picks up the Route and RoutePrefix attributes on ADUsersController, which define
            // every action's URL.
            httpConfiguration.MapHttpAttributeRoutes();         

            httpConfiguration.Routes.MapHttpRoute(
                name: "DefaultApi",
                routeTemplate: "api/{apiKey}/{controller}",
                defaults: new
                {
                    keyfile,
                    apiKey = RouteParameter.Optional
                }
                );

            appBuilder.UseWebApi(httpConfiguration);
        }
    }

}
