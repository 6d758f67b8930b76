/*
 * These tests start the service through Service and check each endpoint against the lists expected
 * from the stub domain file. They then change the key, lists, flags or domain file to check what
 * the service refuses or reports. Lists ties each endpoint to the file its script writes, that
 * file's expected text and the script's name. Each test uses a fresh Service, and disposing it
 * kills the service and removes its files.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using Xunit;

namespace SyvoRio.Tests
{
    public class ServiceTests
    {
        /// <summary>
        /// The installer writes lists in ISO-8859-9, so reading with the same encoding keeps ş and
        /// ğ intact.
        /// </summary>
        static readonly Encoding Turkish = Encoding.GetEncoding("iso-8859-9");

        // endpoint, the file that its script writes, that file's list for stubs/example.local.txt, and the script
        internal static readonly Dictionary<string, string[]> Lists = new Dictionary<string, string[]>
        {
            { "allusers", new[] { "allusers", "ahmet\r\nayşegül\r\nmehmet\r\n", "all_users" } },
            { "activeusers", new[] { "output", "ahmet\r\nayşegül\r\n", "active_users" } },
            { "allgroups", new[] { "allgroups", "Yoneticiler\r\nMuhendisler\r\nMuhasebe\r\nSatış\r\n", "all_groups" } },
            { "groups", new[] { "output_groups", "Yoneticiler\r\nMuhendisler\r\nMuhasebe\r\n", "logs_groups" } },
            { "groupmembers", new[] { "group_members", "Yoneticiler;ahmet\r\nMuhendisler;ahmet\r\nMuhasebe;ayşegül\r\nSatış;mehmet\r\nMuhasebe;mehmet\r\n", "group_members" } },
        };

        [Fact]
        public void StartsAtTheAddressOfItsParameterFilesAndLogsStartAndStop()
        {
            using (Service service = new Service())
            {
                service.Start();
                // An answer here shows the service listens on the port taken from port.txt.
                Assert.Equal(Lists["allusers"][1], service.Get("allusers"));
                service.Stop();
                Assert.Contains("Service Started successfully", service.Log());
                Assert.Contains("Service Stopped successfully", service.Log());
            }
        }

        [Fact]
        public void EveryEndpointRefusesAnotherKey()
        {
            using (Service service = new Service())
            {
                service.Start();
                foreach (string path in new[] { "allusers", "activeusers", "allgroups", "groups", "groupmembers", "update/allusers" })
                {
                    Assert.Equal("Hatali Parametre", service.Get(path, "baska-anahtar"));
                }
                Assert.Equal("Hatali Parametre", service.Control("ahmet", "Parola1", "example.local", "baska-anahtar"));
            }
        }

        [Fact]
        public void KeyFileWhoseHashNoLongerMatchesIsNotTaken()
        {
            using (Service service = new Service())
            {
                // After installation the registry's khash is still the hash of Key, so the edited
                // key.txt does not match it.
                File.WriteAllText(service.Dir + "parameter/key.txt", "yeni-anahtar");
                service.Start();
                Assert.Equal("Hatali Parametre", service.Get("allusers", "yeni-anahtar"));
            }
        }

        [Fact]
        public void ListsAreServedOnlyWhileTheirHashMatches()
        {
            using (Service service = new Service())
            {
                service.Start();
                foreach (KeyValuePair<string, string[]> list in Lists)
                {
                    Assert.Equal(list.Value[1], service.Get(list.Key));
                }
                // Each changed or missing file no longer matches the hash its script stored. The
                // assertions show that an altered output.txt gives "Hatali Dosya", while an
                // altered group_members.txt and a deleted allusers.txt give "Hata".
                File.AppendAllText(service.Temp + "output.txt", "sahte\r\n");
                File.AppendAllText(service.Temp + "group_members.txt", "sahte\r\n");
                File.Delete(service.Temp + "allusers.txt");
                Assert.Equal("Hatali Dosya", service.Get("activeusers"));
                Assert.Equal("Hata", service.Get("groupmembers"));
                Assert.Equal("Hata", service.Get("allusers"));
            }
        }

        [Fact]
        public void UpdateServesAChangedListThenNoChange()
        {
            using (Service service = new Service())
            {
                // zeynep is active and in group Destek, so after Start's scripts run, allusers and
                // activeusers gain zeynep, allgroups and groups gain Destek, and groupmembers
                // gains Destek;zeynep.
                File.AppendAllText(service.Domain, "zeynep;Parola4;1;Destek\n");
                service.Start();
                foreach (KeyValuePair<string, string[]> list in Lists)
                {
                    string changed = File.ReadAllText(service.Temp + list.Value[0] + ".txt", Turkish);
                    // Keys containing "users" are allusers and activeusers. The rest are group
                    // lists, where Destek appears.
                    Assert.Contains(list.Key.Contains("users") ? "zeynep" : "Destek", changed);
                    Assert.Equal(changed, service.Get("update/" + list.Key));
                    // Rerunning only that script writes the same list, so its flag becomes 0.
                    service.Run("mono", service.Dir + "scripts/" + list.Value[2] + ".exe");
                    Assert.Equal("NOCHANGE", service.Get("update/" + list.Key));
                }
                Assert.Equal("Hatali Parametre", service.Get("update/kullanicilar"));
                File.Delete(service.Temp + "allusers_up.txt");
                // Without the flag file, update answers the lowercase "hata".
                Assert.Equal("hata", service.Get("update/allusers"));
            }
        }

        [Fact]
        public void ControlAnswersTheDomainsCheck()
        {
            using (Service service = new Service())
            {
                service.Start();
                Assert.Equal("True", service.Control("ayşegül", "Şifre.2", "example.local"));
                Assert.Equal("False", service.Control("ayşegül", "yanlis", "example.local"));
                // For baska.local the stub PrincipalContext throws, and the answer is still False.
                Assert.Equal("False", service.Control("ayşegül", "Şifre.2", "baska.local"));
                Assert.Equal("Hatali Parametre", service.Control("ayşegül", "", "example.local"));
                Assert.Equal("Hatali Parametre", service.Control("ayşegül", null, "example.local"));
            }
        }

        [Fact]
        public void StartRunsTheScripts()
        {
            using (Service service = new Service())
            {
                foreach (string[] list in Lists.Values)
                {
                    // The deleted lists come back only if Start reruns every script.
                    File.Delete(service.Temp + list[0] + ".txt");
                }
                service.Start();
                foreach (KeyValuePair<string, string[]> list in Lists)
                {
                    Assert.Equal(list.Value[1], service.Get(list.Key));
                }
            }
        }
    }
}
