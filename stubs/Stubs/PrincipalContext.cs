// Stand-in for System.DirectoryServices.AccountManagement, which Mono lacks: the domain is the file that the
// environment variable STUB_DOMAIN names (its name less .txt), one user a line: name;password;active;groups.
// A domain other than the file's throws, as the real one does when no server answers.
using System.IO;
using System.Text;

namespace System.DirectoryServices.AccountManagement
{
    public enum ContextType
    {
        Domain = 1
    }

    public class PrincipalContext : IDisposable
    {
        private readonly string[] users;

        public PrincipalContext(ContextType contextType, string name)
        {
            string file = Environment.GetEnvironmentVariable("STUB_DOMAIN");
            if (string.IsNullOrEmpty(file) || !string.Equals(Path.GetFileNameWithoutExtension(file), name, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("The server could not be contacted: " + name);
            }
            users = File.ReadAllLines(file, Encoding.UTF8);
        }

        public bool ValidateCredentials(string userName, string password)
        {
            foreach (string line in users)
            {
                string[] fields = line.Split(';');
                if (fields.Length > 2 && string.Equals(fields[0], userName, StringComparison.OrdinalIgnoreCase))
                {
                    return fields[1] == password && fields[2] == "1";
                }
            }
            return false;
        }

        public void Dispose()
        {
        }
    }
}
