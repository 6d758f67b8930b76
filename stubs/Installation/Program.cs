// Stand-in for the installer and for the scripts that the service launches from <INsdir>scripts/;
// what it does is chosen by the name it runs under.
//   Installation.exe <dir> <key> <port>: writes <dir>/parameter/, copies itself into <dir>/scripts/ under the
//     scripts' names, sets INsdir and khash in the registry and runs the five collection scripts once.
//   all_users, active_users, all_groups, logs_groups, group_members: write their list from the domain file
//     (STUB_DOMAIN) into the temp folder, its hash into the registry and its change flag.
//   server_rule: the firewall rule; does nothing.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Microsoft.Win32;

namespace Installation
{
    static class Program
    {
        static readonly Encoding Turkish = Encoding.GetEncoding("iso-8859-9");
        static readonly string[] Scripts = { "all_users", "all_groups", "group_members", "active_users", "logs_groups" };

        static int Main(string[] args)
        {
            string self = Assembly.GetEntryAssembly().Location;
            string name = Path.GetFileNameWithoutExtension(self);
            if (name == "server_rule")
            {
                return 0;
            }
            if (Scripts.Contains(name))
            {
                Collect(name);
                return 0;
            }
            if (args.Length != 3)
            {
                Console.Error.WriteLine("Kullanim: Installation.exe <dizin> <anahtar> <port>");
                return 1;
            }

            string dir = Path.GetFullPath(args[0]).TrimEnd('/') + "/";
            Directory.CreateDirectory(dir + "parameter");
            byte[] key = Turkish.GetBytes(args[1]);
            File.WriteAllBytes(dir + "parameter/key.txt", key);
            File.WriteAllBytes(dir + "parameter/ip.txt", Turkish.GetBytes("127.0.0.1"));
            File.WriteAllBytes(dir + "parameter/port.txt", Turkish.GetBytes(args[2]));
            Directory.CreateDirectory(dir + "scripts");
            foreach (string script in Scripts.Concat(new[] { "server_rule" }))
            {
                File.Copy(self, dir + "scripts/" + script + ".exe", true);
            }
            SetValue("INsdir", dir);
            SetValue("khash", Hash(key).ToLowerInvariant());
            foreach (string script in Scripts)
            {
                Collect(script);
            }
            return 0;
        }

        static void Collect(string script)
        {
            string[][] users = File.ReadAllLines(Environment.GetEnvironmentVariable("STUB_DOMAIN"), Encoding.UTF8)
                .Where(line => line.Trim() != "").Select(line => line.Split(';')).ToArray();
            string[][] active = users.Where(user => user[2] == "1").ToArray();
            IEnumerable<string> lines;
            string file, value;
            switch (script)
            {
                case "all_users":
                    lines = users.Select(user => user[0]); file = "allusers"; value = "auhash";
                    break;
                case "active_users":
                    lines = active.Select(user => user[0]); file = "output"; value = "uhash";
                    break;
                case "all_groups":
                    lines = users.SelectMany(Groups).Distinct(); file = "allgroups"; value = "aghash";
                    break;
                case "logs_groups":
                    lines = active.SelectMany(Groups).Distinct(); file = "output_groups"; value = "ghash";
                    break;
                default:
                    lines = users.SelectMany(user => Groups(user).Select(group => group + ";" + user[0])); file = "group_members"; value = "gmhash";
                    break;
            }

            string folder = Path.Combine(Path.GetTempPath(), "ObvelorSSO");
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, file + ".txt");
            byte[] list = Turkish.GetBytes(string.Concat(lines.Select(line => line + "\r\n")));
            bool changed = !File.Exists(path) || !File.ReadAllBytes(path).SequenceEqual(list);
            File.WriteAllBytes(path, list);
            SetValue(value, Hash(list));
            File.WriteAllBytes(Path.Combine(folder, file + "_up.txt"), Turkish.GetBytes(changed ? "1" : "0"));
        }

        static string[] Groups(string[] user)
        {
            return user.Length > 3 ? user[3].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries) : new string[0];
        }

        static string Hash(byte[] bytes)
        {
            using (SHA256 sha256 = SHA256.Create())
            {
                return BitConverter.ToString(sha256.ComputeHash(bytes)).Replace("-", "");
            }
        }

        // Mono rewrites a key's whole values file on Flush, so the scripts that start together take turns:
        // the key is opened, set and flushed while this process holds the lock file.
        static void SetValue(string name, string value)
        {
            string lockPath = Path.Combine(Path.GetTempPath(), "ObvelorSSO", "registry.lock");
            Directory.CreateDirectory(Path.GetDirectoryName(lockPath));
            FileStream held = null;
            for (int i = 0; held == null && i < 200; i++)
            {
                try
                {
                    held = new FileStream(lockPath, FileMode.CreateNew);
                }
                catch (IOException)
                {
                    Thread.Sleep(50);
                }
            }
            try
            {
                using (RegistryKey key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).CreateSubKey("SOFTWARE\\ObvelorSSO"))
                {
                    key.SetValue(name, value);
                    key.Flush();
                }
            }
            finally
            {
                if (held != null)
                {
                    held.Close();
                    File.Delete(lockPath);
                }
            }
        }
    }
}
