/*
 * Runs the SFTP client against a shared SSH server fixture, covering sign-in, directory and
 * attribute calls, uploads and reads with read-ahead, the FileMode variants, and the ResponseTable
 * hand-off between waiting threads. Results are checked both through the client and directly on
 * the server's folder with File and Directory. Each test signs in on its own connection and closes
 * the client before that connection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using LandeDex;
using Trilead.SSH.sftp;
using Xunit;

namespace Briderix.Tests.Sftp
{
    /// <summary>
    /// IClassFixture gives every test in this class the same SshServer instance, so tests keep
    /// apart by using their own names under Folder.
    /// </summary>
    public class SftpTests : IClassFixture<SshServer>
    {
        private readonly SshServer server;

        public SftpTests(SshServer server)
        {
            this.server = server;
        }

        [Fact]
        public void SignInWithPasswordOrKey()
        {
            Connection connection = server.Connect();
            // Only the key sign-in goes on to open SFTP; the password sign-ins below check
            // AuthenticationComplete alone, including that a wrong password leaves it false.
            Assert.True(connection.AuthenticateWithPublicKey(SshServer.User, server.PrivateKey));
            LandeDex.Sftp sftp = new LandeDex.Sftp();
            sftp.Connection = connection;
            SftpClient client = new SftpClient(sftp);
            Assert.Equal(3, client.ProtocolVersion);
            client.Close();
            connection.Close();

            connection = server.Connect();
            Assert.True(connection.AuthenticateWithPassword(SshServer.User, server.Password));
            Assert.True(connection.AuthenticationComplete);
            connection.Close();

            connection = server.Connect();
            Assert.False(connection.AuthenticateWithPassword(SshServer.User, "wrong"));
            Assert.False(connection.AuthenticationComplete);
            connection.Close();
        }

        [Fact]
        public void ListAndChangeFiles()
        {
            string dir = server.Folder + "/list";
            LandeDex.Sftp sftp = server.SignIn();
            SftpClient client = new SftpClient(sftp);
            // Convert.ToInt32 with base 8 reads the mode as octal, so "755" gives 493 (0x1ED).
            client.Mkdir(dir, Convert.ToInt32("755", 8));
            client.Mkdir(dir + "/sub", Convert.ToInt32("700", 8));
            using (SftpFileStream create = new SftpFileStream(client, dir + "/a.txt", FileMode.Create, FileAccess.Write, new Optimizations(), -1))
                create.Write(Encoding.ASCII.GetBytes("12345"), 0, 5);
            SftpFileAttributes mode = new SftpFileAttributes();
            mode.Permissions = Convert.ToUInt32("644", 8);
            // Setting 644 explicitly keeps the symbolic check below independent of the mode the
            // server gives new files.
            client.Setstat(dir + "/a.txt", mode);

            List<ListEntry> entries = client.Ls(dir + "/");
            // The listing comes in server order and includes "." and "..", so names are sorted
            // ordinally before comparing.
            Assert.Equal(new[] { ".", "..", "a.txt", "sub" }, entries.Select(e => e.FileName).OrderBy(n => n, StringComparer.Ordinal));
            ListEntry file = entries.Single(e => e.FileName == "a.txt");
            Assert.Equal(dir + "/a.txt", file.Path);
            Assert.Equal(5L, file.Attributes.Size);
            // Octal 644 is bits 110100100, which GetSymbolicPermissions turns into rw-r--r--; the
            // leading '-' comes from a type field that is neither 0x4000 nor 0xA000.
            Assert.Equal("-rw-r--r--", file.Attributes.GetSymbolicPermissions);
            Assert.Contains("a.txt", file.LongEntry);
            Assert.Equal("drwx------", entries.Single(e => e.FileName == "sub").Attributes.GetSymbolicPermissions);
            Assert.Equal(5L, client.Stat(dir + "/a.txt").Size);

            client.Mv(dir + "/a.txt", dir + "/b.txt");
            client.CreateSymlink(dir + "/link", dir + "/b.txt");
            Assert.Equal(dir + "/b.txt", client.ReadLink(dir + "/link"));
            // Lstat reports the link itself, whose type bits 0xA000 give 'l'.
            Assert.Equal("l", client.Lstat(dir + "/link").GetSymbolicPermissions.Substring(0, 1));
            Assert.Equal(dir, client.CanonicalPath(dir + "/sub/.."));
            client.Rm(dir + "/link");
            client.Rm(dir + "/b.txt");
            client.Rmdir(dir + "/sub");
            // DefaultIfEmpty(".") turns an empty folder into ["."], so any entry left behind makes
            // the comparison fail.
            Assert.Equal(new[] { "." }, Directory.GetFileSystemEntries(dir).Select(Path.GetFileName).DefaultIfEmpty(".").ToArray());

            // SSH_FX_NO_SUCH_FILE is 2.
            SftpException missing = Assert.Throws<SftpException>(() => client.Stat(dir + "/missing"));
            // The status code comes from the server's reply and is kept on the exception.
            Assert.Equal(2u, missing.Status);
            client.Close();
            sftp.Connection.Close();
        }

        [Fact]
        public void UploadAndReadBackWithReadAhead()
        {
            string path = server.Folder + "/big.bin";
            // Nine read requests of 32746 bytes and 3 more: the last bytes must still be asked for.
            byte[] data = new byte[9 * 32746 + 3];
            new Random(10).NextBytes(data);
            Optimizations optimizations = new Optimizations();
            optimizations.ReadBuffers = 4;
            LandeDex.Sftp sftp = server.SignIn();
            using (SftpFileStream upload = new SftpFileStream(sftp, path, FileMode.Create, FileAccess.Write, optimizations, -1))
            {
                upload.Write(data, 0, data.Length);
            }
            Assert.Equal(data, File.ReadAllBytes(path));

            SftpClient client = new SftpClient(sftp);
            // A 4096-byte buffer takes several reads per request, while a 32746-byte one matches
            // the request size; both must end exactly on the 3-byte tail.
            foreach (int piece in new[] { 4096, 32746 })
            {
                MemoryStream read = new MemoryStream();
                using (SftpFileStream download = new SftpFileStream(client, path, FileMode.Open, FileAccess.Read, optimizations, data.Length))
                {
                    Assert.Equal(data.LongLength, download.Attributes.Size);
                    byte[] buffer = new byte[piece];
                    // Read returning 0 ends the loop, so a tail that never arrives shows up as a
                    // shorter result in the comparison below.
                    for (int count; (count = download.Read(buffer, 0, buffer.Length)) > 0; )
                        read.Write(buffer, 0, count);
                }
                Assert.Equal(data, read.ToArray());
            }
            client.Close();
            sftp.Connection.Close();
        }

        [Fact]
        public void FileModes()
        {
            string path = server.Folder + "/modes.txt";
            LandeDex.Sftp sftp = server.SignIn();
            SftpClient client = new SftpClient(sftp);
            Write(client, path, FileMode.Create, "hello");
            Write(client, path, FileMode.Append, " world");
            Assert.Equal("hello world", File.ReadAllText(path));
            // OpenOrCreate keeps the content and writes from offset 0, so "HE" replaces the "he"
            // of "hello world".
            Write(client, path, FileMode.OpenOrCreate, "HE");
            Assert.Equal("HEllo world", File.ReadAllText(path));
            Write(client, path, FileMode.Truncate, "new");
            Assert.Equal("new", File.ReadAllText(path));
            // CreateNew on a file that already exists comes back from the server as an
            // SftpException.
            Assert.Throws<SftpException>(() => Write(client, path, FileMode.CreateNew, "again"));
            Write(client, path + ".2", FileMode.CreateNew, "two");
            Write(client, path + ".3", FileMode.OpenOrCreate, "three");
            Assert.Equal("two three", File.ReadAllText(path + ".2") + " " + File.ReadAllText(path + ".3"));
            client.Close();
            sftp.Connection.Close();
        }

        [Fact]
        public void RepliesReachTheirWaitersWhateverWakesFirst()
        {
            // The reply to the second waiter's request also wakes the first waiter.
            ResponseTable table = new ResponseTable();
            table.Timeout = 3000;
            // The sleeps make sure first is waiting for id 1 before second starts waiting for id
            // 2.
            Task<ResponsePacket> first = Task.Run(() => table.Remove(1));
            Thread.Sleep(300);
            Task<ResponsePacket> second = Task.Run(() => table.Remove(2));
            Thread.Sleep(300);
            // This packet ends 0,0,0,2 and so carries id 2. PulseAll wakes both waiters; first
            // finds no id 1 and waits again.
            table.Add(new ResponsePacket(new byte[] { 101, 0, 0, 0, 2 }));
            Assert.True(second.Wait(1000));
            // The first waiter's own id arrives now; its wait restarted on the earlier wake, so it
            // is still within its 3000 ms.
            table.Add(new ResponsePacket(new byte[] { 101, 0, 0, 0, 1 }));
            Assert.Equal(1u, first.Result.requestId);
        }

        /// <summary>
        /// The using block ends the stream before the caller reads the file back from disk.
        /// </summary>
        private static void Write(SftpClient client, string path, FileMode mode, string text)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            using (SftpFileStream stream = new SftpFileStream(client, path, mode, FileAccess.Write, new Optimizations(), -1))
            {
                stream.Write(bytes, 0, bytes.Length);
            }
        }
    }
}
