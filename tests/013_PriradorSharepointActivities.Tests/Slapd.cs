/*
 * Starts a throwaway OpenLDAP slapd for directory tests. The constructor writes a schema file, a
 * config and a seed LDIF into a fresh temp folder, loads the seed offline with slapadd, then
 * launches slapd on a free loopback port. It returns only once slapd accepts connections. Port is
 * what callers connect to, and Dispose ends the server process. The order matters because slapadd
 * must fill the data folder before slapd opens it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Prirador.Sharepoint.Activities.Tests
{
    /// <summary>
    /// Debian's slapd on a free loopback port with Active Directory's attribute names the steps read (sAMAccountName,
    /// userAccountControl, memberOf; distinguishedName stored on each entry): empty-base searches go to dc=example,dc=org.
    /// Admin cn=admin,dc=example,dc=org / secret; users ann (in group Buyers; title, display name, department, manager bob) and bob in ou=Staff; group Sellers; ou=Archive.
    /// </summary>
    internal sealed class Slapd : IDisposable
    {
        private readonly Process process;
        public int Port { get; }

        public Slapd()
        {
            // A GUID in the folder name gives each instance its own data directory, so two servers
            // never share an mdb store.
            var dir = Path.Combine(Path.GetTempPath(), "slapd-013-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(dir, "data"));
            // Binding to port 0 lets the OS pick a free port. The listener stops again at once so
            // slapd can bind that same port, which leaves a short window in which another process
            // could take it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // These attribute types let the seed entries carry sAMAccountName, userAccountControl,
            // memberOf and department, which the included core, cosine and inetorgperson schemas
            // do not define.
            File.WriteAllText(Path.Combine(dir, "ad.schema"), string.Join("\n",
                "attributetype ( 1.2.840.113556.1.4.221 NAME 'sAMAccountName' EQUALITY caseIgnoreMatch SYNTAX 1.3.6.1.4.1.1466.115.121.1.15 SINGLE-VALUE )",
                "attributetype ( 1.2.840.113556.1.4.8 NAME 'userAccountControl' EQUALITY integerMatch SYNTAX 1.3.6.1.4.1.1466.115.121.1.27 SINGLE-VALUE )",
                "attributetype ( 1.2.840.113556.1.2.102 NAME 'memberOf' EQUALITY distinguishedNameMatch SYNTAX 1.3.6.1.4.1.1466.115.121.1.12 )",
                "attributetype ( 1.2.840.113556.1.2.141 NAME 'department' EQUALITY caseIgnoreMatch SYNTAX 1.3.6.1.4.1.1466.115.121.1.15 SINGLE-VALUE )", ""));
            var conf = Path.Combine(dir, "slapd.conf");
            // defaultsearchbase sends empty-base searches to the suffix, and rootdn with rootpw
            // gives the admin bind. The access line lets every client read everything.
            File.WriteAllText(conf, string.Join("\n",
                "include /etc/ldap/schema/core.schema", "include /etc/ldap/schema/cosine.schema", "include /etc/ldap/schema/inetorgperson.schema",
                "include " + Path.Combine(dir, "ad.schema"), "defaultsearchbase \"dc=example,dc=org\"",
                "modulepath /usr/lib/ldap", "moduleload back_mdb", "pidfile " + Path.Combine(dir, "slapd.pid"),
                "database mdb", "suffix \"dc=example,dc=org\"", "rootdn \"cn=admin,dc=example,dc=org\"", "rootpw secret", "directory " + Path.Combine(dir, "data"),
                "access to * by * read", ""));
            // Builds one user's LDIF block. sn is the second word of cn, so "Ann Lee" gives sn
            // Lee, and a one-word cn would throw IndexOutOfRangeException. extensibleObject lets
            // an inetOrgPerson hold the added attribute types.
            Func<string, string, string> user = (uid, cn) => "dn: uid=" + uid + ",ou=Staff,dc=example,dc=org\nobjectClass: inetOrgPerson\nobjectClass: extensibleObject\nuid: " + uid +
                "\ncn: " + cn + "\nsn: " + cn.Split(' ')[1] + "\nmail: " + uid + "@example.org\nsAMAccountName: " + uid + "\nuserAccountControl: 512\ndistinguishedName: uid=" + uid + ",ou=Staff,dc=example,dc=org\n";
            // groupOfNames needs at least one member, so each group lists the admin entry.
            Func<string, string> group = cn => "dn: cn=" + cn + ",dc=example,dc=org\nobjectClass: groupOfNames\nobjectClass: extensibleObject\ncn: " + cn +
                "\nmember: cn=admin,dc=example,dc=org\ndistinguishedName: cn=" + cn + ",dc=example,dc=org\n";
            var ldif = Path.Combine(dir, "seed.ldif");
            // Each block already ends in a newline, and joining with another leaves a blank line
            // between entries. Parents come before children because slapadd adds entries in file
            // order.
            File.WriteAllText(ldif, string.Join("\n",
                "dn: dc=example,dc=org\nobjectClass: dcObject\nobjectClass: organization\no: Example\ndc: example\n",
                "dn: ou=Staff,dc=example,dc=org\nobjectClass: organizationalUnit\nou: Staff\n", "dn: ou=Archive,dc=example,dc=org\nobjectClass: organizationalUnit\nou: Archive\n",
                group("Buyers"), group("Sellers"), user("ann", "Ann Lee") + "memberOf: cn=Buyers,dc=example,dc=org\ntitle: Buyer\ndisplayName: Ann Lee\ndepartment: Purchasing\nmanager: uid=bob,ou=Staff,dc=example,dc=org\n", user("bob", "Bob Stone"), ""));
            Run("/usr/sbin/slapadd", "-f " + conf + " -l " + ldif);
            process = Process.Start(new ProcessStartInfo("/usr/sbin/slapd", "-f " + conf + " -h ldap://127.0.0.1:" + Port + "/ -d 0") { UseShellExecute = false, RedirectStandardError = true });
            // Retries a TCP connect every 200 ms. On the 51st failure (i == 50), after about ten
            // seconds, the SocketException is rethrown.
            for (var i = 0; ; i++)
                try { using (new TcpClient("127.0.0.1", Port)) return; }
                catch (SocketException) { if (i == 50) throw; Thread.Sleep(200); }
        }

        /// <summary>
        /// Runs a tool to completion and throws with its stderr text on a nonzero exit code. Stderr
        /// is read to the end before WaitForExit, so a full pipe cannot stall the child.
        /// </summary>
        private static void Run(string file, string arguments)
        {
            using (var p = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardError = true }))
            {
                var error = p.StandardError.ReadToEnd();
                p.WaitForExit();
                if (p.ExitCode != 0) throw new InvalidOperationException(file + ": " + error);
            }
        }

        public void Dispose()
        {
            // The InvalidOperationException catch covers a process object that no longer has a
            // process behind it.
            try { if (!process.HasExited) process.Kill(); } catch (InvalidOperationException) { }
        }
    }
}
