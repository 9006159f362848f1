/*
 * Runs a throwaway LDAP server process for one test and stops it on Dispose. The constructor
 * writes a config and seed entries to a fresh temp folder, loads the entries offline with slapadd,
 * then launches slapd on a free loopback port. It returns only once that port accepts TCP
 * connections. Tests build their directory paths from Port.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Prirador.SharePoint.PasswordResetWebpart.Tests
{
    /// <summary>
    /// Debian's slapd on a free loopback port, in a folder of its own: suffix dc=example,dc=org, admin
    /// cn=admin,dc=example,dc=org / secret, and the user uid=jdoe in ou=Staff (mail, description = the answer), and uid=kroe there without a mail.
    /// </summary>
    internal sealed class Slapd : IDisposable
    {
        private readonly Process process;
        public int Port { get; }

        public Slapd()
        {
            // A GUID in the folder name keeps the data of separate instances apart.
            var dir = Path.Combine(Path.GetTempPath(), "slapd-038-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(dir, "data"));
            // Port 0 makes the OS choose a free port, which is released right away so slapd can
            // bind it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var conf = Path.Combine(dir, "slapd.conf");
            // The access rules let each user write their own userPassword and let anonymous
            // clients use it only to bind, with no one else able to read it. Everything else is
            // readable by all.
            File.WriteAllText(conf, string.Join("\n",
                "include /etc/ldap/schema/core.schema", "include /etc/ldap/schema/cosine.schema", "include /etc/ldap/schema/inetorgperson.schema",
                "modulepath /usr/lib/ldap", "moduleload back_mdb", "pidfile " + Path.Combine(dir, "slapd.pid"),
                "database mdb", "suffix \"dc=example,dc=org\"", "rootdn \"cn=admin,dc=example,dc=org\"", "rootpw secret", "directory " + Path.Combine(dir, "data"),
                "access to attrs=userPassword by self write by anonymous auth by * none", "access to * by * read", ""));
            var ldif = Path.Combine(dir, "seed.ldif");
            // Both users have the description Rex and the password old-secret. Only jdoe has a
            // mail attribute.
            File.WriteAllText(ldif, string.Join("\n",
                "dn: dc=example,dc=org", "objectClass: dcObject", "objectClass: organization", "o: Example", "dc: example", "",
                "dn: ou=Staff,dc=example,dc=org", "objectClass: organizationalUnit", "ou: Staff", "",
                "dn: uid=jdoe,ou=Staff,dc=example,dc=org", "objectClass: inetOrgPerson", "uid: jdoe", "cn: John Doe", "sn: Doe",
                "mail: jdoe@example.org", "description: Rex", "userPassword: old-secret", "",
                "dn: uid=kroe,ou=Staff,dc=example,dc=org", "objectClass: inetOrgPerson", "uid: kroe", "cn: Kim Roe", "sn: Roe",
                "description: Rex", "userPassword: old-secret", ""));
            // slapadd writes the seed straight into the database before the server starts, so
            // seeding needs no bind.
            Run("/usr/sbin/slapadd", "-f " + conf + " -l " + ldif);
            // -d 0 keeps slapd in the foreground, so this Process is the server itself and Kill
            // stops it.
            process = Process.Start(new ProcessStartInfo("/usr/sbin/slapd", "-f " + conf + " -h ldap://127.0.0.1:" + Port + "/ -d 0") { UseShellExecute = false, RedirectStandardError = true });
            // Polls up to 51 times, 200 ms apart (about 10 seconds), until a TCP connect succeeds.
            // The 51st failure is rethrown.
            for (var i = 0; ; i++)
                try { using (new TcpClient("127.0.0.1", Port)) return; }
                catch (SocketException) { if (i == 50) throw; Thread.Sleep(200); }
        }

        private static void Run(string file, string arguments)
        {
            using (var p = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardError = true }))
            {
                // Standard error is read to its end before waiting, so a full pipe cannot stall
                // the child process.
                var error = p.StandardError.ReadToEnd();
                p.WaitForExit();
                if (p.ExitCode != 0) throw new InvalidOperationException(file + ": " + error);
            }
        }

        public void Dispose()
        {
            // An InvalidOperationException from querying or killing the process is ignored, so
            // Dispose does not throw.
            try { if (!process.HasExited) process.Kill(); } catch (InvalidOperationException) { }
        }
    }
}
